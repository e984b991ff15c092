/*
 * Builds a scene from a line-based script of key=value pairs, then runs its agents until Back is
 * pressed or an agent posts a chain target. The string constructor loads a text asset and passes
 * it to the parser. The parser registers textures in the view's shared TextureImages and
 * TexDictionary, starts a ScriptedAgent at each agent, stage or actor line, and opens a frame
 * range at each frames line. Keys before an agent's first frames line act on that agent at once;
 * later keys are stored in the open range for ScriptedAgent to apply. After parsing, each agent's
 * first range is applied, and Chain turns a chain target into a new scene relative to
 * MainPage.basedir.
 */
using System;
using System.Globalization;

using OpenTK.Graphics.ES30;

using Xamarin.Forms;

using GL = OpenTK.Graphics.ES30.GL;
using All = OpenTK.Graphics.ES30.All;


namespace GarsaNex
{
    public class ScriptedScene : Scene
    {
        /// <summary>
        /// Set only by BackButton_Clicked; it takes priority over any chain target in both Update
        /// and Chain.
        /// </summary>
        bool chainBack;
        /// <summary>
        /// Written by ScriptedAgent when a range with a chain entry ends; it is a path that may
        /// carry directories or a leading ../.
        /// </summary>
        public string chainForward;

        /// <summary>
        /// The second argument only selects the parsing constructor, since both constructors take a
        /// string.
        /// </summary>
        public ScriptedScene(string sceneName) : this(MainPage.LoadTextAsset(sceneName), true)
        {
        }

        public ScriptedScene(string sceneDesc, bool dummy)
        {
            // A null description leaves an empty scene whose Update keeps returning true until
            // Back is pressed.
            if (sceneDesc == null)
            {
                return;
            }

            // CRLF text leaves a '\r' at the end of each line; the Trim on key and value removes
            // it.
            string[] lines = sceneDesc.Split('\n');
            // The script must name an agent before any per-agent key. It must also open a frames
            // line before frame-only keys such as deltaXY, pause, hide, shapeTex, chain,
            // stopRecording and repeat, since these dereference agent or frames.
            ScriptedAgent agent = null;
            ScriptedAgent.Frames frames = null;

            foreach (string line in lines)
            {
                // Everything from the first // onward is dropped, even inside quotes.
                int commentIndex = line.IndexOf("//");
                string text;
                if (commentIndex >= 0)
                {
                    text = line.Substring(0, commentIndex);
                }
                else
                {
                    text = line;
                }
                // Drops a leading character with code 65279 so that the first line's key still
                // compares equal to the names below.
                if (text.Length > 0 && text[0] == 65279)
                {
                    text = text.Substring(1);
                }
                // Lines without '=' are skipped; a value is cut off at any second '='.
                string[] keyValue = text.Split('=');

                if (keyValue.Length >= 2)

                {
                    string key = keyValue[0].Trim();
                    string value = keyValue[1].Trim();

                    if (key == "picfile")
                    {
                        // A value that opens with a quote loses its first and last characters, so
                        // "a.png" becomes a.png.
                        if (value[0] == '"')
                        {
                            value = value.Substring(1, value.Length-2);
                        }

                        // Textures are keyed by the file name before its first '.', so sky.png
                        // registers as sky, and a later line for sky.jpg loads nothing.
                        if (!Scene.nabeverseView.TexDictionary.ContainsKey(value.Split('.')[0]))
                        {
                            byte[] res;
                            int index;

                            if (null != (res = MainPage.LoadBinaryAsset(value)))
                            {
                                // The new image's index is the list count before adding, which is
                                // its own position in TextureImages.
                                index = Scene.nabeverseView.TextureImages.Count;
                                Scene.nabeverseView.TextureImages.Add(res);
                                Scene.nabeverseView.TexDictionary.Add(value.Split('.')[0], index);
                            }
                            else
                            {
                                // A file that fails to load still gets a key, pointing at index 0,
                                // so later lookups find the image in the first slot.
                                Scene.nabeverseView.TexDictionary.Add(value.Split('.')[0], 0);
                            }

                        }
                        continue;
                    }

                    if (key == "agent" || key == "stage" || key == "actor")
                    {
                        if (value[0] == '"')
                        {
                            value = value.Substring(1, value.Length-2);
                        }

                        AddAgent(agent = new ScriptedAgent(value));
                        // A new agent closes the previous range, so the following keys act on this
                        // agent directly until its first frames line.
                        frames = null;
                        continue;
                    }


                    // picstage registers its image the same way but adds whatever LoadBinaryAsset
                    // returns, then builds a backdrop from the first record below.
                    if (key == "picstage")
                    {
                        if (value[0] == '"')
                        {
                            value = value.Substring(1, value.Length-2);
                        }

                        if (!Scene.nabeverseView.TexDictionary.ContainsKey(value.Split('.')[0]))
                        {
                            int index;

                            index = Scene.nabeverseView.TextureImages.Count;
                            Scene.nabeverseView.TextureImages.Add(MainPage.LoadBinaryAsset(value));
                            Scene.nabeverseView.TexDictionary.Add(value.Split('.')[0], index);
                        }

                        value = value.Split('.')[0];
                        float[] backdrops = { 19,Shape.SHAPETYPE_TEX_EQUIRECT, 1,0,0, 0,1,0, 0,0,1, 0,0,0,   100,100,100, 16777215,0,
							     19,Shape.SHAPETYPE_TEX_POLYGONS, 1,0,0, 0,1,0, 0,0,1, -2.5f,-2.5f,0, 5,5,5, 16777215,0,
                        };

                        if (Scene.nabeverseView.TexDictionary.ContainsKey(value))
                        {
                            // Entry 18, the last field of the first 19-float record, receives the
                            // texture index stored under the name.
                            backdrops[18] = Scene.nabeverseView.TexDictionary[value];
                        }
                        new Shape(backdrops, 0).AddToSet();
                        continue;
                    }

                    // Numbers parse with the invariant culture, so '.' is the decimal mark under
                    // every device locale. vanim is used when present, otherwise tanim.
                    if (key == "scale")
                    {
                        if (frames == null)
                        {
                            if (agent.shape.vanim != null)
                            {
                                agent.shape.vanim.SetScale(float.Parse(value, CultureInfo.InvariantCulture));
                            }
                            else if (agent.shape.tanim != null)
                            {
                                agent.shape.tanim.SetScale(float.Parse(value, CultureInfo.InvariantCulture));
                            }
                        }
                        else
                        {
                            frames.scale = new float[] { float.Parse(value, CultureInfo.InvariantCulture) };
                        }
                        continue;
                    }
                    if (key == "rotateZ")
                    {
                        if (frames == null)
                        {
                            agent.shape.SetZRotation(float.Parse(value, CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            frames.rot = new float[] { float.Parse(value, CultureInfo.InvariantCulture) };
                        }
                        continue;
                    }
                    if (key == "positionXY")
                    {
                        // The value must be two numbers separated by a single space; pose[9] takes
                        // X and pose[10] takes Y.
                        string[] w = value.Split(' ');
                        float x = float.Parse(w[0], CultureInfo.InvariantCulture);

                        float y = float.Parse(w[1], CultureInfo.InvariantCulture);
                        if (frames == null)
                        {
                            if (agent.shape.vanim != null)
                            {
                                agent.shape.vanim.pose[9] = x;
                                agent.shape.vanim.pose[10] = y;
                            }
                            else if(agent.shape.tanim != null)
                            {
                                agent.shape.tanim.pose[9] = x;
                                agent.shape.tanim.pose[10] = y;
                            }
                        }
                        else
                        {
                            frames.pos = new float[] { x, y };
                        }
                        continue;
                    }

                    if (key == "deltaXY")
                    {
                        string[] w = value.Split(' ');
                        float x = float.Parse(w[0], CultureInfo.InvariantCulture);

                        float y = float.Parse(w[1], CultureInfo.InvariantCulture);
                        // deltaXY is only stored on the range; ScriptedAgent adds it to the
                        // position on each frame step.
                        frames.delta = new float[] { x, y };
                        continue;
                    }

                    if (key == "frames")
                    {
                        string[] w = value.Split(' ');
                        frames = new ScriptedAgent.Frames();
                        // Script frame numbers start at 1: frames=1 40 yields start 0 and end 39.
                        frames.start = int.Parse(w[0])-1;
                        frames.end = int.Parse(w[1])-1;
                        frames.camera = null;
                        frames.pause = 0;
                        frames.hide = false;
                        frames.texshape = -1;
                        frames.texname = null;
                        frames.repeat = 0;
                        frames.stopRecording = false;
                        agent.frameList.Add(frames);
                        // The first range also sets the current frame, so the animation begins at
                        // that range's start.
                        if (agent.frameList.Count == 1)
                        {
                            if (agent.shape.vanim != null)
                            {
                                agent.shape.vanim.currentFrame = frames.start;
                            }
                            else if (agent.shape.tanim != null)
                            {
                                agent.shape.tanim.currentFrame = frames.start;
                            }
                        }
                        continue;
                    }
                    if (key == "pause")
                    {
                        // Counts the Update calls for which the range's end frame is held.
                        frames.pause = int.Parse(value);
                        continue;
                    }
                    if (key == "hide")
                    {
                        // Only yes or true sets the flag. Any other value falls through the
                        // remaining checks, none of which match, so the line has no effect.
                        if (value == "yes" || value == "true")
                        {
                            frames.hide = true;
                            continue;
                        }
                    }
                    if (key == "shapeTex")
                    {
                        // Example: shapeTex=2 "wood" gives texshape 1 and texname wood; the name
                        // is looked up in TexDictionary when the range starts.
                        string[] w = value.Split(' ');
                        frames.texshape = int.Parse(w[0]) - 1;
                        frames.texname = w[1].Substring(1, w[1].Length - 2);
                        continue;
                    }
                    if (key == "chain")
                    {
                        // The value is expected in quotes; its first and last characters are cut
                        // off.
                        frames.chain = value.Substring(1, value.Length - 2);
                        continue;
                    }
                    if (key == "stopRecording")
                    {
                        // Any value turns the flag on.
                        frames.stopRecording = true;
                        continue;
                    }
                    if (key == "repeat")
                    {
                        // repeat=3 is stored as 2 extra replays, giving three plays of the range.
                        frames.repeat = int.Parse(value) -1;
                        continue;
                    }

                    if (key == "camera")
                    {
                        string[] w = value.Split(' ');
                        // Takes up to seven values: the eye and target coordinates in SetCamera's
                        // order, then a mode that may be arc (0), pan (1) or a number. Missing
                        // values stay 0, and an eighth value throws IndexOutOfRangeException.
                        float[] cam = new float[7];
                        int i = 0;
                        foreach (string st in w)
                        {
                            if (i == 6)
                            {
                                if (st == "arc" || st == "pan")
                                {
                                    cam[6] = st == "arc" ? 0 : 1;
                                }
                                else
                                {
                                    cam[6] = float.Parse(st, CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                cam[i] = float.Parse(st, CultureInfo.InvariantCulture);
                            }
                            i++;
                        }

                        if (frames == null)
                        {
                            SetCamera(cam[0], cam[1], cam[2], cam[3], cam[4], cam[5], cam[6]);
                        }
                        else
                        {
                            frames.camera = cam;
                        }
                        continue;
                    }
                    if (key == "light")
                    {
                        string[] w = value.Split(' ');
                        // Takes up to three numbers; missing ones stay 0, and a fourth throws
                        // IndexOutOfRangeException.
                        float[] lightPosL = new float[3];
                        int i = 0;
                        foreach (string st in w)
                        {
                            lightPosL[i] = float.Parse(st, CultureInfo.InvariantCulture);
                            i++;
                        }
                        if (frames == null)
                        {
                            SetLight(lightPosL);
                        }
                        else
                        {
                            frames.light = lightPosL;
                        }
                        continue;
                    }
                    if (key == "ground")
                    {
                        if (value == "yes" || value == "true")
                        {
                            // The same textured ground as in Scene0 and Scene1: coordinates 0..5
                            // for this buffer, then back to 0..1 for later builds.
                            Shape gnd = new Shape(new float[] { 19, Shape.SHAPETYPE_TEX_POLYGONS,1,0,0, 0,1,0, 0,0,1, -2.5f,-2.5f,0, 5,5,5, 16777215,0 }, 0);
                            ShapeWorker sw = ShapeWorker.Instance();
                            sw.TextureCoordinates(0, 0, 5, 0, 0, 5, 5, 5);
                            gnd.buf = sw.build_square_buf_tex();
                            sw.TextureCoordinates(0, 0, 1, 0, 0, 1, 1, 1);
                            gnd.AddToSet();
                        }
                        continue;
                    }
                }
            }

            // Applies each agent's first range now, since ScriptedAgent applies range settings
            // only when a range ends. chain, pause and repeat are left for Update.
            foreach (Agent ag in agents)
            {
                // The type-name test matches only ScriptedAgent itself, not its subclasses.
                if(ag.GetType().ToString() == "GarsaNex.ScriptedAgent" &&  ((ScriptedAgent)ag).frameList.Count > 0)
                {
                    if (((ScriptedAgent)ag).frameList[0].camera != null)
                    {
                        float[] cam = ((ScriptedAgent)ag).frameList[0].camera;
                        SetCamera(cam[0], cam[1], cam[2], cam[3], cam[4], cam[5], cam[6]);
                    }
                    if (((ScriptedAgent)ag).frameList[0].light != null)
                    {
                        float[] light = ((ScriptedAgent)ag).frameList[0].light;
                        SetLight(light);
                    }
                    if (((ScriptedAgent)ag).frameList[0].scale != null)
                    {
                        float[] scale = ((ScriptedAgent)ag).frameList[0].scale;
                        if (ag.shape.vanim != null)
                        {
                            ag.shape.vanim.SetScale(scale[0]);
                        }
                        else if (ag.shape.tanim != null)
                        {
                            ag.shape.tanim.SetScale(scale[0]);
                        }
                    }
                    if (((ScriptedAgent)ag).frameList[0].rot != null)
                    {
                        float[] rot = ((ScriptedAgent)ag).frameList[0].rot;
                        ag.shape.SetZRotation(rot[0]);
                    }
                    if (((ScriptedAgent)ag).frameList[0].pos != null)
                    {
                        float[] pos = ((ScriptedAgent)ag).frameList[0].pos;
                        if (ag.shape.vanim != null)
                        {
                            ag.shape.vanim.pose[9] = pos[0];
                            ag.shape.vanim.pose[10] = pos[1];
                        }
                        else if (ag.shape.tanim != null)
                        {
                            ag.shape.tanim.pose[9] = pos[0];
                            ag.shape.tanim.pose[10] = pos[1];
                        }
                    }
                    // The first range's delta is added once here, as well as on each later frame
                    // step.
                    if (((ScriptedAgent)ag).frameList[0].delta != null)
                    {
                        float[] delta = ((ScriptedAgent)ag).frameList[0].delta;
                        if (ag.shape.vanim != null)
                        {
                            ag.shape.vanim.pose[9] += delta[0];
                            ag.shape.vanim.pose[10] += delta[1];
                        }
                        else if (ag.shape.tanim != null)
                        {
                            ag.shape.tanim.pose[9] += delta[0];
                            ag.shape.tanim.pose[10] += delta[1];
                        }
                    }
                    if (((ScriptedAgent)ag).frameList[0].hide == true)
                    {
                        ag.shape.hide = true;
                    }
                    if (((ScriptedAgent)ag).frameList[0].texname != null && Scene.nabeverseView.TexDictionary.ContainsKey(((ScriptedAgent)ag).frameList[0].texname))
                    {
                        // As in Update, only a texture already in the dictionary is applied.
                        ag.shape.tanim.shapes[((ScriptedAgent)ag).frameList[0].texshape].tex_i = Scene.nabeverseView.TexDictionary[((ScriptedAgent)ag).frameList[0].texname];
                    }
                }
            }
        }

        public override bool Update()
        {

            // Back ends the scene before agents update; Chain then returns to the title scene.
            if (chainBack)
            {
                return false;
            }

            // base.Update runs every agent. A chain posted during that pass is seen right after
            // it, so all agents still update on this call.
            bool res = base.Update();

            if (chainForward != null)
            {
                return false;
            }

            // Scene.Update always returns true, so false here means Back or a chain target.
            return res;
        }

        public override void Chain()
        {
            Scene.nabeverseView.CleanUpScene();

            int index;
            // Back goes to the title scene even if a chain target is also set.
            if (chainBack)
            {
                Scene.nabeverseView.Scene = new Scene0();
            }
            else if ((index = chainForward.LastIndexOf('/')) >= 0)
            {
                if (chainForward.StartsWith("../"))
                {
                    // Trace with basedir scenes/a/ and chain ../b/c.scn: cutting the trailing '/'
                    // gives scenes/a, and dropping everything after the last '/' gives scenes/.
                    // path becomes b/c.scn, its directory is appended to make scenes/b/, and path
                    // becomes c.scn. basedir must end with '/'.
                    string dir = MainPage.basedir;
                    dir = dir.Substring(0, dir.Length - 1);
                    dir = dir.Substring(0, dir.LastIndexOf('/') + 1);
                    string path = chainForward.Substring(3, chainForward.Length-3);
                    int idx;
                    if ((idx = path.IndexOf('/')) >= 0)
                    {
                        dir = dir + path.Substring(0, idx + 1);
                        path = path.Substring(idx + 1);
                    }
                    MainPage.basedir = dir;
                    chainForward = path;
                    // After the ../ handling, the remaining name may have no '/', giving -1, so
                    // the Substring below adds nothing to basedir.
                    index = chainForward.LastIndexOf('/');
                }
                // basedir is a shared static, so the new directory stays in effect for later
                // relative chains. For example, scenes/ plus a/b.scn becomes scenes/a/ and loads
                // b.scn.
                MainPage.basedir = MainPage.basedir + chainForward.Substring(0, index+1);
                Scene.nabeverseView.Scene = new ScriptedScene(chainForward.Substring(index+1));
            }
            else
            {
                // A plain name is loaded with basedir left as it is.
                Scene.nabeverseView.Scene = new ScriptedScene(chainForward);
            }
            
            // CommitChain runs only after the new scene is assigned.
            CommitChain();
        }

        public override void BackButton_Clicked()
        {
            // Takes effect on the next Update, which returns false before any agents run.
            chainBack = true;
        }
    }
}
