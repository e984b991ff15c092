/*
 * Tests the pieces under the app's jobs one at a time: the .ddh/.dat and .gltf/.bin actor readers,
 * the built-in sign, ScriptedScene's script keys, frame ranges stepped by Update, chaining from
 * the title in OnUpdateFrame, and the two camera drag modes. Most tests still call Start first,
 * because Shape, ScriptedScene and MyOpenGL read their files and textures through the started
 * activity and page. Actor files are written as text and small float arrays built by the Text and
 * Floats helpers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xamarin.Forms;
using Xunit;
using static GarsaNex.Tests.TestPhone;

namespace GarsaNex.Tests
{
    /// <summary>The readers, script keys, frame ranges and camera rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Compresses bytes for a descriptor that says zip=yes. ToArray runs after the using block
        /// because the deflate stream writes its last block only when disposed;
        /// MemoryStream.ToArray still works once the stream is closed.
        /// </summary>
        static byte[] Deflate(byte[] raw)
        {
            var ms = new MemoryStream();
            using (var ds = new DeflateStream(ms, CompressionMode.Compress)) ds.Write(raw, 0, raw.Length);
            return ms.ToArray();
        }

        [Fact]
        public void EmbeddedSignIsATransformAnimatedPanel()
        {
            // Built without any file: the sign's name selects data held by Shape itself, one
            // custom panel of 36 floats and 15 transform values.
            var sign = new Shape("TapToSelectAScene");
            Assert.Equal(Shape.SHAPETYPE_TANIMATION, sign.type);
            Assert.Equal(1, sign.tanim.numShapes);
            Assert.Equal(Shape.SHAPETYPE_CUSTOM, sign.tanim.shapes[0].type);
            Assert.Equal(36, sign.tanim.shapes[0].buf.Length);
            Assert.Equal(15, sign.tanim.ctms.Length);
        }

        [Fact]
        public void DdhReadersSplitFramesSubshapesCapsulesAndMeshes()
        {
            // Vertex animation, zipped: two frames of a 2-float and a 3-float subshape.
            float[] frames = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // The two subshapes of 8 and 12 bytes are 2 and 3 floats, so each frame holds 5
            // floats: frame 0 is 1 to 5 and frame 1 is 6 to 10, whose second subshape is 8, 9, 10.
            var vanimDdh = "numVframes=2\nzip=yes\nlength=8\npicname=\"skin.png\"\nshape=polygon\nlength=12\ncolor=0 1 0\nshape=patchmesh\n";
            // Transform animation: a capsule and a mesh, then one frame of transforms.
            float[] start = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 1, 0.5f, 0.5f, 1.5f, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 1, 1 };
            // T.dat is laid out as the first frame's 30 floats, the 6 mesh floats (length=24
            // bytes) and the second frame's 30; each shape's 15 values per frame are 9 matrix
            // entries, a translation and a size.
            float[] mesh = { 9, 9, 9, 9, 9, 9 };
            float[] next = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 3, 0, 1, 0.5f, 0.5f, 2, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 2, 2, 2 };
            var tanimDdh = "numTframes=2\ncapsule=yes\nshape=cylinder\nshape=polygon\nlength=24\nshapedata=polygon\n";
            Start(new[]
            {
                ("Z.ddh", Text(vanimDdh)), ("Z.dat", Deflate(Floats(frames))),
                ("T.ddh", Text(tanimDdh)), ("T.dat", Floats(start.Concat(mesh).Concat(next).ToArray())),
                ("NoDat.ddh", Text(vanimDdh)), ("NoDdh.dat", Floats(frames)),
            });

            var z = new Shape("Z");
            Assert.Equal(2, z.vanim.numSubshapes);
            Assert.Equal(new float[] { 8, 9, 10 }, z.vanim.bufs[1][1]);
            // The .png ending is dropped from picname.
            Assert.Equal("skin", z.vanim.subshapes[0].picname);
            Assert.True(z.vanim.subshapes[1].isPatch);
            Assert.Equal(new float[] { 0, 1, 0 }, z.vanim.subshapes[1].glColor);

            var t = new Shape("T");
            Shape capsule = t.tanim.shapes[0], polygon = t.tanim.shapes[1];
            Assert.Equal(Shape.SHAPETYPE_CAPSULE, capsule.type);
            Assert.Equal(3, capsule.para(0));
            Assert.Equal(mesh, polygon.buf);
            // 60 = 2 frames × 2 shapes × 15 values.
            Assert.Equal(60, t.tanim.ctms.Length);
            // Moving to frame 1 and calling setCurrentTransform reads the second block: the
            // capsule's x becomes 3 while its size reads 1, 1, 1, and the polygon takes size 2.
            t.tanim.currentFrame = 1;
            capsule.setCurrentTransform(capsule.type);
            polygon.setCurrentTransform(polygon.type);
            Assert.Equal(3, capsule.pose(9));
            Assert.Equal(new[] { 1f, 1f, 1f }, new[] { capsule.size(0), capsule.size(1), capsule.size(2) });
            Assert.Equal(2, polygon.size(2));

            // An actor missing its binary or its descriptor is a plain sphere.
            foreach (var missing in new[] { new Shape("NoDat"), new Shape("NoDdh") })
            {
                Assert.Equal(Shape.SHAPETYPE_SPHERE, missing.type);
                Assert.Null(missing.vanim);
            }
        }

        [Fact]
        public void GltfReaderReadsShapeTypesFramesAndVertexAnimation()
        {
            // byteLength counts bytes: the sphere's view is empty, so it gets no buffer, and the
            // polygon's 8 bytes are the floats 7, 7 at the start of G.bin, with the frame data
            // after them.
            string tanim = "{\n\"LANRODEX_numTframes\":1,\n\"bufferViews\":[\n{\"byteStride\":24,\"byteLength\":0}\n,{\"byteStride\":24,\"byteLength\":8}\n],\n" +
                "\"materials\":[\n{\"pbrMetallicRoughness\":{\"baseColorFactor\":[1.0,0.0,0.0,1.0]}}\n,{\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0}}}\n],\n" +
                "\"images\":[\n{\"uri\":\"skin.png\"}\n],\n" +
                "\"meshes\":[\n{\"name\":\"a\",\"LANRODEX_shape\":\"sphere\",\"primitives\":[]}\n,{\"name\":\"b\",\"LANRODEX_shape\":\"polygon\",\"primitives\":[]}\n]\n}\n";
            float[] bin = { 7, 7, 0, 1, 2, 3, 4, 5, 6, 0, 0, 0, 1, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2 };
            string vanim = "{\n\"LANRODEX_numVframes\":2,\n\"bufferViews\":[\n{\"byteStride\":24,\"byteLength\":8}\n,{\"byteStride\":24,\"byteLength\":8}\n],\n" +
                "\"materials\":[\n{\"pbrMetallicRoughness\":{\"baseColorFactor\":[0.0,0.0,1.0,1.0]}}\n],\n" +
                "\"meshes\":[\n{\"name\":\"a\",\"primitives\":[]}\n]\n}\n";
            Start(new[] { ("G.gltf", Text(tanim)), ("G.bin", Floats(bin)), ("V.gltf", Text(vanim)), ("V.bin", Floats(1, 2, 3, 4)) });

            var g = new Shape("G.gltf");
            Shape sphere = g.tanim.shapes[0], polygon = g.tanim.shapes[1];
            Assert.Equal(Shape.SHAPETYPE_SPHERE, sphere.type);
            Assert.Null(sphere.buf);
            // The red base colour is kept without its alpha, and the material with an image makes
            // the polygon textured.
            Assert.Equal(new float[] { 1, 0, 0 }, sphere.glColor);
            Assert.Equal(Shape.SHAPETYPE_CUSTOM, polygon.type);
            Assert.Equal(new float[] { 7, 7 }, polygon.buf);
            Assert.True(polygon.hasTexture);

            // Y-up translation (1, 2, 3) of the second shape; size as stored for meshes.
            polygon.setCurrentTransform(polygon.type);
            Assert.Equal(new[] { 4f, 5f, 6f }, new[] { polygon.pose(9), polygon.pose(10), polygon.pose(11) });
            Assert.Equal(2, polygon.size(0));
            // Writing 1 into entry 10 of the animation's pose array turns the polygon's pose(11)
            // from 6 to 5, so pose(11) depends on that entry at call time.
            g.tanim.pose[10] = 1;
            Assert.Equal(5, polygon.pose(11));

            var v = new Shape("V.gltf");
            Assert.Equal(1, v.vanim.numSubshapes);
            // Two frames of one 8-byte view: V.bin's 1, 2 are frame 0 and 3, 4 are frame 1.
            Assert.Equal(new float[] { 3, 4 }, v.vanim.bufs[1][0]);
            Assert.Equal(new float[] { 0, 0, 1 }, v.vanim.subshapes[0].glColor);
        }

        [Fact]
        public void ScriptKeysSetTexturesBackdropGroundCameraAndStartingPose()
        {
            // wall.png is made before Start so that the texture load finds it; missing.png is
            // never made.
            Picture("wall.png");
            Start(SampleActors());
            MyOpenGL gl = MainPage.page.mygl;
            // Called first so that Set[0] below is the backdrop from picstage rather than a title
            // shape.
            gl.CleanUpScene();
            // Decimal points read the same on a phone whose language writes decimal commas.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            ScriptedScene scene;
            try
            {
                // The comment after the first picfile is skipped by the reader, so the line loads
                // wall.png.
                scene = new ScriptedScene(
                    "picfile=\"wall.png\" // a comment\npicfile=\"missing.png\"\npicstage=\"wall.png\"\nground=yes\n" +
                    "actor=\"Walker\"\nscale=2\nrotateZ=90\npositionXY=1.5 2\ncamera=0 -9 2 0 0 1 pan\nlight=1 2 3\n" +
                    "actor=\"Robot\"\nframes=2 2\ncamera=4 -4 4 0 0 0 arc\npositionXY=5 6\n", true);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // wall gets texture id 2 and the missing picture 0; picstage reuses id 2 for the
            // equirect backdrop, and ground=yes adds the textured polygons.
            Assert.Equal(2, gl.TexDictionary["wall"]);
            Assert.Equal(0, gl.TexDictionary["missing"]);
            Assert.Equal(Shape.SHAPETYPE_TEX_EQUIRECT, gl.Set[0].type);
            Assert.Equal(2, gl.Set[0].tex_i);
            Assert.Equal(Shape.SHAPETYPE_TEX_POLYGONS, gl.Set[1].type);

            Shape walker = gl.LocalShapes[0], robot = gl.LocalShapes[1];
            // scale=2 sets the subshape size to 2, rotateZ=90 puts 1 in pose[1], checked to five
            // places, and positionXY fills pose[9] and pose[10].
            Assert.Equal(2, walker.vanim.subshapes[0].size(0));
            Assert.Equal(1, walker.vanim.pose[1], 5);
            Assert.Equal(new[] { 1.5f, 2f }, new[] { walker.vanim.pose[9], walker.vanim.pose[10] });
            Assert.Equal(new float[] { 1, 2, 3 }, gl.lightPosL);
            // The first range of an actor applies at once: its camera wins over the earlier one.
            Assert.Equal(new float[] { 4, -4, 4, 0, 0, 0, 0 }, gl.Camera);
            // frames=2 2 puts the Robot at currentFrame 1 at once.
            Assert.Equal(1, robot.tanim.currentFrame);
            Assert.Equal(new[] { 5f, 6f }, new[] { robot.tanim.pose[9], robot.tanim.pose[10] });

            // The textured backdrop and ground draw with the picture (blank here) and do not fail.
            gl.Scene = scene;
            // Over 10000 light pixels show that the backdrop and ground with the blank picture
            // reached the frame.
            Frames(1);
            Assert.True(Count((r, g, b) => r > 100 && g > 100 && b > 100) > 10000);

            // The backdrop's texture runs on round it: no face away from the poles spans half of it.
            float[] sky = ShapeWorker.Instance().getBuf(Shape.SHAPETYPE_RSPHERE | Shape.SHAPETYPE_HASTEXTURE);
            // Each triangle takes 24 floats, 8 per vertex, with s and t at offsets 6 and 7; a face
            // wrapped across the seam would show an s spread close to 1.
            for (int i = 0; i < sky.Length; i += 24)
            {
                float[] s = { sky[i + 6], sky[i + 14], sky[i + 22] }, t = { sky[i + 7], sky[i + 15], sky[i + 23] };
                if (t.Min() > 0 && t.Max() < 1) Assert.True(s.Max() - s.Min() < 0.5f);
            }
        }

        [Fact]
        public void FrameRangesRepeatMovePauseHideAndChain()
        {
            Start(SampleActors());
            MainPage.page.mygl.CleanUpScene();
            // Over 13 Update calls, frames 1 to 3 run twice (1, 2, 0, 1, 2). Frames 4 to 5 show 3
            // and 4, then hold 4 for the three pause ticks, hidden from the sixth call to the
            // tenth. Frames 6 to 7 give 5, then 6 twice.
            var scene = new ScriptedScene("actor=\"Walker\"\nframes=1 3\nrepeat=2\ndeltaXY=0.5 0\n" +
                "frames=4 5\npause=3\nhide=yes\nframes=6 7\nchain=\"x.scn\"\n", true);
            Shape walker = MainPage.page.mygl.LocalShapes[0];
            var seen = new List<int>();
            var hidden = new List<bool>();
            var going = new List<bool>();
            for (int i = 0; i < 13; i++)
            {
                going.Add(scene.Update());
                seen.Add(walker.vanim.currentFrame);
                hidden.Add(walker.hide);
            }
            Assert.Equal(new[] { 1, 2, 0, 1, 2, 3, 4, 4, 4, 4, 5, 6, 6 }, seen);
            Assert.Equal(new[] { false, false, false, false, false, true, true, true, true, true, false, false, false }, hidden);
            // The first range's move applies once at the start, then every tick inside it and at
            // its own boundaries.
            Assert.Equal(3f, walker.vanim.pose[9], 5);
            // pose[9] of 3 is six moves of 0.5. Update returns true 12 times; the 13th call ends
            // the last range, returns false and leaves the chain name in chainForward.
            Assert.Equal(12, going.Count(g => g));
            Assert.False(going[12]);
            Assert.Equal("x.scn", scene.chainForward);
        }

        [Fact]
        public void UpdateFrameChainsFromTitleAndResetsTextures()
        {
            Picture("wall.png");
            Start(SampleActors());
            File.WriteAllText(Actors + "b.scn", "actor=\"Robot\"\n");
            MyOpenGL gl = MainPage.page.mygl;
            // Setting chainForwardDesc makes the next OnUpdateFrame build a ScriptedScene from it
            // and clear it; its picfile raises the texture count to 3.
            Scene0.chainForwardDesc = "picfile=\"wall.png\"\nactor=\"Walker\"\nframes=1 1\nchain=\"b.scn\"\n";
            gl.OnUpdateFrame();
            Assert.IsType<ScriptedScene>(gl.Scene);
            Assert.Null(Scene0.chainForwardDesc);
            Assert.Empty(gl.Shapes);
            Assert.Equal(3, gl.TexDictionary.Count);

            // Two more ticks finish the one-frame range and follow the chain to b.scn, which has
            // no picfile: the texture table drops back to 2 entries and the only actor is the
            // Robot.
            gl.OnUpdateFrame();
            gl.OnUpdateFrame();
            Assert.Equal(2, gl.TexDictionary.Count);
            Assert.Equal(Shape.SHAPETYPE_TANIMATION, gl.LocalShapes.Single().type);
        }

        [Fact]
        public void PanModeSlidesEyeAndTargetArcModeKeepsDistance()
        {
            Start(SampleActors());
            MyOpenGL gl = MainPage.page.mygl;
            // A seventh value of 1 selects pan mode: a drag ending at (100, 100) moves eye and
            // target together by -1 in x and +1 in z, leaving y and the view direction unchanged.
            gl.Camera = new float[] { 0, -10, 2, 0, 0, 2, 1 };
            gl.OnPanEvent(new PanUpdatedEventArgs(GestureStatus.Started, 1));
            gl.OnPanEvent(new PanUpdatedEventArgs(GestureStatus.Running, 1, 100, 50));
            gl.OnPanEvent(new PanUpdatedEventArgs(GestureStatus.Running, 1, 100, 100));
            gl.OnPanEvent(new PanUpdatedEventArgs(GestureStatus.Completed, 1));
            // Dragged right and down: the camera slides left and up, the view turns no way.
            Assert.Equal(new[] { -1f, -10f, 3f, -1f, 0f, 3f, 1f }, gl.Camera.Select(c => (float)System.Math.Round(c, 4)));

            // In arc mode, a 1000-pixel drag down keeps the target fixed and lifts the eye to
            // 10·sin(1.5) above it while it stays 10 away.
            gl.Camera = new float[] { 0, -10, 2, 0, 0, 2, 0 };
            gl.OnPanEvent(new PanUpdatedEventArgs(GestureStatus.Started, 1));
            gl.OnPanEvent(new PanUpdatedEventArgs(GestureStatus.Running, 1, 0, 1000));
            Assert.Equal(new float[] { 0, 0, 2 }, gl.Camera.Skip(3).Take(3));
            Assert.Equal(10 * System.Math.Sin(1.5), gl.Camera[2] - 2, 3);
            Assert.Equal(10, new OpenTK.Vector3(gl.Camera[0], gl.Camera[1], gl.Camera[2] - 2).Length, 3);
        }
    }
}
