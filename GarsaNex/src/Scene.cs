/*
 * Base scene that owns a list of agents and updates them in insertion order, with empty virtual
 * hooks for touch and buttons that subclasses override. Static fields share the page, the OpenGL
 * view, the title-scene flag and a recording stop flag across all scenes. SetLight and SetCamera
 * write straight into that view.
 */
using System.Collections.Generic;

using OpenTK.Graphics.ES30;

using Xamarin.Forms;


using GL = OpenTK.Graphics.ES30.GL;
using All = OpenTK.Graphics.ES30.All;


namespace GarsaNex
{
    public class Scene
    {
        protected List<Agent> agents;
        public static MainPage page;
        public static MyOpenGL nabeverseView;
        public static bool isScene0;
        public static bool stopRecording;

        public Scene()
        {
            isScene0 = false;
            agents = new List<Agent>();
        }

        public void SetLight(float[] lightPosL)
        {
            Scene.nabeverseView.lightPosL[0] = lightPosL[0];
            Scene.nabeverseView.lightPosL[1] = lightPosL[1];
            Scene.nabeverseView.lightPosL[2] = lightPosL[2];
        }
        public void SetCamera(float eyex, float eyey, float eyez, float tgtx, float tgty, float tgtz, float isPan)
        {
            nabeverseView.Camera = new float[] { eyex, eyey, eyez, tgtx, tgty, tgtz, isPan };
        }

        public void AddAgent(Agent agent)
        {
            // Set before adding so the agent's Update can call back into this scene, as
            // ScriptedAgent does for camera, light and chain.
            agent.scene = this;
            agents.Add(agent);
        }

        public virtual bool Update()
        {
            foreach (Agent agent in agents)
            {
                agent.Update();
            }
            // Always true here; Scene0, Scene1 and ScriptedScene override this to return false
            // under their own conditions.
            return true;
        }

        public virtual void Chain()
        {
        }

        public void CommitChain()
        {
            MyOpenGL.b4x = -60;
            MyOpenGL.b4y = (float)MyOpenGL.Size.Height / 2;
        }

        public virtual void OnTouch()
        {
        }

        public virtual void ForwardButton_Clicked()
        {
        }

        public virtual void BackButton_Clicked()
        {
        }
        
        public virtual void StopButton_Clicked()
        {
        }

        public virtual void LeftButton_Clicked()
        {
        }

        public virtual void RightButton_Clicked()
        {
        }
    }
}
