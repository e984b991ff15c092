/*
 * Title scene: places a textured ground, eight fixed sample shapes, a capsule whose rotation rocks
 * back and forth, and a help prompt, and marks itself through isScene0. Update keeps rocking the
 * capsule until a scene name or a scene description is posted in the static chain fields. Chain
 * then builds a ScriptedScene from whichever field is set, or Scene1 when neither is.
 */
using System;

using OpenTK.Graphics.ES30;

using Xamarin.Forms;

using GL = OpenTK.Graphics.ES30.GL;
using All = OpenTK.Graphics.ES30.All;


namespace GarsaNex
{
    public class Scene0 : Scene
    {
        float[] mouth;
        int tick, deg, count;
        public static string chainForward;
        public static string chainForwardDesc;

        public Scene0()
        {
            // Set after the base constructor has already reset it to false.
            Scene.isScene0 = true;
            SetLight(new float[] { 1.5f, -5.0f, 4 });
            SetCamera(1, -8, 4, 0, 0, 4, 0);
            Shape gnd = new Shape(new float[] { 19, Shape.SHAPETYPE_TEX_POLYGONS,1,0,0, 0,1,0, 0,0,1, -2.5f,-2.5f,0, 5,5,5, 16777215,
				                                0 }, 0);
            ShapeWorker sw = ShapeWorker.Instance();
            // The 0..5 coordinates are used only for the ground buffer and are then put back to
            // 0..1, so the worker's next build starts from the usual range.
            sw.TextureCoordinates(0, 0, 5, 0, 0, 5, 5, 5);
            gnd.buf = sw.build_square_buf_tex();
            sw.TextureCoordinates(0, 0, 1, 0, 0, 1, 1, 1);
            gnd.AddToSet();

            // Eight 19-float records, each starting with its length 19 and a shape type, so the
            // constructor calls below pass offsets 0, 19, ... 133.
            float[] gem = new float[]{
                19,Shape.SHAPETYPE_POLYGONS, 1,0,0, 0,0,1, 0,-1,0, -0.5f,0,8,  1,1,1,65535,0,
				19,Shape.SHAPETYPE_TEX_CYLINDER, 1,0,0, 0,1,0, 0,0,1, 0,0,1,   2,2,2,8355711,0,
				19,Shape.SHAPETYPE_TEX_HEMISPHERE, 1,0,0, 0,0,1, 0,-1,0, -1.5f,0,7,   2,2,2,16777215,0,
				19,Shape.SHAPETYPE_TEX_DISK, 1,0,0, 0,0,1, 0,-1,0, 1.5f,0,7,   2,2,2,16777215,0,
				19,Shape.SHAPETYPE_TEX_CONE, 1,0,0, 0,0,1, 0,-1,0, 0,0,5,   2,2,2,16777215,0,
				19,Shape.SHAPETYPE_TEX_CUBE, 1,0,0, 0,0,1, 0,-1,0, -2.5f,0,4,  2,2,2,16777215,0,
                19,Shape.SHAPETYPE_TEX_CUBE, 1,0,0, 0,0,1, 0,-1,0, 2.5f,0,4,   2,2,2,16777215,0,
				19,Shape.SHAPETYPE_DISK, 1,0,0, 0,0,1, 0,-1,0, 0,2,6,   6,11,1, 32767,0
            };
            new Shape(gem, 0).AddToShapes();
            new Shape(gem, 19).AddToShapes();
            new Shape(gem, 38).AddToShapes();
            new Shape(gem, 57).AddToShapes();
            new Shape(gem, 76).AddToShapes();
            new Shape(gem, 95).AddToShapes();
            new Shape(gem, 114).AddToShapes();
            new Shape(gem, 133).AddToShapes();

            // Update rebuilds the rotation entries from theta = pi*(-75+3*deg)/180, which equals x
            // when deg is 0.
            double x = -1.30899693899574710368600536660291;
            mouth = new float[] { 20,Shape.SHAPETYPE_TEX_CAPSULE, (float)Math.Cos(x),0,-(float)(Math.Sin(x)), 0,1,0, (float)(Math.Sin(x)),0,(float)(Math.Cos(x)), 0,0,2.8f,    1,1,1,   16711935,2,0 };

            new Shape(mouth, 0).AddToShapes();

            Shape text = new Shape("TapToSelectAScene");
            text.tanim.pose[10] = -2;
            text.tanim.pose[11] = 1;
            text.AddToLocal();

            Scene.page.showHelpButton();
        }

        public override bool Update()
        {
            if (chainForward != null || chainForwardDesc != null || count > 60)
            {
                return false;
            }
            // theta is taken before deg changes. Over a 21-call cycle deg goes from 0 to -10 and
            // back, with one idle call at tick 20, so theta swings between -105 and -75 degrees.
            double theta = Math.PI * (-75 + 3 * deg) / 180;
            if (tick < 10)
            {
                deg--;
            }
            else if (tick < 20)
            {
                deg++;
            }
            else
            {
                tick = -1;
            }
            tick++;

            // Rewrites the same four entries that the constructor filled from the cos and sin of
            // x.
            mouth[2] = mouth[10] = (float)Math.Cos(theta);
            mouth[4] = -(float)Math.Sin(theta);
            mouth[8] = -mouth[4];
            return true;
        }

        public override void Chain()
        {
            Scene.nabeverseView.CleanUpScene();

            if (chainForward != null)
            {
                string sceneName = chainForward;
                // The static field is cleared before the new scene is built so that a later Scene0
                // does not chain again straight away.
                chainForward = null;
                Scene.nabeverseView.Scene = new ScriptedScene(sceneName);

            }
            else if (chainForwardDesc != null)
            {
                string sceneDesc = chainForwardDesc;
                chainForwardDesc = null;
                Scene.nabeverseView.Scene = new ScriptedScene(sceneDesc, true);
            }
            else
            {
                Scene.nabeverseView.Scene = new Scene1();

            }
            CommitChain();
        }
    }
}
