// Stand-in for Android's bitmap decoding and GL texture upload: StbImageSharp decodes, and the
// pixels go into the bound GL texture.
using System.IO;
using OpenTK.Graphics.ES30;
using StbImageSharp;

namespace Android.Graphics
{
    public class Bitmap
    {
        internal ImageResult Image;

        public void Recycle()
        {
            Image = null;
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeStream(Stream stream)
        {
            return new Bitmap { Image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha) };
        }
    }
}

namespace Android.Opengl
{
    public static class GLES20
    {
        public const int GlTexture2d = 0x0DE1;
    }

    public static class GLUtils
    {
        public static void TexImage2D(int target, int level, Android.Graphics.Bitmap bitmap, int border)
        {
            var image = bitmap.Image;
            // Always uploads RGBA bytes, whereas GLUtils derives the format and type from the
            // bitmap's configuration.
            GL.TexImage2D((TextureTarget2d)target, level, TextureComponentCount.Rgba, image.Width, image.Height, border,
                PixelFormat.Rgba, PixelType.UnsignedByte, image.Data);
        }
    }
}
