using System;
using System.IO;
using System.Linq;
using Android;
using GarsaNex.Droid;
using OpenTK.Graphics.ES30;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaNex.Tests
{
    /// <summary>
    /// Starts the app on the Android stand-in and plays the user: frames, taps, picker answers on
    /// stdin, and what the phone printed.
    /// </summary>
    static class TestPhone
    {
        public const string Storage = "/storage/emulated/0/";
        public const string Actors = Storage + "Download/ISD_Projects/3D_Animation/";
        public const string Pictures = Storage + "Download/LANRODEX_Projects/3D_Animation/";
        public static StringWriter Output;

        /// <summary>
        /// Starts MainActivity with the actors folder holding the given files; a folder picker
        /// that opens is answered with the given path.
        /// </summary>
        public static MainActivity Start((string name, byte[] data)[] actors, string picker = "")
        {
            if (Directory.Exists(Actors)) Directory.Delete(Actors, true);
            Directory.CreateDirectory(Actors);
            foreach (var (name, data) in actors)
            {
                File.WriteAllBytes(Actors + name, data);
            }
            Output = new StringWriter();
            Console.SetOut(Output);
            Answer(picker);
            Scene0.chainForwardDesc = null;
            var activity = (MainActivity)Phone.Launch(typeof(MainActivity));
            Frames(2);
            return activity;
        }

        public static void Answer(string pickerInput) => Console.SetIn(new StringReader(pickerInput + "\n"));

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Phone.Frame();
        }

        public static void Tap(double x, double y)
        {
            Phone.Press(x, y);
            Phone.Release(x, y);
        }

        /// <summary>A tap on the title, then the picked scene file is read and played.</summary>
        public static void PlayScene(string name, string script)
        {
            File.WriteAllText(Actors + name, script);
            Answer("Download/ISD_Projects/3D_Animation/" + name);
            Tap(240, 400);
            Frames(3);
        }

        /// <summary>Pixels of the window's last frame whose colour fits.</summary>
        public static int Count(Func<int, int, int, bool> fits)
        {
            byte[] px = new byte[Phone.Width * Phone.Height * 4];
            GL.ReadPixels(0, 0, Phone.Width, Phone.Height, PixelFormat.Rgba, PixelType.UnsignedByte, px);
            int n = 0;
            for (int i = 0; i < px.Length; i += 4)
            {
                if (fits(px[i], px[i + 1], px[i + 2])) n++;
            }
            return n;
        }

        public static int Red() => Count((r, g, b) => r > 40 && g < 8 && b < 8);
        public static int Green() => Count((r, g, b) => g > 40 && r < 8 && b < 8);
        public static int Blue() => Count((r, g, b) => b > 40 && r < 8 && g < 8);
        public static int Orange() => Count((r, g, b) => r > 80 && g > 25 && g < r * 3 / 4 && b < 8);

        public static byte[] Floats(params float[] values)
        {
            byte[] bytes = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>A scene picture in the pictures folder: the blank built-in one.</summary>
        public static void Picture(string name)
        {
            Directory.CreateDirectory(Pictures);
            File.WriteAllBytes(Pictures + name, MainPage.LoadBinaryAsset("grid.png"));
        }

        public static byte[] Text(string s) => System.Text.Encoding.UTF8.GetBytes(s);

        static float[] Quad(float x0, float x1, float z0, float z1)
        {
            // An upright panel facing the camera (-y): two triangles of x y z nx ny nz.
            return new float[]
            {
                x0, 0, z0, 0, -1, 0,  x1, 0, z0, 0, -1, 0,  x1, 0, z1, 0, -1, 0,
                x0, 0, z0, 0, -1, 0,  x1, 0, z1, 0, -1, 0,  x0, 0, z1, 0, -1, 0,
            };
        }

        static float[] Join(params float[][] parts)
        {
            var all = new System.Collections.Generic.List<float>();
            foreach (var p in parts) all.AddRange(p);
            return all.ToArray();
        }

        /// <summary>
        /// Walker: a vertex-animated red panel of ten frames. Robot: a transform-animated blue
        /// sphere and capsule. Box: a glTF green box mesh, transform-animated over two frames.
        /// </summary>
        public static (string, byte[])[] SampleActors()
        {
            float[] ctm0 = { 1, 0, 0, 0, 1, 0, 0, 0, 1, -1, 0, 4, 0.5f, 0.5f, 0.5f };
            float[] ctm1 = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 1, 0, 4, 0.5f, 0.5f, 1 };
            // glTF: mesh bytes, one float per frame, then translations, rotations, scales.
            // Y-up: a panel in the XY plane facing +z, which is upright facing -y in the Z-up world.
            float[] box =
            {
                -0.5f, -0.5f, 0, 0, 0, 1,  0.5f, -0.5f, 0, 0, 0, 1,  0.5f, 0.5f, 0, 0, 0, 1,
                -0.5f, -0.5f, 0, 0, 0, 1,  0.5f, 0.5f, 0, 0, 0, 1,  -0.5f, 0.5f, 0, 0, 0, 1,
            };
            return new (string, byte[])[]
            {
                ("Walker.ddh", Text("numVframes=10\nlength=144\ncolor=1 0 0\nshape=polygon\n")),
                ("Walker.dat", Floats(Join(Enumerable.Range(0, 10).Select(i => Quad(-3, -1, 0, 2 + i * 0.1f)).ToArray()))),
                ("Robot.ddh", Text("numTframes=2\ncolor=0 0 1\nshape=sphere\ncapsule=yes\nshape=cylinder\n")),
                ("Robot.dat", Floats(Join(ctm0, ctm1, ctm0, ctm1))),
                ("Box.gltf", Text("{\n\"LANRODEX_numTframes\":2,\n\"bufferViews\":[\n{\"byteStride\":24,\"byteLength\":144}\n],\n" +
                    "\"materials\":[\n{\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.0,1.0,0.0,1.0]}}\n],\n" +
                    "\"meshes\":[\n{\"name\":\"box\",\"LANRODEX_shape\":\"cube\",\"primitives\":[]}\n]\n}\n")),
                ("Box.bin", Floats(Join(box, new float[] { 0, 1 }, new float[] { 2, 1, 0, 2, 2, 0 },
                    new float[] { 0, 0, 0, 1, 0, 0, 0, 1 }, new float[] { 2, 2, 2, 2, 2, 2 }))),
            };
        }
    }
}
