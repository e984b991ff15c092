/*
 * Builds renderable shapes from flat float records and from asset files, and works out where they
 * sit in the world. Each Shape reads a record from a float array at an offset: type, a 12-float
 * pose (a 3x3 rotation, then a translation), three sizes, a packed color and extra parameters.
 * Loading a named asset reads a text descriptor and a binary blob. The descriptor's first line
 * picks one of three paths: a glTF reader, a vertex-animation group (a VAnim of Subshapes with
 * per-frame float buffers), or a transform-animation group (a TAnim of child Shapes driven by
 * per-frame transform records). Child shapes combine their pose with the group pose when it is
 * read, and setCurrentTransform copies the current frame into a child. The static nabeverseView
 * must be assigned before a TAnim descriptor names a picture or any AddTo/RemoveFrom method runs.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using GarsaNex;

namespace GarsaNex
{
    public class Shape : ProtoShape
    {
		/// <summary>
		/// The low seven bits hold the base shape type, and masking with this drops the texture
		/// flag, so 0x81 (SHAPETYPE_TEX_SPHERE) yields 1, a sphere.
		/// </summary>
		public const int SHAPETYPE_MASK = 0x7f;
		public const int SHAPETYPE_HASTEXTURE = 0x80;
		/// <summary>
		/// Byte mask that diffuse uses to pull one color channel out of the packed color value.
		/// </summary>
		public const int SHAPETYPE_MASK2 = 0xff;
		public const int SHAPETYPE_CUBE = 0;
		public const int SHAPETYPE_SPHERE = 1;
		public const int SHAPETYPE_CYLINDER = 2;
		public const int SHAPETYPE_CIRCLE = 3;
		public const int SHAPETYPE_CONE = 5;
		public const int SHAPETYPE_HEMISPHERE = 8;
		public const int SHAPETYPE_HEMISPHERE2 = 9;
		public const int SHAPETYPE_CAPSULE = 11;
		public const int SHAPETYPE_POLYGONS = 13;
		public const int SHAPETYPE_DISK = 14;
		public const int SHAPETYPE_RSPHERE = 15;
		public const int SHAPETYPE_VANIMATION = 16;
		public const int SHAPETYPE_SUBSHAPE = 17;
		public const int SHAPETYPE_TANIMATION = 18;
		public const int SHAPETYPE_CUSTOM = 19;
		public const int NUM_PRIM_SHAPETYPE = 16;
		/// <summary>
		/// Each textured type is its base type plus the 0x80 flag, e.g. 2 + 128 = 130 for a
		/// textured cylinder.
		/// </summary>
		public const int SHAPETYPE_TEX_CUBE = 128;
		public const int SHAPETYPE_TEX_SPHERE = 129;
		public const int SHAPETYPE_TEX_CYLINDER = 130;
		public const int SHAPETYPE_TEX_CONE = 133;
		public const int SHAPETYPE_TEX_HEMISPHERE = 136;
		public const int SHAPETYPE_TEX_HEMISPHERE2 = 137;
		public const int SHAPETYPE_TEX_CAPSULE = 139;
		public const int SHAPETYPE_TEX_EQUIRECT = 140;
		public const int SHAPETYPE_TEX_POLYGONS = 141;
		public const int SHAPETYPE_TEX_DISK = 142;
		public const int SHAPETYPE_TEX_RSPHERE = 143;

		/// <summary>
		/// Base types without the texture bit; the circle, capsule, custom and animation types are
		/// not in this list.
		/// </summary>
		static public int[] primShapeTypes = {
			Shape.SHAPETYPE_CUBE, Shape.SHAPETYPE_SPHERE, Shape.SHAPETYPE_CYLINDER,
			Shape.SHAPETYPE_CONE, Shape.SHAPETYPE_HEMISPHERE, Shape.SHAPETYPE_HEMISPHERE2,
			Shape.SHAPETYPE_POLYGONS, Shape.SHAPETYPE_DISK, Shape.SHAPETYPE_RSPHERE
		};
        /// <summary>
        /// 3x3 identity in the same row layout as the first nine pose entries.
        /// </summary>
        static public float [] identity9 = {1,0,0, 0,1,0, 0,0,1};
        
		/// <summary>
		/// Record storage. Slot 0 holds the record's float count in the arrays built here, slot 1
		/// the type, slots 2–13 the pose, 14–16 the sizes, 17 the packed color, and 18 onward the
		/// parameters read by para. The array is held by reference, so SetPose and
		/// setCurrentTransform write into the caller's array.
		/// </summary>
		float [] data;
		/// <summary>
		/// Start of this shape's record in data; every accessor adds it, so several records can sit
		/// in one array.
		/// </summary>
		int offset;
        /// <summary>
        /// Set only when the descriptor starts with numVframes; this shape is then a container
        /// whose parts live in vanim.subshapes.
        /// </summary>
        public VAnim vanim;
        /// <summary>
        /// Set only when the descriptor starts with numTframes; this shape is then a container
        /// whose child shapes live in tanim.shapes.
        /// </summary>
        public TAnim tanim;
		public bool hide;
        /// <summary>
        /// Group this shape belongs to when it was created as a transform-animation child; when it
        /// is non-null, pose combines with the group pose, and setCurrentTransform requires it.
        /// </summary>
        public TAnim parent;
        /// <summary>
        /// Position of this shape in its parent's shapes list, used to find its per-frame record in
        /// parent.ctms.
        /// </summary>
        public int index;
        public Agent owner;
        
        /// <summary>
        /// Shared view whose texture dictionary and shape lists are used by the loader and the
        /// AddTo/RemoveFrom methods; it must be assigned before those run.
        /// </summary>
        public static MyOpenGL nabeverseView;

        /// <summary>
        /// One mesh piece of a vertex animation. It has no rotation of its own: pose reads the
        /// owning VAnim's pose and only shifts the translation by x and y, and every axis size is
        /// the single scale value.
        /// </summary>
        public class Subshape : ProtoShape
		{
            public VAnim parent;
			public int first, len;
            public String picname;
			public int oindex;
			public float x, y, scale;

			public Subshape()
			{
				// -1 marks a piece read from the descriptor; CopySubshape stores the source
				// piece's list index here instead.
				oindex = -1;
				x = y = 0;
				scale = 1;
			}

			public override float pose(int i)
			{
				// glTF pieces are Y-up while the group pose is Z-up, so the group's z becomes the
				// piece's y and its y becomes minus z, with the y offset applied along that
				// negated axis.
				if (isGLTF)
				{
					switch (i)
					{
                        case 11: return -parent.pose[10] - y;
                    case 10: return parent.pose[11];
						case 9: return parent.pose[i] + x;
						default: return parent.pose[i];
					}
				}
				else 
				{
					switch (i)
					{
						case 10: return parent.pose[i] + y;
						case 9: return parent.pose[i] + x;
						default: return parent.pose[i];
					}
				}
			}

			public override float size(int i)
			{
				return scale;
			}
		}

		/// <summary>
		/// Vertex-animation group. bufs[frame][piece] holds each piece's geometry for every frame,
		/// and iVBOs has the same shape. pose is shared by all pieces, and currentFrame selects the
		/// frame.
		/// </summary>
		public class VAnim
		{
			public int numSubshapes;
            public List<Subshape> subshapes;
			public float [] pose;
			public int numFrames;
			public float[][][] bufs;
			public int[][] iVBOs;
			public int currentFrame;

			/// <summary>
			/// Appends a copy of piece index with a new position and scale. The copy takes the
			/// source's type, texture, buffer, VBO handle, color, projection and mesh fields, and
			/// stores the source index in oindex. It lands at the end of the list, so its own index
			/// is the old numSubshapes.
			/// </summary>
			public Subshape CopySubshape(int index, float x_, float y_, float scale_)
            {
                Subshape a = subshapes[index];
                Subshape b = new Subshape();
                b.type = a.type;
                b.hasTexture = a.hasTexture;
                b.buf = a.buf;
                b.iVBO = a.iVBO;
                b.glColor = a.glColor;
                b.tex_i = a.tex_i;
                b.projection = a.projection;
                b.oindex = index;
                b.parent = a.parent;
                b.first = a.first;
                b.len = a.len;
                b.isPatch = a.isPatch;
                b.picname = a.picname;
                b.nu = a.nu;
                b.nv = a.nv;
                b.x = x_;
                b.y = y_;
                b.scale = scale_;
                subshapes.Add(b);
                numSubshapes++;
                return b;
            }

            /// <summary>
            /// Sets the same scale on every piece, copies included; pieces scale uniformly because
            /// Subshape.size ignores the axis.
            /// </summary>
            public void SetScale(float scale)
            {
                foreach (Subshape s in subshapes)
                    s.scale = scale;
            }
        }

		/// <summary>
		/// Transform-animation group of child Shapes. ctms holds the per-frame transform records
		/// for all children, and pose is the group placement that child pose reads combine with.
		/// scale multiplies translations and sizes when setCurrentTransform copies a frame.
		/// </summary>
		public class TAnim
		{
			public int numShapes;
            public List<Shape> shapes;
			public float [] pose;
			public int numFrames;
			public float [] ctms;
			public float scale;
			public int currentFrame;

            /// <summary>
            /// Only stores the value; children pick it up the next time setCurrentTransform runs
            /// for them.
            /// </summary>
            public void SetScale(float scale_)
            {
                scale = scale_;
            }
		}
        
		//Constructor
        public Shape (float [] data_, int offset_)
		{
			data = data_;
			offset = offset_;
            // The type sits in slot 1 as a float and may carry the 0x80 texture flag.
            type = (int) data[offset + 1];
            hasTexture = (type & SHAPETYPE_HASTEXTURE) != 0;
			buf = null;
			iVBO = -1;
			// Starts from the packed color in slot 17; callers may overwrite the channels
			// afterwards, as the TAnim loader does.
			glColor = new float [3] { diffuse(0), diffuse(1), diffuse(2) };
			// Capsule records keep the cap ratio in the first parameter, so the texture index
			// moves to the second; an untextured capsule gets texture 0.
			if ((type & SHAPETYPE_MASK) == SHAPETYPE_CAPSULE)
			{
				if (hasTexture) tex_i = (int) para(1);
				else tex_i = 0;
			}
			else tex_i = (int) para(0);
		}

		/// <summary>
		/// For a name "x.gltf" this loads binary x.bin and text x.gltf; any other name loads
		/// name.dat and name.ddh.
		/// </summary>
		public Shape (string name) : this (MainPage.LoadBinaryAsset(
			name.EndsWith(".gltf")?(name.Substring(0,name.Length-5)+".bin"): (name + ".dat")),
			MainPage.LoadTextAsset(name.EndsWith(".gltf")?name:(name + ".ddh")))
		{
		}

		/// <summary>
		/// The descriptor is "key=value" lines. A first line with no '=' hands the whole input to
		/// the glTF reader instead. A missing binary or descriptor gives a white sphere.
		/// </summary>
		Shape (byte [] data_, string desc)
		{
			// Fallback record: a sphere at the origin with identity rotation, sizes 2, color
			// 0x00ffffff (white through diffuse) and texture index 0.
			if (data_ == null || desc == "")
			{
				data = new float [] { 19, SHAPETYPE_SPHERE, 
					1,0,0, 0,1,0, 0,0,1, 0,0,0, 2,2,2, 0x00ffffff, 0f };
				offset = 0;
				hasTexture = false;
				type = (int) data[offset + 1];
				buf = null;
				iVBO = -1;
				glColor = new float [3] { diffuse(0), diffuse(1), diffuse(2) };
				tex_i = (int) para(0);
				return;
			}
			
			byte [] raw = data_;
			
			// Only the first line picks the format; each branch below then walks all lines again
			// from the top.
			string [] lines = desc.Split('\n');
			string[] w = lines[0].Split('=');
			if (w.Length < 2)
			{
				glTFReader greader = new glTFReader();
				greader.ParseGltf(raw, lines, this);
				return;
			}
			string key = w[0].Trim();
			string value = w[1].Trim();
			
			// Vertex animation: the lines describe the pieces, and the binary holds, frame after
			// frame, each piece's bytes in descriptor order.
			if (key == "numVframes")
            {
                type = SHAPETYPE_VANIMATION;
				vanim = new VAnim();
				vanim.numSubshapes = 0;
				vanim.subshapes = new List< Subshape >();
				vanim.pose = new float[12] { 1,0,0, 0,1,0, 0,0,1, 0,0,0 };
				vanim.numFrames = int.Parse(value);
				Subshape s = new Subshape();
				s.parent = vanim;
				s.first = 0;
                s.isGLTF = false;
				int subof = 0;
				// Stops at the first line without '=', and the numVframes line is walked again but
				// matches no key. A piece's length, nu nv, picname and color lines must come
				// before the shape line that closes it.
				foreach (string line in lines)
				{
					w = line.Split('=');
					if (w.Length < 2)
					{
						break;
					}
					key = w[0].Trim();
					value = w[1].Trim();
					// Inflates the original blob with Deflate into raw; this has to happen before
					// the buffers are cut below, because they read raw.
					if (key == "zip" && value == "yes")
					{
						using (MemoryStream source = new MemoryStream())
						{
							using (MemoryStream target = new MemoryStream())
							{
								using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress))
								{
									source.Write(data_, 0, data_.Length);
									source.Position = 0;
									ds.CopyTo (target);
									target.Position = 0;
									raw = new byte[target.Length];
									target.Read(raw, 0, raw.Length);
								}
							}
						}

					}
					else if (key == "shape")
					{
						// A shape line closes the current piece: the piece is added, the running
						// byte offset advances by its length, and a fresh piece starts at that
						// offset. Example: lengths 48 then 96 give first = 0 and 48.
						s.isPatch = (value == "patchmesh");
						s.type = SHAPETYPE_SUBSHAPE;
						vanim.numSubshapes++;
						vanim.subshapes.Add(s);
						subof += s.len;
						s = new Subshape();
						s.parent = vanim;
						s.first = subof;
                        s.isGLTF = false;
                    }
					else if (key == "length")
					{
						s.len = int.Parse(value);
					}
					else if (key == "nu nv")
					{
						string[] ww = value.Split(' ');
						s.nu = int.Parse(ww[0]);
						s.nv = int.Parse(ww[1]);
					}
					else if (key == "picname")
					{
						// Drops the first character and everything from the first '.', e.g.
						// "/wood.png" gives "wood".
						s.picname = value.Split('.')[0].Substring(1);
						s.hasTexture = true;
					}
					else if (key == "color")
					{
						s.glColor = new float[3];
						string[] ww = value.Split(' ');
						s.glColor[0] = float.Parse(ww[0], CultureInfo.InvariantCulture);
						s.glColor[1] = float.Parse(ww[1], CultureInfo.InvariantCulture);
						s.glColor[2] = float.Parse(ww[2], CultureInfo.InvariantCulture);
					}
				}
				// Each frame spans the sum of all piece lengths. With pieces of 48 and 96 bytes,
				// frame 0 reads bytes 0–47 and 48–143 and frame 1 starts at 144, giving 12-float
				// and 24-float buffers per frame.
				vanim.bufs = new float[vanim.numFrames][][];
				vanim.iVBOs = new int[vanim.numFrames][];
				for (int i = 0; i < vanim.numFrames; i++)
				{
					vanim.bufs[i] = new float[vanim.numSubshapes][];
					vanim.iVBOs[i] = new int[vanim.numSubshapes];
				}
				int offset = 0;
				for (int i = 0; i < vanim.numFrames; i++)
				{
					int frameoffset = 0;
					int j = 0;
					foreach (Subshape subshape in vanim.subshapes)
					{
						vanim.bufs[i][j] = ConvertByteArrayToFloat(raw, offset + subshape.first, subshape.len);
						frameoffset += subshape.len;
						j++;
					}
					offset += frameoffset;
				}
				vanim.currentFrame = 0;
			}
			else if (key == "numTframes")
            {
                // Transform animation. The blob starts with one 15-float record per child for
                // frame 0: 9 rotation, 3 translation and 3 extent values. Custom-shape geometry
                // blocks follow, then the records of later frames; the geometry is cut out at the
                // end so ctms keeps only records.
                int i = 0;
                int nu = 0, nv = 0;
                int subof = 0;
                int offset = 0;
                // Once a capsule=yes line is seen, every later cylinder becomes a capsule.
                bool capsule = false;
                type = SHAPETYPE_TANIMATION;
				tanim = new TAnim();
				tanim.numShapes = 0;
				tanim.shapes = new List< Shape >();
				tanim.pose = new float[12] { 1,0,0, 0,1,0, 0,0,1, 0,0,0 };
				tanim.numFrames = int.Parse(value);
				tanim.ctms = ConvertByteArrayToFloat(raw, 0, raw.Length);
                tanim.scale = 1.0f;
                tanim.currentFrame = 0;
                String picname = null;
                // The color carries over to later shapes until another color line appears, while
                // picname is cleared after each shape.
                float [] color= new float []{1,1,1};
                foreach (string line in lines)
				{
					w = line.Split('=');
					if (w.Length < 2)
					{
						break;
					}
					key = w[0].Trim();
					value = w[1].Trim();
                    if (key == "capsule" && value == "yes") {
                        capsule = true;
                    } else if (key == "shape")
					{
                        float [] d = null;
                        if (value == "cylinder") {
                            if (capsule) {
                                // Child k reads record k at ctms[k*15]. A capsule takes diameters
                                // from extents 12 and 13 (13 twice) and stores extent 14 over
                                // extent 13 as the cap ratio. Example: extents (0.5, 0.5, 1.5)
                                // give sizes 1, 1, 1 and a ratio of 3. The record is 20 floats, so
                                // the texture index comes from the trailing 0.
                                d = new float [] { 20,SHAPETYPE_CAPSULE,
                                tanim.ctms[tanim.numShapes*15+0],tanim.ctms[tanim.numShapes*15+1],tanim.ctms[tanim.numShapes*15+2],
                                tanim.ctms[tanim.numShapes*15+3],tanim.ctms[tanim.numShapes*15+4],tanim.ctms[tanim.numShapes*15+5],
                                tanim.ctms[tanim.numShapes*15+6],tanim.ctms[tanim.numShapes*15+7],tanim.ctms[tanim.numShapes*15+8],
                                tanim.ctms[tanim.numShapes*15+9],tanim.ctms[tanim.numShapes*15+10],tanim.ctms[tanim.numShapes*15+11],
                                2.0f*tanim.ctms[tanim.numShapes*15+12],2.0f*tanim.ctms[tanim.numShapes*15+13],2.0f*tanim.ctms[tanim.numShapes*15+13],
                                0x00ffffff,tanim.ctms[tanim.numShapes*15+14]/tanim.ctms[tanim.numShapes*15+13], 0};
                            } else {
                                // Cylinder, sphere and cone double all three extents; the custom
                                // shapes below keep them as stored.
                                d = new float [] { 19,SHAPETYPE_CYLINDER,
                                    tanim.ctms[tanim.numShapes*15+0],tanim.ctms[tanim.numShapes*15+1],tanim.ctms[tanim.numShapes*15+2],
                                    tanim.ctms[tanim.numShapes*15+3],tanim.ctms[tanim.numShapes*15+4],tanim.ctms[tanim.numShapes*15+5],
                                    tanim.ctms[tanim.numShapes*15+6],tanim.ctms[tanim.numShapes*15+7],tanim.ctms[tanim.numShapes*15+8],
                                    tanim.ctms[tanim.numShapes*15+9],tanim.ctms[tanim.numShapes*15+10],tanim.ctms[tanim.numShapes*15+11],
                                    2.0f*tanim.ctms[tanim.numShapes*15+12],2.0f*tanim.ctms[tanim.numShapes*15+13],2.0f*tanim.ctms[tanim.numShapes*15+14],
                                    0x00ffffff, 0 };
                            }
                        } else if (value == "sphere") {
                            d = new float [] { 19,SHAPETYPE_SPHERE,
                                tanim.ctms[tanim.numShapes*15+0],tanim.ctms[tanim.numShapes*15+1],tanim.ctms[tanim.numShapes*15+2],
                                tanim.ctms[tanim.numShapes*15+3],tanim.ctms[tanim.numShapes*15+4],tanim.ctms[tanim.numShapes*15+5],
                                tanim.ctms[tanim.numShapes*15+6],tanim.ctms[tanim.numShapes*15+7],tanim.ctms[tanim.numShapes*15+8],
                                tanim.ctms[tanim.numShapes*15+9],tanim.ctms[tanim.numShapes*15+10],tanim.ctms[tanim.numShapes*15+11],
                                2.0f*tanim.ctms[tanim.numShapes*15+12],2.0f*tanim.ctms[tanim.numShapes*15+13],2.0f*tanim.ctms[tanim.numShapes*15+14],
                                0x00ffffff, 0 };
                        } else if (value == "cone") {
                            d = new float [] { 19,SHAPETYPE_CONE,
                                tanim.ctms[tanim.numShapes*15+0],tanim.ctms[tanim.numShapes*15+1],tanim.ctms[tanim.numShapes*15+2],
                                tanim.ctms[tanim.numShapes*15+3],tanim.ctms[tanim.numShapes*15+4],tanim.ctms[tanim.numShapes*15+5],
                                tanim.ctms[tanim.numShapes*15+6],tanim.ctms[tanim.numShapes*15+7],tanim.ctms[tanim.numShapes*15+8],
                                tanim.ctms[tanim.numShapes*15+9],tanim.ctms[tanim.numShapes*15+10],tanim.ctms[tanim.numShapes*15+11],
                                2.0f*tanim.ctms[tanim.numShapes*15+12],2.0f*tanim.ctms[tanim.numShapes*15+13],2.0f*tanim.ctms[tanim.numShapes*15+14],
                                0x00ffffff, 0 };
                        } else if (value == "polygon" || value == "patchmesh" || value == "nurbs" ) {
                            // Custom children get no geometry here; a later shapedata line
                            // attaches their buffer.
                            d = new float [] { 19,SHAPETYPE_CUSTOM,
                                tanim.ctms[tanim.numShapes*15+0],tanim.ctms[tanim.numShapes*15+1],tanim.ctms[tanim.numShapes*15+2],
                                tanim.ctms[tanim.numShapes*15+3],tanim.ctms[tanim.numShapes*15+4],tanim.ctms[tanim.numShapes*15+5],
                                tanim.ctms[tanim.numShapes*15+6],tanim.ctms[tanim.numShapes*15+7],tanim.ctms[tanim.numShapes*15+8],
                                tanim.ctms[tanim.numShapes*15+9],tanim.ctms[tanim.numShapes*15+10],tanim.ctms[tanim.numShapes*15+11],
                                tanim.ctms[tanim.numShapes*15+12],tanim.ctms[tanim.numShapes*15+13],tanim.ctms[tanim.numShapes*15+14],
                                0x00ffffff, 0 };
                        }
                        // An unknown shape adds no child and numShapes stays put, so the next
                        // shape line reads the same record.
                        if (value != "unknown") {
                            Shape s = new Shape(d,0);
                            s.hasTexture = hasTexture;
                            s.glColor[0] = color[0];
                            s.glColor[1] = color[1];
                            s.glColor[2] = color[2];
                            if (picname != null) {
                                // A picture not found in the view's dictionary still marks the
                                // child textured, with texture index 0.
                                if (nabeverseView.TexDictionary.ContainsKey(picname)) {
                                    s.tex_i = nabeverseView.TexDictionary[picname];
                                    s.hasTexture = true;
                                } else { 
                                    s.tex_i = 0;
                                    s.hasTexture = true;
                                }
                            }
                            s.parent = tanim;
                            // index ties the child to its record in ctms for setCurrentTransform.
                            s.index = tanim.numShapes;
                            s.isPatch = false;
                            tanim.numShapes++;
                            tanim.shapes.Add(s);
                            picname = null;
                        }
                    }
                    else if (key == "picname")
                    {
                        picname = value.Split('.')[0].Substring(1);
                    }
                    else if (key == "color")
                    {
                        string[] ww = value.Split(' ');
                        color[0] = float.Parse(ww[0], CultureInfo.InvariantCulture);
                        color[1] = float.Parse(ww[1], CultureInfo.InvariantCulture);
                        color[2] = float.Parse(ww[2], CultureInfo.InvariantCulture);
                    }
					else if (key == "length")
					{
						// Byte length of the next shapedata block.
						subof = int.Parse(value);
					}
					else if (key == "nu nv")
					{
						string[] ww = value.Split(' ');
						nu = int.Parse(ww[0]);
						nv = int.Parse(ww[1]);
					}
                    else if (key == "shapedata")
                    {
                        Shape s;
                        // Scans forward from the last match to the next custom child, so shapedata
                        // blocks pair in order with the polygon, patchmesh and nurbs shapes.
                        while (true) {
                            s = tanim.shapes[i];
                            if (s.data[s.offset+1] == SHAPETYPE_CUSTOM) {
                                i++;
                                break;
                            }
                            i++;
                        }
						if (value == "patchmesh")
						{
							s.isPatch = true;
							s.nu = nu;
							s.nv = nv;
						}
						// Blocks start after the frame-0 records and are counted in bytes, since
						// offset is in bytes. Example: with 3 children and earlier blocks
						// totalling 96 bytes, this block starts at 180 + 96 = 276.
						int ooffset = tanim.numShapes * 15*4 + offset;
                        s.buf = ConvertByteArrayToFloat(raw, ooffset, subof);
                        offset += subof;
                    }
                }
				// Removes the offset bytes of geometry from ctms, keeping the frame-0 records and
				// appending the tail after the geometry. Buffer.BlockCopy counts bytes, hence the
				// ×4 on float counts and offset/4 for the new length.
				float [] ctms = new float[tanim.ctms.Length - offset/4];
				Buffer.BlockCopy(tanim.ctms, 0, ctms, 0, tanim.numShapes*15*4);
                Buffer.BlockCopy(tanim.ctms, tanim.numShapes*15*4+offset, ctms, tanim.numShapes*15*4, tanim.ctms.Length*4-tanim.numShapes*15*4-offset);
                tanim.ctms = ctms;
            }
        }

        /// <summary>
        /// Reinterprets count bytes, starting at byte position first, as count/4 floats in the
        /// platform's byte order. count must be a multiple of 4, e.g. 48 bytes give 12 floats.
        /// </summary>
        public float[] ConvertByteArrayToFloat(byte[] bytes, int first, int count)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            if (count % 4 != 0)
            {
                throw new ArgumentException("bytes does not represent a sequence of floats");
            }
            var floats = new float[count/4];
            Buffer.BlockCopy(bytes, first, floats, 0, count);
            return floats;
        }

        /// <summary>
        /// Index i is 0–8 for the row-major rotation and 9–11 for the translation. Without a parent
        /// the stored value is returned. With a TAnim parent, the rotation rows and the translation
        /// are turned by the group's single-axis rotation (the one SetZRotation writes), and the
        /// group translation is added.
        /// </summary>
        public override float pose (int i)
        {
            if (parent != null) {
				// glTF children are Y-up, so they combine with the group's entries 0, 2, 6 and 8.
				// The group's z lands on y and its y on minus z, while entries 1, 4 and 7 pass
				// through.
				if (isGLTF)
				{
					if (i == 0)
					{
						return data[offset + 2 + 0] * parent.pose[0] + data[offset + 2 + 2] * parent.pose[6];
					}
					else if (i == 2)
					{
						return data[offset + 2 + 0] * parent.pose[2] + data[offset + 2 + 2] * parent.pose[8];
					}
					else if (i == 3)
					{
						return data[offset + 2 + 3] * parent.pose[0] + data[offset + 2 + 5] * parent.pose[6];
					}
					else if (i == 5)
					{
						return data[offset + 2 + 3] * parent.pose[2] + data[offset + 2 + 5] * parent.pose[8];
					}
					else if (i == 6)
					{
						return data[offset + 2 + 6] * parent.pose[0] + data[offset + 2 + 8] * parent.pose[6];
					}
					else if (i == 8)
					{
						return data[offset + 2 + 6] * parent.pose[2] + data[offset + 2 + 8] * parent.pose[8];
					}
					else if (i == 9)
					{
						return data[offset + 2 + 9] * parent.pose[0] + data[offset + 2 + 11] * parent.pose[6] + parent.pose[i];
					}
                    else if (i == 10)
                    {
                        return data[offset + 2 + i] + parent.pose[11];
                    }
                    else if (i == 11)
                    {
                        return data[offset + 2 + 9] * parent.pose[2] + data[offset + 2 + 11] * parent.pose[8] - parent.pose[10];
                    }
                    else
					{
						return data[offset + 2 + i];
					}
				}
				else
				{
					// Z-up case: the group's entries 0, 1, 3 and 4 rotate x and y, the z entries
					// pass through, and the group z is added. Example: after SetZRotation(90) on
					// the group, a local translation of (1, 0) yields (tx, ty + 1).
					if (i == 0)
					{
						return data[offset + 2 + 0] * parent.pose[0] + data[offset + 2 + 1] * parent.pose[3];
					}
					else if (i == 1)
					{
						return data[offset + 2 + 0] * parent.pose[1] + data[offset + 2 + 1] * parent.pose[4];
					}
					else if (i == 3)
					{
						return data[offset + 2 + 3] * parent.pose[0] + data[offset + 2 + 4] * parent.pose[3];
					}
					else if (i == 4)
					{
						return data[offset + 2 + 3] * parent.pose[1] + data[offset + 2 + 4] * parent.pose[4];
					}
					else if (i == 6)
					{
						return data[offset + 2 + 6] * parent.pose[0] + data[offset + 2 + 7] * parent.pose[3];
					}
					else if (i == 7)
					{
						return data[offset + 2 + 6] * parent.pose[1] + data[offset + 2 + 7] * parent.pose[4];
					}
					else if (i == 9)
					{
						return data[offset + 2 + 9] * parent.pose[0] + data[offset + 2 + 10] * parent.pose[3] + parent.pose[i];
					}
					else if (i == 10)
					{
						return data[offset + 2 + 9] * parent.pose[1] + data[offset + 2 + 10] * parent.pose[4] + parent.pose[10];
					}
                    else if (i == 11)
                    {
                        return data[offset + 2 + i] + parent.pose[11];
                    }
                    else
					{
						return data[offset + 2 + i];
					}
				}
			}
            return data[offset + 2 + i];
        }

		/// <summary>
		/// Writes the stored pose only; for a group child, the parent's pose still applies when
		/// pose is read.
		/// </summary>
		public void SetPose (int i, float value)
		{
			data[offset + 2 + i] = value;
		}

		/// <summary>
		/// The angle is in degrees. Writes the group pose of a TAnim or VAnim container, otherwise
		/// this shape's own pose. glTF content turns about Y (entries 0, 2, 6, 8) and other content
		/// about Z (entries 0, 1, 3, 4); the remaining entries are left unchanged.
		/// </summary>
		public void SetZRotation (double a)
		{
			if (isGLTF)
			{
				if (tanim != null)
				{
					tanim.pose[0] = (float) Math.Cos(Math.PI * a / 180);
					tanim.pose[2] = -(float) Math.Sin(Math.PI * a / 180);
					tanim.pose[6] = (float) Math.Sin(Math.PI * a / 180);
					tanim.pose[8] = (float) Math.Cos(Math.PI * a / 180);
				}
				else if (vanim != null)
				{
					vanim.pose[0] = (float) Math.Cos(Math.PI * a / 180);
					vanim.pose[2] = -(float) Math.Sin(Math.PI * a / 180);
					vanim.pose[6] = (float) Math.Sin(Math.PI * a / 180);
					vanim.pose[8] = (float) Math.Cos(Math.PI * a / 180);
				}
				else
				{
					SetPose (0, (float) Math.Cos(Math.PI * a / 180));
					SetPose (2, -(float) Math.Sin(Math.PI * a / 180));
					SetPose (6, (float) Math.Sin(Math.PI * a / 180));
					SetPose (8, (float) Math.Cos(Math.PI * a / 180));
				}
			}
			else
			{
				if (tanim != null)
				{
					tanim.pose[0] = (float) Math.Cos(Math.PI * a / 180);
					tanim.pose[1] = (float) Math.Sin(Math.PI * a / 180);
					tanim.pose[3] = -(float) Math.Sin(Math.PI * a / 180);
					tanim.pose[4] = (float) Math.Cos(Math.PI * a / 180);
				}
				else if (vanim != null)
				{
					vanim.pose[0] = (float) Math.Cos(Math.PI * a / 180);
					vanim.pose[1] = (float) Math.Sin(Math.PI * a / 180);
					vanim.pose[3] = -(float) Math.Sin(Math.PI * a / 180);
					vanim.pose[4] = (float) Math.Cos(Math.PI * a / 180);
				}
				else
				{
					SetPose (0, (float) Math.Cos(Math.PI * a / 180));
					SetPose (1, (float) Math.Sin(Math.PI * a / 180));
					SetPose (3, -(float) Math.Sin(Math.PI * a / 180));
					SetPose (4, (float) Math.Cos(Math.PI * a / 180));
				}
			}
		}

        /// <summary>
        /// Sizes are record slots 14–16, for i from 0 to 2.
        /// </summary>
        public override float size (int i)
        {
            return data[offset + 2 + 12 + i];
        }

        /// <summary>
        /// Copies the parent's current frame into this child's record. The type argument, not the
        /// field, picks how sizes are stored; the parent must be set and currentFrame must be in
        /// range.
        /// </summary>
        public void setCurrentTransform (int type)
        {
			if (isGLTF)
			{
				// glTF ctms holds three arrays, each ordered shape by shape and frame by frame:
				// translations (3 floats), quaternions (4) and sizes (3). Example: 2 shapes, 10
				// frames, index 1 and frame 3 give k = 13, ofs = 39, nr = 60 + 52 = 112 and ofss =
				// 140 + 39 = 179.
				int ofs = 3*(index * parent.numFrames + parent.currentFrame);
				int nr = parent.numShapes * 3 * parent.numFrames + 4 * (index * parent.numFrames + parent.currentFrame);
				int ofss = parent.numShapes * 7 * parent.numFrames + 3 * (index * parent.numFrames + parent.currentFrame);
				// Read as x, y, z, w and expanded into a rotation matrix in the same layout pose
				// uses.
				System.Numerics.Quaternion q = new System.Numerics.Quaternion(parent.ctms[nr], parent.ctms[nr+1], parent.ctms[nr+2], parent.ctms[nr+3]);
				data[offset + 2 + 0] = 1 - 2 * (q.Y * q.Y + q.Z * q.Z);
				data[offset + 2 + 1] = 2 * (q.X * q.Y + q.Z * q.W);
				data[offset + 2 + 2] = 2 * (q.X * q.Z - q.Y * q.W);
				data[offset + 2 + 3] = 2 * (q.X * q.Y - q.Z * q.W);
				data[offset + 2 + 4] = 1- 2 * (q.Z * q.Z + q.X * q.X);
				data[offset + 2 + 5] = 2 * (q.Y * q.Z + q.X * q.W);
				data[offset + 2 + 6] = 2 * (q.X * q.Z + q.Y * q.W);
				data[offset + 2 + 7] = 2 * (q.Y * q.Z - q.X * q.W);
				data[offset + 2 + 8] = 1- 2 * (q.X * q.X + q.Y * q.Y);

				for (int i = 9; i < 12; i++)
				{
                    data[offset + 2 + i] = parent.scale * parent.ctms[ofs + (i - 9)];
				}
				// Custom sizes are scaled but not doubled. A capsule takes its diameters from the
				// first two sizes (the second twice), and its cap ratio is the third size over the
				// second. A cone doubles the first two and keeps the third only scaled. Every
				// other type doubles all three.
				if (type == SHAPETYPE_CUSTOM)
				{
					for (int i = 12; i < 15; i++)
					{
                        data[offset + 2 + i] = parent.scale * parent.ctms[ofss + (i - 12)];
					}
				}
				else if (type == SHAPETYPE_CAPSULE)
				{
					for (int i = 12; i < 14; i++)
                    {
                        data[offset + 2 + i] = parent.scale * 2 * parent.ctms[ofss + (i - 12)];
                    }
                    data[offset + 2 + 14] = parent.scale * 2 * parent.ctms[ofss + 1];
                    data[offset + 2 + 16] = parent.ctms[ofss + 2]/parent.ctms[ofss + 1];
				}
                else if (type == SHAPETYPE_CONE)
                {
                    for (int i = 12; i < 14; i++)
                    {
                        data[offset + 2 + i] = parent.scale * 2 * parent.ctms[ofss + (i - 12)];
                    }
                    data[offset + 2 + 14] = parent.scale * parent.ctms[ofss + 2];
                }
                else
				{
					for (int i = 12; i < 15; i++)
                    {
                        data[offset + 2 + i] = parent.scale * 2 * parent.ctms[ofss + (i - 12)];
                    }
				}
			}
			else
			{
				// Non-glTF records are 15 floats per shape, in frame-major order. Example: 3
				// shapes, frame 2 and index 1 start at 3*15*2 + 15 = 105. The rotation is copied
				// unscaled and the translation and sizes are scaled, with the same size rules as
				// above. The capsule ratio parameter is not updated on this path.
				for (int i = 0; i < 3*3; i++)
				{
					data[offset + 2 + i] = parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + i];
				}
				for (int i = 3*3; i < (3*3)+3; i++)
				{
                    data[offset + 2 + i] = parent.scale * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + i];
				}

				if (type == SHAPETYPE_CUSTOM)
				{
					for (int i = 12; i < 15; i++)
					{
                        data[offset + 2 + i] = parent.scale * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + i];
					}
				}
				else if (type == SHAPETYPE_CAPSULE)
				{
					for (int i = 12; i < 14; i++)
					{
                        data[offset + 2 + i] = parent.scale * 2 * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + i];
					}
                    data[offset + 2 + 14] = parent.scale * 2 * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + 13];
				}
                else if (type == SHAPETYPE_CONE)
                {
                    for (int i = 12; i < 14; i++)
                    {
                        data[offset + 2 + i] = parent.scale * 2 * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + i];
                    }
                    data[offset + 2 + 14] = parent.scale * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + 14];
                }
                else
				{
					for (int i = 12; i < 15; i++)
					{
						data[offset + 2 + i] = parent.scale * 2 * parent.ctms[parent.numShapes * 15 * parent.currentFrame + index * 15 + i];
					}
				}
			}
		}

		/// <summary>
		/// The color is packed into one float as an integer: red in the low byte, then green, then
		/// blue. 0x00ffffff is below 2^24, so it is exact in a float. Example: 0x000080ff gives 1,
		/// about 0.502 and 0, and any other i returns 1.
		/// </summary>
		public float diffuse (int i)
		{
			switch (i)
			{
			case 0: return (((int) data[offset + 2 + 15]) & SHAPETYPE_MASK2) / (float) 255;
			case 1: return ((((int) data[offset + 2 + 15]) & (SHAPETYPE_MASK2 << 8)) >> 8) / (float) 255;
			case 2: return ((((int) data[offset + 2 + 15]) & (SHAPETYPE_MASK2 << 16)) >> 16) / (float) 255;
			default: return 1;
			}
		}

		/// <summary>
		/// Parameters start at slot 18: the capsule ratio is para(0), and the texture index is
		/// para(0), or para(1) for capsules.
		/// </summary>
		public float para (int i)
		{
			return data[offset + 2 + 16 + i];
		}

        /// <summary>
        /// Copies the first n entries of a into b; both arrays must hold at least n entries.
        /// </summary>
        public static void copymat (float [] b, float [] a, int n)
        {
            for (int i = 0; i < n; i++)
                b[i] = a[i];
        }

		/// <summary>
		/// Registers this shape in one of the shared view's collections; nabeverseView must be set
		/// first.
		/// </summary>
		public void AddToSet ()
		{
			nabeverseView.Set.Add (this);
		}

		public void AddToShapes ()
		{
			nabeverseView.Shapes.Add (this);
		}

		public void AddToLocal ()
		{
			nabeverseView.LocalShapes.Add (this);
		}

		public void AddToTemp ()
		{
			nabeverseView.TempShapes.Add (this);
		}

		/// <summary>
		/// Removes the entry at position 0 of TempShapes, whichever shape that is, not necessarily
		/// this one.
		/// </summary>
		public void RemoveFromTemp ()
		{
			nabeverseView.TempShapes.RemoveAt(0);
		}
    }
}
