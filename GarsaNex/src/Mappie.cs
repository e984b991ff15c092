/*
 * An agent that builds its shape with two pose entries set, then advances one animation frame per
 * update, looping.
 */
namespace GarsaNex
{
    public class Mappie : Agent
    {
        public Mappie()
        {
            shape = new Shape("Mappie");
            shape.vanim.pose[9] = 1;
            shape.vanim.pose[10] = -3;
            shape.AddToLocal();
        }
        public override void Update()
        {
            shape.vanim.currentFrame += 1;
            // Wraps at numFrames, so the frame stays between 0 and numFrames-1.
            if (shape.vanim.currentFrame >= shape.vanim.numFrames)
                shape.vanim.currentFrame = 0;
        }
    }
}
