/*
 * Plays the Odori-1 vertex animation as a looping agent. Each Update steps one frame and holds the
 * last frame for a short wait before wrapping to frame 0. Past frame 37, and only while wait8 is
 * 0, it slides pose[9], the X slot that positionXY scripts write; the wrap puts pose[9] back to 2.
 */
using OpenTK;
using OpenTK.Graphics.ES30;


using GL = OpenTK.Graphics.ES30.GL;
using All = OpenTK.Graphics.ES30.All;

namespace GarsaNex
{
    public class Oyaji : Agent
    {
        int wait8;
        
        public Oyaji()
        {
            shape = new Shape("Odori-1");

            shape.vanim.pose[0] = 0;
            shape.vanim.pose[1] = -1;
            shape.vanim.pose[3] = 1;
            shape.vanim.pose[4] = 0;
            shape.vanim.pose[9] = 2;
            shape.vanim.pose[10] = 5;
            
            shape.AddToLocal();
        }

        public override void Update()
        {
            if ( shape.vanim.currentFrame == shape.vanim.numFrames - 1 )
            {
                // On arriving at the last frame, wait8 goes from 0 to 8. Eight more calls count it
                // down, and the call that reaches 0 steps past the end, so the last frame shows
                // for nine calls.
                if (wait8 == 0)
                {
                    wait8 = 8;
                }
                else
                {
                    wait8--;
                    if (wait8 == 0)
                    {
                        shape.vanim.currentFrame++;
                    }
                }
            }
            else
            {
                shape.vanim.currentFrame++;
            }

            if (shape.vanim.currentFrame >= shape.vanim.numFrames)
            {
                shape.vanim.currentFrame = 0;
                shape.vanim.pose[9] = 2;

            }
            else if (shape.vanim.currentFrame > 37 && wait8 == 0)
            {
                shape.vanim.pose[9] -= 0.2f;
            }
        }
    }
}
