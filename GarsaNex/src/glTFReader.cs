/*
 * Builds the shape data of a Shape from a glTF text description, split into lines, and its binary
 * buffer. The result is either a vertex animation, made of subshapes whose vertices change per
 * frame, or a transform animation, made of child shapes each placed by a rotation, position and
 * scale read from the buffer. ParseGltf walks the lines once as a small state machine keyed on the
 * sections bufferViews, materials, images and meshes. Those sections fill parallel lists that each
 * mesh indexes by its position, so they must come before meshes. After the loop the binary data is
 * sliced into per-frame float buffers, or the leading vertex bytes are trimmed from the transform
 * array. ReadGlb separately splits a binary container file and writes its text chunk out as a
 * .gltf file; it shares no state with ParseGltf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace GarsaNex
{
    /// <summary>
    /// Holds only constants; each method keeps its working state in locals, so one instance can
    /// serve several calls.
    /// </summary>
    public class glTFReader
    {
        /// <summary>
        /// Parser states for ParseGltf, with 0 meaning outside any tracked section. IN_A_MESH is
        /// set on each mesh header line and stays set while the row lines of a multi-line mesh are
        /// read.
        /// </summary>
        const int IN_BUFFERVIEWS = 1, IN_MATERIALS = 2, IN_IMAGES = 3, IN_MESHES = 4, IN_A_MESH = 5;
        /// <summary>
        /// Maps a state constant to a label of exactly eight characters; any value outside 0 to 5
        /// gives an empty string.
        /// </summary>
        string StateName(int state)
        {
            switch (state)
            {
                case 0: return "INITIAL:";
                case IN_BUFFERVIEWS: return "BUFVEWS:";
                case IN_MATERIALS: return "MATERIA:";
                case IN_IMAGES: return "IMAGES :";
                case IN_MESHES: return "MESHES :";
                case IN_A_MESH: return "A_MESH :";
                default: return "";
            }
        }

        /// <summary>
        /// Fills s from the lines of a glTF text part and the raw bytes of its buffer. The caller
        /// must split the text so each JSON element sits on its own line, as the prefix tests below
        /// expect. If the first line does not start with a brace, s is left untouched.
        /// </summary>
        public void ParseGltf(byte[] data_, string[] lines, Shape s)
        {
            // check head letter
            if (!lines[0].StartsWith("{"))
                return;

            // data starts as the given buffer and is swapped for the inflated copy when the zip
            // marker line is seen. The numTframes marker reads data at once, so the zip marker
            // must come before it.
            byte[] data = data_;
            s.isGLTF = true;
            // isAnimation selects the vertex-animation path. When it stays false, the mesh
            // handling uses s.tanim and so relies on the numTframes marker having appeared.
            bool isAnimation = false;
            bool isCapsule = false;
            // Holds the LANRODEX_shape value of the current mesh header; it is read only on the
            // transform-animation path.
            string type = null;
            // The vertex-animation subshape being filled; after each one is stored, a fresh one
            // takes its place, starting at the running byte total.
            Shape.Subshape subshape = null;
            // vAccum is a running byte offset into data, offset is the index of the current mesh
            // into bfLength, matIndex and matRGB, and state is the current section.
            int vAccum = 0, offset = 0, state = 0;
            // One byte length per bufferView, in file order; meshes read it by position.
            List<int> bfLength = new List<int>();
            // numSubshapes is the count of bufferViews per frame, and posSize is their byte total,
            // cut to one frame for vertex animation.
            int numSubshapes = 0, posSize = 0;
            // matIndex and matRGB get one entry per material and stay the same length. imgName
            // gets one per image and is indexed by a texture index from matIndex.
            List<int> matIndex = new List<int>();
            List<float[]> matRGB = new List<float[]>();
            List<string> imgName = new List<string>();
            // Row counter for the current multi-line mesh, reset to 0 when that mesh closes.
            int v = 0;
            // Subshape slot within a frame, used only by the slicing loop after parsing.
            int k = 0;

            // The markers below form one exclusive chain, but the two mesh blocks that follow it
            // also run for the same line.
            foreach(string line in lines)
            {
                // parse lines
                string l = line.Trim();
                // The frame count lies between the first colon and the first comma, e.g.
                // "LANRODEX_numVframes":10, gives 10, so the line must have a comma after the
                // value.
                if (l.StartsWith("\"LANRODEX_numVframes\""))
                {
                    isAnimation = true;
                    int pos1 = l.IndexOf(':');
                    int pos2 = l.IndexOf(',');
                    s.type = Shape.SHAPETYPE_VANIMATION;
                    s.vanim = new Shape.VAnim();
                    s.vanim.numSubshapes = 0; s.vanim.subshapes = new List<Shape.Subshape>();
                    // The pose holds nine rotation entries, set to identity, and three translation
                    // entries, set to zero.
                    s.vanim.pose = new float[12];
                    Shape.copymat(s.vanim.pose, Shape.identity9, 9);
                    s.vanim.pose[9] = s.vanim.pose[10] = s.vanim.pose[11] = 0.0f;
                    s.vanim.numFrames = int.Parse(l.Substring(pos1 + 1, pos2 - pos1 - 1));
                    subshape = new Shape.Subshape();
                    subshape.parent = s.vanim;
                    // The first subshape starts at byte 0 of a frame block.
                    subshape.first = 0; subshape.isGLTF = true; vAccum = 0;
                }
                else if (l.StartsWith("\"LANRODEX_numTframes\""))
                {
                    int pos1 = l.IndexOf(':');
                    int pos2 = l.IndexOf(',');
                    // The counters are reset so the transform meshes are read from byte 0 of the
                    // buffer.
                    v = 0;vAccum = 0;
                    isCapsule = false;
                    s.type = Shape.SHAPETYPE_TANIMATION;
                    s.tanim = new Shape.TAnim();
                    s.tanim.numShapes = 0; s.tanim.shapes = new List<Shape> { };
                    s.tanim.pose = new float[12];
                    Shape.copymat(s.tanim.pose, Shape.identity9, 9);
                    s.tanim.pose[9] = s.tanim.pose[10] = s.tanim.pose[11] = 0.0f;
                    // Parsed the same way as the vertex frame count, from between the first colon
                    // and the first comma.
                    s.tanim.numFrames = int.Parse(l.Substring(pos1 + 1, pos2 - pos1 - 1));
                    // The whole binary buffer is read as floats up front; the transform indexes
                    // used below point into this array.
                    s.tanim.ctms = s.ConvertByteArrayToFloat(data, 0, data.Length);
                    s.tanim.scale = 1.0f;
                    s.tanim.currentFrame = 0;
                }
                else if (l.StartsWith("\"LANRODEX_capsule\""))
                {
                    // Turns the cylinders that follow into capsules. Only the numTframes marker
                    // clears the flag, so it holds for every later cylinder in the file.
                    isCapsule = true;
                }
                else if (l.StartsWith("\"LANRODEX_zip\""))
                {
                    // Both memory streams and the GZipStream are disposed once the inflated bytes
                    // are in data.
                    using (MemoryStream uncompressedStream = new MemoryStream())
                    {
                        using (MemoryStream readStream = new MemoryStream())
                        {
                            // The whole input is replaced by its gzip-inflated form; every later
                            // byte offset indexes this decompressed array, not data_.
                            using (GZipStream gzs = new GZipStream(uncompressedStream, CompressionMode.Decompress))
                            {
                                // The compressed bytes go into the stream that the GZipStream
                                // reads, and that stream is rewound before decompression starts.
                                uncompressedStream.Write(data_, 0, data_.Length);
                                uncompressedStream.Position = 0;
                                gzs.CopyTo(readStream);
                                readStream.Position = 0;
                                data = new byte[readStream.Length];
                                // readStream was rewound, so Read fills data from the first
                                // inflated byte.
                                readStream.Read(data, 0, data.Length);
                            }
                        }
                    }
                }
                else if (l.StartsWith("\"bufferViews\"")) // top-level
                {
                    // Only the state changes here; the byteLength entries follow on their own
                    // lines.
                    state = IN_BUFFERVIEWS;
                }
                else if (state == IN_BUFFERVIEWS && (l.StartsWith("{\"byteS") || l.StartsWith(",{\"byteS")))  
                {
                    // Offset 8 skips the 6 letters of Length plus the quote and the colon, e.g.
                    // "byteLength":96, gives 96. The value ends at the next comma, or at the
                    // closing brace when it is the last field.
                    int pos1 = l.IndexOf("Length");
                    // The search starts at pos1 so that a comma before the length field is not
                    // taken.
                    int pos2 = l.IndexOf(",", pos1);
                    if (pos2 < 0)
                        pos2 = l.IndexOf("}", pos1);
                    int length = int.Parse(l.Substring(pos1 + 8, pos2 - pos1 - 8));
                    bfLength.Add(length);
                    // posSize ends as the byte total of all bufferViews.
                    posSize += length;
                }
                else if (l.StartsWith("\"materials\""))
                {
                    // Reaching materials closes the bufferView tally, so bufferViews must come
                    // before materials. E.g. 12 views with 4 frames give 3 subshapes per frame.
                    if(isAnimation)
                    {
                        // For an animation, bufferViews hold numFrames copies of each subshape, so
                        // both the count and the byte total are reduced to one frame. numFrames of
                        // zero throws here.
                        numSubshapes = bfLength.Count / s.vanim.numFrames;
                        posSize = posSize / s.vanim.numFrames;
                    }
                    else
                    {
                        // Without vertex animation, each bufferView belongs to one mesh.
                        numSubshapes = bfLength.Count;
                    }
                    state = IN_MATERIALS;
                }
                else if (state == IN_MATERIALS && (l.StartsWith("{") || l.StartsWith(",{"))) 
                {
                    // A material line naming an index is a texture; any other line is taken as a
                    // colour array.
                    if (l.Contains("\"index\""))
                    {
                        int pos1 = l.IndexOf("\"index\"");
                        int pos2 = l.IndexOf("}", pos1);
                        // Offset 8 skips the quoted key and its colon, e.g. "index":2} gives 2.
                        // Each entry keeps matIndex and matRGB aligned: a texture index with a
                        // null colour, or -1 with an RGB triple.
                        int index = int.Parse(l.Substring(pos1 + 8, pos2 - pos1 - 8));
                        matIndex.Add(index);
                        matRGB.Add(null);
                    }
                    else
                    {
                        // Only the first three values of the first bracketed list are parsed, so
                        // [0.8,0.2,0.1,1.0] gives 0.8, 0.2 and 0.1, and a fourth value is dropped.
                        int pos1 = l.IndexOf("[");
                        int pos2 = l.IndexOf("]", pos1);
                        string[] rgb = l.Substring(pos1 + 1, pos2 - pos1 - 1).Split(',');
                        float[] rgb2 = new float[3];
                        for (pos1 = 0; pos1 < 3; pos1++)
                        {
                            // Invariant culture keeps the decimal point parsing the same whatever
                            // the device locale is.
                            rgb2[pos1] = float.Parse(rgb[pos1], System.Globalization.CultureInfo.InvariantCulture);
                        }
                        matIndex.Add(-1);
                        matRGB.Add(rgb2);
                    }
                }
                else if (l.StartsWith("\"images\""))
                {
                    state = IN_IMAGES;
                }
                else if (state == IN_IMAGES && (l.StartsWith("{") || l.StartsWith(",{"))) 
                {
                    // The name runs from after the colon up to the closing brace, so both of its
                    // quotes are kept.
                    int pos1 = l.IndexOf("\"uri\"");
                    int pos2 = l.IndexOf("}", pos1);
                    // Offset 6 skips the quoted key and colon; the stored name keeps its leading
                    // quote, which later code strips with Substring(1) after cutting off the
                    // extension.
                    imgName.Add(l.Substring(pos1 + 6, pos2 - pos1 - 6));
                }
                else if (l.StartsWith("\"meshes\""))
                {
                    // The mesh list is handled by the separate block below, which runs while this
                    // state or IN_A_MESH is set.
                    state = IN_MESHES;
                }
                else if (state == IN_BUFFERVIEWS || state == IN_MATERIALS || state == IN_IMAGES || state == IN_MESHES)
                {
                    // A line starting with ] ends the section and returns to state 0, so the lines
                    // after it match only the top-level markers.
                    if (l.StartsWith("]"))
                    {
                        state = 0;
                    }
                }
                // Checked apart from the chain above, so every line in the mesh list reaches it.
                if (state == IN_MESHES)
                {
                    // Each mesh starts on a line whose first field is its name; a comma marks the
                    // meshes after the first.
                    if (l.StartsWith("{\"name\"") || l.StartsWith(",{\"name\""))
                    {
                        state = IN_A_MESH;
                        if (!isAnimation)
                        {
                            int pos1 = l.IndexOf("\"LANRODEX_shape\"");
                            // E.g. "LANRODEX_shape":"cube", gives cube.
                            int pos2 = l.IndexOf(",", pos1);
                            // The offsets assume the key is followed by a colon and a quoted value
                            // ending just before the comma; the closing quote is dropped by the
                            // extra 1 in the length.
                            type = l.Substring(pos1 + 18, pos2 - pos1 - 19);
                        }
                        // another shape
                        if (!l.EndsWith("["))
                        {
                            // A header not ending in [ carries no row lines, so the mesh is built
                            // at once from its bufferView. A header ending in [ waits for its rows
                            // and is built at the closing ].
                            if (isAnimation)
                            {
                                // offset advances once per mesh, so meshes must appear in the same
                                // order as bufferViews and materials.
                                subshape.len = bfLength[offset];
                                // A negative material index means a plain colour from matRGB.
                                if (matIndex[offset] < 0)
                                {
                                    subshape.glColor = matRGB[offset];
                                }
                                else
                                {
                                    subshape.hasTexture = true;
                                    // E.g. a stored "tex.png" splits to "tex, and the quote is
                                    // then dropped to give tex. A name with several dots keeps
                                    // only the part before the first dot.
                                    subshape.picname = imgName[matIndex[offset]].Split('.')[0].Substring(1);
                                }
                                // The subshape is stored, and vAccum moves past it so the next
                                // subshape's first falls right after it within the frame block.
                                subshape.isPatch = false;
                                subshape.type = Shape.SHAPETYPE_SUBSHAPE;
                                s.vanim.numSubshapes += 1;
                                s.vanim.subshapes.Add(subshape);
                                vAccum += subshape.len;
                                subshape = new Shape.Subshape();
                                subshape.parent = s.vanim;
                                subshape.first = vAccum; subshape.isGLTF = true;
                            }
                            else
                            {
                                // Filled by the branch matching type with the header and matrix
                                // array that the Shape constructor receives.
                                float[] trans = null;
                                if (type == "cylinder")
                                {
                                    if (isCapsule)
                                    {
                                        // The ctms layout indexed here is: one float per byte of a
                                        // frame's vertex data divided by four (posSize / 4), then
                                        // numFrames floats, then three position floats per shape
                                        // per frame, then four rotation floats, then the scale
                                        // floats. Shape n reads position at +3n, rotation at +4n
                                        // and scale at +3n, which is why the rotation base adds
                                        // numShapes and the scale base subtracts it.
                                        int posIndex = posSize / 4 + s.tanim.numFrames + s.tanim.numShapes * 3;
                                        // E.g. posSize 96, 2 frames, 3 subshapes and numShapes 1
                                        // give posIndex 24+2+3 = 29, rotIndex 29+18+1 = 48 and
                                        // scaleIndex 48+24-1 = 71. That is rotation base 44 plus 4
                                        // and scale base 68 plus 3.
                                        int rotIndex = posIndex + numSubshapes * 3 * s.tanim.numFrames + s.tanim.numShapes;
                                        int scaleIndex = rotIndex + numSubshapes * 4 * s.tanim.numFrames - s.tanim.numShapes;
                                        // System.Numerics.Quaternion takes X, Y, Z and W in that
                                        // order, so the buffer must hold each rotation as x, y, z,
                                        // w. The identity (0,0,0,1) yields the matrix
                                        // 1,0,0,0,1,0,0,0,1.
                                        System.Numerics.Quaternion q = new System.Numerics.Quaternion(
                                                                                                        s.tanim.ctms[rotIndex], s.tanim.ctms[rotIndex + 1],
                                                                                                        s.tanim.ctms[rotIndex + 2], s.tanim.ctms[rotIndex + 3]);
                                        // The first two values select the transform kind for
                                        // Shape; the nine that follow are the row-major rotation
                                        // matrix built from the unit quaternion (X, Y, Z, W), then
                                        // translation, then the doubled scale, a packed colour
                                        // value and, for a capsule, the ratio of the third scale
                                        // component to the second.
                                        trans = new float[]{20f, Shape.SHAPETYPE_CAPSULE,
                                               1 - 2 * (q.Y * q.Y + q.Z * q.Z),
                                               2 * (q.X * q.Y + q.Z * q.W),
                                               2 * (q.X * q.Z - q.Y * q.W),
                                               2 * (q.X * q.Y - q.Z * q.W),
                                               1 - 2 * (q.Z * q.Z + q.X * q.X),
                                               2 * (q.Y * q.Z + q.X * q.W),
                                               2 * (q.X * q.Z + q.Y * q.W),
                                               2 * (q.Y * q.Z - q.X * q.W),
                                               1 - 2 * (q.X * q.X + q.Y * q.Y),
                                           s.tanim.ctms[posIndex], s.tanim.ctms[posIndex + 1], s.tanim.ctms[posIndex + 2],
                                           2 * s.tanim.ctms[scaleIndex],
                                           2 * s.tanim.ctms[scaleIndex + 1], 2 * s.tanim.ctms[scaleIndex + 1],
                                           16777215f, s.tanim.ctms[scaleIndex + 2] / s.tanim.ctms[scaleIndex + 1], 0.0f};
                                    }
                                    else
                                    {
                                        // Same index arithmetic as the capsule branch; only the
                                        // header values and the trailing fields differ.
                                        int posIndex = posSize / 4 + s.tanim.numFrames + s.tanim.numShapes*3;
                                        int rotIndex = posIndex + numSubshapes * 3 * s.tanim.numFrames + s.tanim.numShapes;
                                        int scaleIndex = rotIndex + numSubshapes * 4 * s.tanim.numFrames - s.tanim.numShapes;
                                        System.Numerics.Quaternion q = new System.Numerics.Quaternion(
                                                                                                        s.tanim.ctms[rotIndex], s.tanim.ctms[rotIndex+1],
                                                                                                        s.tanim.ctms[rotIndex + 2], s.tanim.ctms[rotIndex + 3]);
                                        // The first value equals the array length: 2 header
                                        // values, 9 rotation, 3 position, 3 scale, the colour and
                                        // one trailing value make 19. The capsule's extra ratio
                                        // makes its array 20.
                                        trans = new float[]{19f, Shape.SHAPETYPE_CYLINDER,
                                               1 - 2 * (q.Y * q.Y + q.Z * q.Z),
                                               2 * (q.X * q.Y + q.Z * q.W),
                                               2 * (q.X * q.Z - q.Y * q.W),
                                               2 * (q.X * q.Y - q.Z * q.W),
                                               1 - 2 * (q.Z * q.Z + q.X * q.X),
                                               2 * (q.Y * q.Z + q.X * q.W),
                                               2 * (q.X * q.Z + q.Y * q.W),
                                               2 * (q.Y * q.Z - q.X * q.W),
                                               1 - 2 * (q.X * q.X + q.Y * q.Y),
                                           s.tanim.ctms[posIndex], s.tanim.ctms[posIndex + 1], s.tanim.ctms[posIndex + 2],
                                           2 * s.tanim.ctms[scaleIndex],
                                           2 * s.tanim.ctms[scaleIndex + 1], 2 * s.tanim.ctms[scaleIndex + 2],
                                           16777215f, 0.0f};
                                    }
                                }
                                else if (type == "sphere")
                                {
                                    // Same index arithmetic and layout as the cylinder, with the
                                    // sphere kind and the scale doubled on all three axes.
                                    int posIndex = posSize / 4 + s.tanim.numFrames + s.tanim.numShapes * 3;
                                    int rotIndex = posIndex + numSubshapes * 3 * s.tanim.numFrames + s.tanim.numShapes;
                                    int scaleIndex = rotIndex + numSubshapes * 4 * s.tanim.numFrames - s.tanim.numShapes;
                                    System.Numerics.Quaternion q = new System.Numerics.Quaternion(
                                                                                                    s.tanim.ctms[rotIndex], s.tanim.ctms[rotIndex + 1],
                                                                                                    s.tanim.ctms[rotIndex + 2], s.tanim.ctms[rotIndex + 3]);
                                    trans = new float[]{19f, Shape.SHAPETYPE_SPHERE,
                                               1 - 2 * (q.Y * q.Y + q.Z * q.Z),
                                               2 * (q.X * q.Y + q.Z * q.W),
                                               2 * (q.X * q.Z - q.Y * q.W),
                                               2 * (q.X * q.Y - q.Z * q.W),
                                               1 - 2 * (q.Z * q.Z + q.X * q.X),
                                               2 * (q.Y * q.Z + q.X * q.W),
                                               2 * (q.X * q.Z + q.Y * q.W),
                                               2 * (q.Y * q.Z - q.X * q.W),
                                               1 - 2 * (q.X * q.X + q.Y * q.Y),
                                           s.tanim.ctms[posIndex], s.tanim.ctms[posIndex + 1], s.tanim.ctms[posIndex + 2],
                                           2 * s.tanim.ctms[scaleIndex],
                                           2 * s.tanim.ctms[scaleIndex + 1], 2 * s.tanim.ctms[scaleIndex + 2],
                                           16777215f, 0.0f};
                                }
                                else if (type == "cone")
                                {
                                    // Same as the sphere apart from the kind value.
                                    int posIndex = posSize / 4 + s.tanim.numFrames + s.tanim.numShapes * 3;
                                    int rotIndex = posIndex + numSubshapes * 3 * s.tanim.numFrames + s.tanim.numShapes;
                                    int scaleIndex = rotIndex + numSubshapes * 4 * s.tanim.numFrames - s.tanim.numShapes;
                                    System.Numerics.Quaternion q = new System.Numerics.Quaternion(
                                                                                                    s.tanim.ctms[rotIndex], s.tanim.ctms[rotIndex + 1],
                                                                                                    s.tanim.ctms[rotIndex + 2], s.tanim.ctms[rotIndex + 3]);
                                    trans = new float[]{19f, Shape.SHAPETYPE_CONE,
                                               1 - 2 * (q.Y * q.Y + q.Z * q.Z),
                                               2 * (q.X * q.Y + q.Z * q.W),
                                               2 * (q.X * q.Z - q.Y * q.W),
                                               2 * (q.X * q.Y - q.Z * q.W),
                                               1 - 2 * (q.Z * q.Z + q.X * q.X),
                                               2 * (q.Y * q.Z + q.X * q.W),
                                               2 * (q.X * q.Z + q.Y * q.W),
                                               2 * (q.Y * q.Z - q.X * q.W),
                                               1 - 2 * (q.X * q.X + q.Y * q.Y),
                                           s.tanim.ctms[posIndex], s.tanim.ctms[posIndex + 1], s.tanim.ctms[posIndex + 2],
                                           2 * s.tanim.ctms[scaleIndex],
                                           2 * s.tanim.ctms[scaleIndex + 1], 2 * s.tanim.ctms[scaleIndex + 2],
                                           16777215f, 0.0f};
                                }
                                else if (type == "cube" || type == "polygon" || type == "patchmesh" || type == "nurbs")
                                {
                                    // Boxes, polygons and patch meshes use the scale as stored,
                                    // without doubling it as the round primitives do.
                                    int posIndex = posSize / 4 + s.tanim.numFrames + s.tanim.numShapes * 3;
                                    int rotIndex = posIndex + numSubshapes * 3 * s.tanim.numFrames + s.tanim.numShapes;
                                    int scaleIndex = rotIndex + numSubshapes * 4 * s.tanim.numFrames - s.tanim.numShapes;
                                    System.Numerics.Quaternion q = new System.Numerics.Quaternion(
                                                                                                    s.tanim.ctms[rotIndex], s.tanim.ctms[rotIndex + 1],
                                                                                                    s.tanim.ctms[rotIndex + 2], s.tanim.ctms[rotIndex + 3]);
                                    trans = new float[]{19f, Shape.SHAPETYPE_CUSTOM,
                                               1 - 2 * (q.Y * q.Y + q.Z * q.Z),
                                               2 * (q.X * q.Y + q.Z * q.W),
                                               2 * (q.X * q.Z - q.Y * q.W),
                                               2 * (q.X * q.Y - q.Z * q.W),
                                               1 - 2 * (q.Z * q.Z + q.X * q.X),
                                               2 * (q.Y * q.Z + q.X * q.W),
                                               2 * (q.X * q.Z + q.Y * q.W),
                                               2 * (q.Y * q.Z - q.X * q.W),
                                               1 - 2 * (q.X * q.X + q.Y * q.Y),
                                           s.tanim.ctms[posIndex], s.tanim.ctms[posIndex + 1], s.tanim.ctms[posIndex + 2],
                                           s.tanim.ctms[scaleIndex], s.tanim.ctms[scaleIndex + 1], s.tanim.ctms[scaleIndex + 2],
                                           16777215f, 0.0f};
                                }

                                // Meshes typed unknown create no shape, but their bytes are still
                                // skipped below, so the meshes after them stay aligned.
                                if (type != "unknown")
                                {
                                    Shape loadShape = new Shape(trans, 0);

                                    // Each child shape takes its colour or texture from the
                                    // material at the same position as the mesh.
                                    if (matIndex[offset] < 0)
                                    {
                                        loadShape.glColor = matRGB[offset];
                                    }
                                    else
                                    {
                                        loadShape.hasTexture = true;
                                        string name = imgName[matIndex[offset]].Split('.')[0].Substring(1);
                                        // Textures not yet registered fall back to slot 0.
                                        if (Shape.nabeverseView.TexDictionary.ContainsKey(name))
                                        {
                                            loadShape.tex_i = Shape.nabeverseView.TexDictionary[name];
                                        }
                                        else
                                        {
                                            loadShape.tex_i = 0;
                                        }
                                    }
                                    loadShape.parent = s.tanim;
                                    // index is the shape's position in s.tanim.shapes. numShapes
                                    // is raised after it is set, and it drives the ctms offsets
                                    // for the next mesh.
                                    loadShape.index = s.tanim.numShapes;
                                    loadShape.isPatch = false;
                                    s.tanim.numShapes += 1;
                                    s.tanim.shapes.Add(loadShape);

                                    // Only cubes and polygons copy their vertex bytes here. Round
                                    // primitives are flagged as glTF but keep no vertex buffer.
                                    if (type == "cube" || type == "polygon")
                                    {
                                        loadShape.isGLTF = true;
                                        // The bytes are read from vAccum, which at this point is
                                        // the start of this mesh's bufferView.
                                        loadShape.buf = s.ConvertByteArrayToFloat(data, vAccum, bfLength[offset]);
                                    }
                                    else if (type == "sphere" || type == "cylinder" || type == "cone")
                                    {
                                        loadShape.isGLTF = true;
                                    }
                                }
                                // vAccum moves past this mesh's bytes whether or not a shape was
                                // created.
                                vAccum += bfLength[offset];
                            }
                            // The mesh index advances on both paths, keeping it in step with
                            // bfLength and the material lists.
                            offset += 1;
                            // A single-line mesh entry closes on the same line, so parsing returns
                            // to the mesh list instead of waiting for "]".
                            if (l.EndsWith("}"))
                            {
                                state = IN_MESHES;
                            }
                        }
                        // The mesh header line has been fully handled; skipping prevents the
                        // IN_A_MESH block below from also reading it.
                        continue;
                    }
                }
                // Inside a multi-line mesh, the row lines are counted until the closing ] builds
                // the mesh.
                if (state == IN_A_MESH)
                {
                    if (l.StartsWith("]"))
                    {
                        if (isAnimation)
                        {
                            // The length comes from the bufferView at this mesh's position, and
                            // the row count v becomes nv.
                            subshape.len = bfLength[offset];
                            subshape.nv = v;
                            if (matIndex[offset] < 0)
                            {
                                subshape.glColor = matRGB[offset];
                                // v counts patch rows. Untextured vertices take 24 bytes and
                                // textured ones 32, with two triangles per quad: e.g. len 4608
                                // with v = 4 gives 4608 / 3 / 24 / 2 = 32 columns. v of 1 divides
                                // by zero.
                                subshape.nu = (subshape.len / (v - 1)) / 24 / 2;
                            }
                            else
                            {
                                subshape.picname = imgName[matIndex[offset]].Split('.')[0].Substring(1);
                                subshape.hasTexture = true;
                                // Same as the colour case, with 32 bytes per textured vertex, e.g.
                                // len 6144 with v = 4 gives 32 columns.
                                subshape.nu = (subshape.len / (v - 1)) / 32 / 2;
                            }
                            // The patch subshape is stored, and a fresh one begins at the new
                            // vAccum within the frame block.
                            subshape.isPatch = true;
                            subshape.type = Shape.SHAPETYPE_SUBSHAPE;
                            s.vanim.numSubshapes += 1;
                            s.vanim.subshapes.Add(subshape);
                            vAccum += subshape.len;
                            subshape = new Shape.Subshape();
                            subshape.parent = s.vanim;
                            subshape.first = vAccum;
                            subshape.isGLTF = true;
                        }
                        else
                        {
                            float[] trans = null;

                            // Only polygonal and patch types are built when a multi-line mesh
                            // closes, since round primitives come from single-line headers.
                            if (type == "cube" || type == "polygon" || type == "patchmesh" || type == "nurbs")
                            {
                                // Same index arithmetic as on the header path, keyed by the
                                // current numShapes.
                                int posIndex = posSize / 4 + s.tanim.numFrames + s.tanim.numShapes * 3;
                                int rotIndex = posIndex + numSubshapes * 3 * s.tanim.numFrames + s.tanim.numShapes;
                                int scaleIndex = rotIndex + numSubshapes * 4 * s.tanim.numFrames - s.tanim.numShapes;
                                System.Numerics.Quaternion q = new System.Numerics.Quaternion(
                                                                                                s.tanim.ctms[rotIndex], s.tanim.ctms[rotIndex + 1],
                                                                                                s.tanim.ctms[rotIndex + 2], s.tanim.ctms[rotIndex + 3]);
                                trans = new float[]{19f, Shape.SHAPETYPE_CUSTOM,
                                               1 - 2 * (q.Y * q.Y + q.Z * q.Z),
                                               2 * (q.X * q.Y + q.Z * q.W),
                                               2 * (q.X * q.Z - q.Y * q.W),
                                               2 * (q.X * q.Y - q.Z * q.W),
                                               1 - 2 * (q.Z * q.Z + q.X * q.X),
                                               2 * (q.Y * q.Z + q.X * q.W),
                                               2 * (q.X * q.Z + q.Y * q.W),
                                               2 * (q.Y * q.Z - q.X * q.W),
                                               1 - 2 * (q.X * q.X + q.Y * q.Y),
                                           s.tanim.ctms[posIndex], s.tanim.ctms[posIndex + 1], s.tanim.ctms[posIndex + 2],
                                           s.tanim.ctms[scaleIndex], s.tanim.ctms[scaleIndex + 1], s.tanim.ctms[scaleIndex + 2],
                                           16777215f, 0.0f};
                            }
                            if (type != "unknown")
                            {
                                Shape loadShape = new Shape(trans, 0);

                                if (matIndex[offset] < 0)
                                {
                                    loadShape.glColor = matRGB[offset];
                                }
                                else
                                {
                                    loadShape.hasTexture = true;
                                    string name = imgName[matIndex[offset]].Split('.')[0].Substring(1);
                                    if (Shape.nabeverseView.TexDictionary.ContainsKey(name))
                                    {
                                        loadShape.tex_i = Shape.nabeverseView.TexDictionary[name];
                                    }
                                    else
                                    {
                                        loadShape.tex_i = 0;
                                    }
                                }
                                loadShape.parent = s.tanim;
                                // As on the header path, numShapes is raised after index is set,
                                // which moves the ctms offsets for the next mesh.
                                loadShape.index = s.tanim.numShapes;
                                s.tanim.numShapes += 1;
                                s.tanim.shapes.Add(loadShape);

                                // Patch types take their grid size from v and the byte length, in
                                // the same way as patch subshapes, and copy their vertex bytes.
                                if (type == "patchmesh" || type == "nurbs")
                                {
                                    loadShape.isPatch = true;
                                    loadShape.nv = v;
                                    if (matIndex[offset] < 0)
                                    {
                                        loadShape.nu = (bfLength[offset] / (v - 1)) / 24 / 2;
                                    }
                                    else
                                    {
                                        loadShape.nu = (bfLength[offset] / (v - 1)) / 32 / 2;
                                    }
                                    loadShape.isGLTF = true;
                                    // The vertex bytes are read from vAccum for this mesh's full
                                    // bufferView length.
                                    loadShape.buf = s.ConvertByteArrayToFloat(data, vAccum, bfLength[offset]);
                                }
                            }
                            vAccum += bfLength[offset];
                        }
                        // Closing the mesh advances the mesh index, clears the row count and
                        // returns to the mesh list for the next header.
                        offset += 1;
                        v = 0;
                        state = IN_MESHES;
                    }
                    else if (l.StartsWith("{"))
                    {
                        // The first row starts the count at 2 and each further row adds one, so n
                        // rows give v = n + 1.
                        v = 2;
                    }
                    else if (l.StartsWith(",{"))
                    {
                        // Each further row adds one to the count, e.g. three rows give v = 4.
                        v += 1;
                    }
                }
            }
            // For vertex animation, data holds numFrames blocks one after another, each laid out
            // like the subshape list, so per-frame buffers are cut out using each subshape's first
            // and len.
            if (isAnimation)
            {
                // Indexed as [frame][subshape]; iVBOs is only sized here, so its entries start at
                // zero.
                s.vanim.bufs = new float[s.vanim.numFrames][][];
                s.vanim.iVBOs = new int[s.vanim.numFrames][];

                for (int i = 0; i < s.vanim.numFrames; i++)
                {
                    s.vanim.bufs[i] = new float[s.vanim.numSubshapes][];
                    s.vanim.iVBOs[i] = new int[s.vanim.numSubshapes];
                }
                vAccum = 0;
                // E.g. subshapes of len 100 and 200 are read at 0 and 100 in frame 0, and at 300
                // and 400 in frame 1.
                for (int f = 0; f < s.vanim.numFrames; f++)
                {
                    int acc = 0; 
                    k = 0;
                    foreach (Shape.Subshape ss in s.vanim.subshapes)
                    {
                        // Each frame's block follows the previous one, and each subshape's bytes
                        // sit at its own first offset inside that block.
                        s.vanim.bufs[f][k] = s.ConvertByteArrayToFloat(data, vAccum + ss.first, ss.len);
                        acc += ss.len;
                        k++;
                    }
                    // acc is the byte size of one frame, so vAccum moves to the next frame's
                    // block.
                    vAccum += acc;
                }
                s.vanim.currentFrame = 0;
            }
            else
            {
                // Skips the per-shape vertex bytes plus numFrames floats, so only the transform
                // data stays in ctms. BlockCopy works in bytes, while the new length is in floats.
                vAccum += s.tanim.numFrames * 4;
                // E.g. mesh bytes of 96 and 2 frames give vAccum 104, so dest is 26 floats shorter
                // than ctms, and BlockCopy copies ctms.Length*4 - 104 bytes.
                float[] dest = new float[s.tanim.ctms.Length-vAccum/4];
                Buffer.BlockCopy(s.tanim.ctms, vAccum, dest, 0, s.tanim.ctms.Length * 4 - vAccum);
                // From here on, ctms starts at the first position float, matching the index
                // arithmetic used for the shapes above.
                s.tanim.ctms = dest;
            }
        }
        /// <summary>
        /// Reads the binary container's header and first chunk, and writes the text chunk beside
        /// the input as a .gltf file of the same base name.
        /// </summary>
        public void ReadGlb(String pathname)
        {
            /*
             * glb file
             * binary = gltf format file
             * 
             * 12 byte = header
             * magic number : 4 bytes
             * [Chunk1]
             *  byte length : 4bytes
             *  byte content type : 4bytes 
             * [Chunk2]
             *  same format
             */
            int extPos = pathname.LastIndexOf('.');
            // Throws when the path has no extension, since extPos is then -1.
            string file_name = pathname.Substring(0, extPos);
            byte[] data = null;
            
            // The file is loaded whole into memory, so each field below is read at a fixed byte
            // position in that copy.
            using (FileStream fs = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    fs.CopyTo(ms);
                    data = ms.ToArray();
                }
            }
            // 4 Byte magicNumber
            byte[] magicNumber = new byte[4];
            Buffer.BlockCopy(data, 0, magicNumber, 0, 4);
            // The first four header bytes, decoded as UTF-8 text.
            string magicString = Encoding.UTF8.GetString(magicNumber,0,magicNumber.Length);
            int[] ver = new int[2];
            // Bytes 4 to 11 hold the version and the total length as two 32-bit integers.
            Buffer.BlockCopy(data, 4, ver, 0, 8);
            // gltf data
            int[] chunk0Length = new int[1];
            byte[] chunk0Type = new byte[4];
            // BlockCopy keeps the machine's byte order, so these 32-bit fields read correctly on
            // little-endian hosts, matching the container's little-endian layout.
            Buffer.BlockCopy(data, 0 + 12, chunk0Length, 0, 4);
            Buffer.BlockCopy(data, 4 + 12, chunk0Type, 0, 4);
            // The text chunk's byte length, e.g. 1000 means its content fills bytes 20 to 1019.
            int offset = chunk0Length[0];
            string type = Encoding.UTF8.GetString(chunk0Type,0,chunk0Type.Length);
            byte[] cnt0 = new byte[offset];
            // The text chunk starts after the 12-byte header and its own 8-byte length and type
            // fields.
            Buffer.BlockCopy(data, 8 + 12, cnt0, 0, offset);
            string cnt = Encoding.UTF8.GetString(cnt0, 0, cnt0.Length);
            // Creates or overwrites the .gltf file beside the input and writes the chunk bytes
            // unchanged.
            using (FileStream fs = new FileStream(file_name + ".gltf", FileMode.Create, FileAccess.Write))
            {
                fs.Write(cnt0, 0, cnt0.Length);
            }
            chunk0Length = new int[1];
            chunk0Type = new byte[4];
            // The second chunk header follows the first chunk content directly; its type and
            // length are read but not used further.
            Buffer.BlockCopy(data, 8 + 12 + offset, chunk0Length, 0, 4);
            Buffer.BlockCopy(data, 12 + 12 + offset, chunk0Type, 0, 4);
            offset = chunk0Length[0];
            type = Encoding.UTF8.GetString(chunk0Type, 0, chunk0Type.Length);
        }
    }
}
