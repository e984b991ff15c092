/*
 * Drives a shape whose animation follows another agent's shape. While that shape's vanim frame is
 * between 20 and 70, this one's tanim plays forward and holds; otherwise it rewinds. In the same
 * window, a temporary circle tracks the projected position of one sub-shape, and MyOpenGL.b4x and
 * b4y get matching screen coordinates.
 */
using OpenTK;
using Plugin.MtAdmob;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarsaNex
{
    public class Tinboy : Agent
    {
        private Shape shape1;
        private Shape circle;
        /// <summary>
        /// Keeps the given agent's shape to watch each update, and puts a new Tinboy-1 shape in the
        /// local list.
        /// </summary>
        public Tinboy(Agent agent1)
        {
            this.shape1 = agent1.shape;
            this.shape = new Shape("Tinboy-1");
            base.shape.AddToLocal();
        }
        public override void Update()
        {
            if (shape1.vanim.currentFrame >= 20 && shape1.vanim.currentFrame <= 70)
            {
                shape.tanim.currentFrame++;
                if (shape.tanim.currentFrame >= shape.tanim.numFrames)
                {
                    // Holds the last frame until the window ends.
                    shape.tanim.currentFrame = shape.tanim.numFrames - 1;
                }
            }
            else
            {
                shape.tanim.currentFrame = 0;
            }
            if (shape1.vanim.currentFrame == 21)
            {
                circle = new Shape(new float[] { 19, Shape.SHAPETYPE_CIRCLE, 1, 0, 0, 0, 0, 1, 0, -1, 0, 0, 0, 3, 1, 1, 1, 0xffffff, 0 }, 0);
                circle.owner = this;
                circle.AddToTemp();
            }
            else if (shape1.vanim.currentFrame == 71 && circle != null)
            {
                circle.RemoveFromTemp();
                circle = null;
            }
            if (circle != null)
            {
                Shape shape1 = shape.tanim.shapes[10];
                // Projects the sub-shape's origin, and dividing by W gives coordinates from -1 to
                // 1.
                Vector4 vector4 = Vector4.Transform(new Vector4(0, 0, 0, 1), shape1.projection);
                circle.SetPose(9, vector4.X / vector4.W);
                circle.SetPose(10, vector4.Y / vector4.W);
                // Maps to pixels with y flipped: an x of 0 on an 800-wide view gives 400 - 30 =
                // 370.
                MyOpenGL.b4x = (vector4.X / vector4.W + 1) / 2 * (float)MyOpenGL.Size.Width - 30;
                MyOpenGL.b4y = (1 - vector4.Y / vector4.W) / 2 * (float)MyOpenGL.Size.Height - 30;
            }
            else
            {
                MyOpenGL.b4x = -60;
                MyOpenGL.b4y = (float)MyOpenGL.Size.Height / 2;
            }
        }
        public override void OnTouch()
        {
            base.OnTouch();            
            scene.OnTouch();
        }
    }
}
