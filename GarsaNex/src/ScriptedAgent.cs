/*
 * Drives one scripted shape through a list of frame ranges. Each Update steps the shape's vertex
 * animation, or its texture animation when it has none, by one frame. When the frame passes the
 * current range's end, the agent may hold for a pause, replay the range, move to the next range or
 * stay on the last one. Each range change applies the new range's camera, light, scale, rotation,
 * position, offset, visibility and texture settings, and posts any chain entry to the owning
 * ScriptedScene. The parser fills frameList after construction; with an empty list the animation
 * just loops.
 */
using System.Collections.Generic;

using OpenTK.Graphics.ES30;

using Xamarin.Forms;


using GL = OpenTK.Graphics.ES30.GL;
using All = OpenTK.Graphics.ES30.All;


namespace GarsaNex
{
    public class ScriptedAgent : Agent
    {
        string name;
        /// <summary>
        /// One frame range, as parsed from a frames line and the keys after it; null arrays and
        /// zero counts mean the setting is absent.
        /// </summary>
        public class Frames
        {
            /// <summary>
            /// Zero-based frame indices: the parser subtracts 1, so frames=1 40 gives 0 and 39.
            /// </summary>
            public int start;
            public int end;
            public float[] camera;
            public float[] light;
            public float[] scale;
            public float[] rot;
            public float[] pos;
            public float[] delta;
            /// <summary>
            /// Number of Update calls for which the end frame is held before moving on.
            /// </summary>
            public int pause;
            public bool hide;
            /// <summary>
            /// Zero-based index into tanim.shapes; it stays -1 until shapeTex sets it.
            /// </summary>
            public int texshape;
            public string texname;
            public string chain;
            /// <summary>
            /// Extra replays left. The parser stores the script value minus 1 and Update decrements
            /// it in place, so each range's replays are used up once.
            /// </summary>
            public int repeat;
            public bool stopRecording;

        }

        public List<Frames> frameList;
        /// <summary>
        /// Index of the current range; it only ever moves forward.
        /// </summary>
        int listIndex;
        /// <summary>
        /// Calls still to skip for a pause; while this is above 0, Update does nothing else.
        /// </summary>
        int waitCount;
        bool still;
        /// <summary>
        /// Set when a pause starts, so the next pass over the end moves on instead of pausing
        /// again.
        /// </summary>
        bool pausing;
        public ScriptedAgent(string name_)
        {
            name = name_;
            shape = new Shape(name);
            frameList = new List<Frames>();
            listIndex = 0;
            waitCount = 0;
            shape.AddToLocal();

        }

        public void SetStill()
        {
            still = true;
        }

        public override void Update()
        {
            if (this.waitCount > 0)
            {
                this.waitCount--;
                return;
            }

            if (this.shape.vanim != null)
            {
                // A still agent pins frame 0 and never advances through its ranges.
                if (this.still == true)
                {
                    this.shape.vanim.currentFrame = 0;
                    return;
                }

                this.shape.vanim.currentFrame++;

                // Without ranges the whole animation loops from frame 0.
                if (this.frameList.Count == 0)
                {
                    if (this.shape.vanim.currentFrame >= this.shape.vanim.numFrames)
                    {
                        this.shape.vanim.currentFrame = 0;

                    }

                    return;
                }

                if (this.shape.vanim.currentFrame > this.frameList[this.listIndex].end)
                {
                    // Trace with pause=3: this call steps back to the end frame and sets waitCount
                    // to 2. The next two calls return early, and the fourth passes the end again
                    // with pausing set, so it takes the change branch below. The current range's
                    // hide flag applies during the hold.
                    if (this.frameList[this.listIndex].pause > 0 && this.pausing == false)
                    {
                        this.shape.vanim.currentFrame--;
                        this.waitCount = this.frameList[this.listIndex].pause - 1;
                        this.pausing = true;
                        if (this.frameList[this.listIndex].hide == true)
                        {
                            this.shape.hide = true;
                        }
                        else
                        {
                            this.shape.hide = false;
                        }
                    }
                    else
                    {
                        this.pausing = false;
                        // chain is read before listIndex moves, so it belongs to the range that
                        // just ended. The cast requires the agent's scene to be a ScriptedScene.
                        if (this.frameList[this.listIndex].chain != null)
                        {
                            ((ScriptedScene)scene).chainForward = this.frameList[this.listIndex].chain;
                        }
                        // Trace with repeat=3 in the script: it is stored as 2, so the range
                        // replays twice and then the list advances, three plays in all.
                        if (this.frameList[this.listIndex].repeat != 0)
                        {
                            this.frameList[this.listIndex].repeat--;
                            this.shape.vanim.currentFrame = this.frameList[this.listIndex].start;
                        }
                        else if (this.listIndex < this.frameList.Count - 1)
                        {
                            this.listIndex++;
                            this.shape.vanim.currentFrame = this.frameList[this.listIndex].start;
                        }
                        else
                        {
                            // On the last range with no replays left, the frame steps back to its
                            // end. Each later call passes the end again and repeats this branch,
                            // reapplying the range's settings, including its delta. When the range
                            // has a pause, those passes alternate with pauses.
                            this.shape.vanim.currentFrame--;
                        }
                        // From here on, frameList[listIndex] is the new range, or the same one
                        // when replaying or holding the last range.
                        if (this.frameList[this.listIndex].camera != null)
                        {
                            float[] cam = this.frameList[this.listIndex].camera;
                            scene.SetCamera(cam[0], cam[1], cam[2], cam[3], cam[4], cam[5], cam[6]);
                        }
                        if (this.frameList[this.listIndex].light != null)
                        {
                            float[] light = this.frameList[this.listIndex].light;
                            scene.SetLight(light);
                        }
                        if (this.frameList[this.listIndex].scale != null)
                        {
                            float[] scale = this.frameList[this.listIndex].scale;
                            this.shape.vanim.SetScale(scale[0]);
                        }
                        if (this.frameList[this.listIndex].rot != null)
                        {
                            float[] rot = this.frameList[this.listIndex].rot;
                            this.shape.SetZRotation(rot[0]);
                        }
                        if (this.frameList[this.listIndex].pos != null)
                        {
                            float[] pos = this.frameList[this.listIndex].pos;
                            // pose[9] and pose[10] hold X and Y, as positionXY in the script sets
                            // them.
                            this.shape.vanim.pose[9] = pos[0];
                            this.shape.vanim.pose[10] = pos[1];
                        }
                        if (this.frameList[this.listIndex].delta != null)
                        {
                            // The new range's delta is applied once at the change, as well as on
                            // each frame step inside the range.
                            float[] delta = this.frameList[this.listIndex].delta;
                            this.shape.vanim.pose[9] += delta[0];
                            this.shape.vanim.pose[10] += delta[1];
                        }
                        if (this.frameList[this.listIndex].hide == true)
                        {
                            this.shape.hide = true;
                        }
                        else
                        {
                            this.shape.hide = false;
                        }
                    }
                }
                else
                {
                    // Inside a range the delta moves the shape on every call. For example,
                    // deltaXY=0.1 0 adds 0.1 to X on every call while the frame stays within the
                    // range.
                    if (this.frameList[this.listIndex].delta != null)
                    {
                        float[] delta = this.frameList[this.listIndex].delta;
                        this.shape.vanim.pose[9] += delta[0];
                        this.shape.vanim.pose[10] += delta[1];
                    }
                }
                // Checked on every frame step, after any range change, so it reflects the current
                // range.
                if (this.frameList[this.listIndex].stopRecording == true)
                {
                    Scene.stopRecording = true;
                }
            }

            else if (this.shape.tanim != null)
            {
                if (this.still == true)
                {
                    this.shape.tanim.currentFrame = 0;
                    return;
                }

                // The texture-animation branch follows the same steps as the vertex branch above,
                // adding texture swaps and placing scale differently.
                this.shape.tanim.currentFrame++;

                if (this.frameList.Count == 0)
                {
                    if (this.shape.tanim.currentFrame >= this.shape.tanim.numFrames)
                    {
                        this.shape.tanim.currentFrame = 0;

                    }

                    return;
                }

                if (this.shape.tanim.currentFrame > this.frameList[this.listIndex].end)
                {
                    if (this.frameList[this.listIndex].pause > 0 && this.pausing == false)
                    {
                        this.shape.tanim.currentFrame--;
                        this.waitCount = this.frameList[this.listIndex].pause - 1;
                        this.pausing = true;
                        if (this.frameList[this.listIndex].hide == true)
                        {
                            this.shape.hide = true;
                        }
                        else
                        {
                            this.shape.hide = false;
                        }
                    }
                    else
                    {
                        this.pausing = false;
                        if (this.frameList[this.listIndex].chain != null)
                        {
                            ((ScriptedScene)scene).chainForward = this.frameList[this.listIndex].chain;
                        }
                        if (this.frameList[this.listIndex].repeat != 0)
                        {
                            this.frameList[this.listIndex].repeat--;
                            this.shape.tanim.currentFrame = this.frameList[this.listIndex].start;
                        }
                        else if (this.listIndex < this.frameList.Count - 1)
                        {
                            this.listIndex++;
                            this.shape.tanim.currentFrame = this.frameList[this.listIndex].start;
                        }
                        else
                        {
                            this.shape.tanim.currentFrame--;
                        }
                        if (this.frameList[this.listIndex].camera != null)
                        {
                            float[] cam = this.frameList[this.listIndex].camera;
                            scene.SetCamera(cam[0], cam[1], cam[2], cam[3], cam[4], cam[5], cam[6]);
                        }
                        if (this.frameList[this.listIndex].light != null)
                        {
                            float[] light = this.frameList[this.listIndex].light;
                            scene.SetLight(light);
                        }

                        if (this.frameList[this.listIndex].rot != null)
                        {
                            float[] rot = this.frameList[this.listIndex].rot;
                            this.shape.SetZRotation(rot[0]);
                        }
                        if (this.frameList[this.listIndex].pos != null)
                        {
                            float[] pos = this.frameList[this.listIndex].pos;
                            this.shape.tanim.pose[9] = pos[0];
                            this.shape.tanim.pose[10] = pos[1];
                        }
                        if (this.frameList[this.listIndex].delta != null)
                        {
                            float[] delta = this.frameList[this.listIndex].delta;
                            this.shape.tanim.pose[9] += delta[0];
                            this.shape.tanim.pose[10] += delta[1];
                        }
                        if (this.frameList[this.listIndex].hide == true)
                        {
                            this.shape.hide = true;
                        }
                        else
                        {
                            this.shape.hide = false;
                        }
                        // shapeTex swaps the texture of one sub-shape, but only when its name is
                        // already in the view's TexDictionary; an unknown name leaves the texture
                        // as it was.
                        if (this.frameList[this.listIndex].texname != null)
                        {
                            if (Scene.nabeverseView.TexDictionary.ContainsKey(this.frameList[this.listIndex].texname))
                            {
                                this.shape.tanim.shapes[this.frameList[this.listIndex].texshape].tex_i = Scene.nabeverseView.TexDictionary[this.frameList[this.listIndex].texname];
                            }

                        }
                    }
                    // Here scale sits outside the change branch, so it is applied whenever the
                    // frame passes the end, including on the call that starts a pause.
                    if (this.frameList[this.listIndex].scale != null)
                    {
                        float[] scale = this.frameList[this.listIndex].scale;
                        this.shape.tanim.SetScale(scale[0]);
                    }
                }
                else
                {
                    if (this.frameList[this.listIndex].delta != null)
                    {
                        float[] delta = this.frameList[this.listIndex].delta;
                        this.shape.tanim.pose[9] += delta[0];
                        this.shape.tanim.pose[10] += delta[1];
                    }
                }
                if (this.frameList[this.listIndex].stopRecording == true)
                {
                    Scene.stopRecording = true;
                }
            }
        }
    }
}
