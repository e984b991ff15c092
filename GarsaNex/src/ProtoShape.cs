/*
 * Abstract shape description: subclasses supply per-index pose and size values, and public fields
 * carry type, vertex data, buffer id, color, texture index, projection and patch counts.
 */
using OpenTK;
using OpenTK.Graphics.ES30;

using Xamarin.Forms;

namespace GarsaNex
{
    public abstract class ProtoShape
    {
        public abstract float pose(int i);
        public abstract float size(int i);
        public int type;
        public bool hasTexture;
        public float[] buf;
        public int iVBO;
        public float[] glColor;
        public int tex_i;

        public OpenTK.Matrix4 projection;
        public bool isPatch;
        public int nu;
        public int nv;

        public bool isGLTF;
    }
}
