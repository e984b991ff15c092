/*
 * Demo scene with a textured backdrop, a ground and three animated agents. It runs until touched,
 * then returns to the title scene.
 */
using OpenTK.Graphics.ES30;

using Xamarin.Forms;

using GL = OpenTK.Graphics.ES30.GL;
using All = OpenTK.Graphics.ES30.All;


namespace GarsaNex
{
    public class Scene1 : Scene
    {
        int count;

        public Scene1()
        {
            SetCamera(0, -8, 4, 0, 0, 3, 0);
            float[] bdrops = { 19,Shape.SHAPETYPE_TEX_EQUIRECT, 1,0,0, 0,1,0, 0,0,1, 0,0,0,   100,100,100, 16777215,0,
							   19,Shape.SHAPETYPE_TEX_POLYGONS, 1,0,0, 0,1,0, 0,0,1, -2.5f,-2.5f,0, 5,5,5, 16777215,0,
            };
            new Shape(bdrops, 0).AddToSet();
            Shape gnd = new Shape(bdrops, 19);
            ShapeWorker sw = ShapeWorker.Instance();
            sw.TextureCoordinates(0, 0, 5, 0, 0, 5, 5, 5);
            gnd.buf = sw.build_square_buf_tex();
            sw.TextureCoordinates(0, 0, 1, 0, 0, 1, 1, 1);
            gnd.AddToSet();
            AddAgent(new Oyaji());
            Mappie mappie;
            AddAgent(mappie = new Mappie());
            // Tinboy receives the Mappie instance, and agents update in the order they are added
            // here.
            AddAgent(new Tinboy(mappie));
        }

        public override bool Update()
        {
            // count changes only in OnTouch, so a touch makes the next Update return false.
            if (count > 60)
            {
                return false;
            }

            foreach (Agent agent in agents)
            {
                agent.Update();
            }
            return true;
        }

        public override void OnTouch()
        {
            count = 61;
        }

        public override void Chain()
        {
            // The old scene is cleaned up before the title scene is built, and CommitChain runs
            // last.
            Scene.nabeverseView.CleanUpScene();
            Scene.nabeverseView.Scene = new Scene0();
            CommitChain();
        }
    }
}
