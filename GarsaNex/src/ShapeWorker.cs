/*
 * Builds interleaved triangle vertex arrays for a fixed set of primitive shapes (square, sphere,
 * inward sphere, cylinder, cone, disk, cube, two hemispheres) plus a 32-point circle, and hands
 * them out by type code. Each init_* method fills one shape's model positions, world positions,
 * normals, per-vertex texture coordinates, and a face list of vertex counts and indices. build_buf
 * then fans every face into triangles and writes position, normal and, in texture mode, (s,t)
 * floats per vertex. The private constructor runs these steps in a fixed order and caches an
 * untextured and a textured array per shape. getBuf returns those arrays through the lazily
 * created Instance, and texture coordinates pass through the corner mapping held in curshd at
 * build time.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ORKIT;
using OpenTK;

namespace GarsaNex
{
    public class ShapeWorker
    {
        /// <summary>
        /// Four (s,t) corner pairs that textxform uses to remap every texture coordinate
        /// bilinearly; the constructor starts them at the identity mapping.
        /// </summary>
        public struct SHDPARM
        {
            /// <summary>
            /// Per bilerp, corner 1 is sampled at (u,v)=(0,0), corner 2 at (1,0), corner 3 at (0,1)
            /// and corner 4 at (1,1).
            /// </summary>
            public float s1, t1, s2, t2, s3, t3, s4, t4;
        }

        /// <summary>
        /// Per-vertex normal; build_buf copies it without normalizing for every shape except cones
        /// and disks, so its length is whatever the init code produced.
        /// </summary>
        public struct normal_type
        {
            public float x, y, z;
        }

        /// <summary>
        /// Model-space position with a homogeneous fourth component, set to 1 for every vertex
        /// here; build_buf reads it only in its projective texturing branch.
        /// </summary>
        public struct vertexl_type
        {
            public float lx, ly, lz, lt;
        }

        /// <summary>
        /// Position that build_buf writes into the triangle output; every init_* method here copies
        /// the model position into it unchanged.
        /// </summary>
        public struct vertexw_type
        {
            public float wx, wy, wz, wt;
        }

        /// <summary>
        /// Size in floats of the scratch array build_buf fills before trimming; the largest shape
        /// here, the textured sphere with 360 triangles of 24 floats, needs 8640.
        /// </summary>
        public const int GL_BUFSIZE = 64000;

        // square

        const int square_number_of_vertices = 4;
        /// <summary>
        /// Face count for the square. For every shape, num1 must equal the number of entries in its
        /// nverts list, and the sum of those entries must fit the filled part of its verts array,
        /// because build_buf walks them in step.
        /// </summary>
        const int square_num1 = 2;

        vertexl_type[] square_verticesl = new vertexl_type[square_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] square_verticesw = new vertexw_type[square_number_of_vertices + 1];      /* world coords vertices */
        normal_type[] square_normall = new normal_type[square_number_of_vertices];
        /// <summary>
        /// Two triangles, (0,1,2) and (0,2,3), covering the unit square in the z=0 plane.
        /// </summary>
        int[] square_verts = new int[square_num1 * 3] { 0, 1, 2, 0, 2, 3 };
        List<int> square_nverts = new List<int>() { 3, 3 };
        /// <summary>
        /// These default s,t values are overwritten by init_square_data.
        /// </summary>
        float[] square_vertex_s = new float[square_number_of_vertices] { 0, 0, 1, 1 };
        float[] square_vertex_t = new float[square_number_of_vertices] { 0, 1, 0, 1 };
        float[] square_buf, square_buf_tex;

        // sphere

        public const int SPHERE_GRANULARITY = 10;
        /// <summary>
        /// Two poles plus nine rings of 20 points: 2 + 20*9 = 182 vertices.
        /// </summary>
        const int sphere_number_of_vertices = 2 + 20 * (SPHERE_GRANULARITY - 1);
        /// <summary>
        /// 20 north cap triangles, 8 bands of 20 quads and 20 south cap triangles: 200 faces.
        /// </summary>
        const int sphere_num1 = 20 * SPHERE_GRANULARITY;

        vertexl_type[] sphere_verticesl = new vertexl_type[sphere_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] sphere_verticesw = new vertexw_type[sphere_number_of_vertices + 1];      /* world coords vertices */
        normal_type[] sphere_normall = new normal_type[sphere_number_of_vertices];
        /// <summary>
        /// 3*20*2 triangle indices plus 4*20*8 quad indices: 760 entries, exactly the amount
        /// init_sphere_data_sub fills.
        /// </summary>
        int[] sphere_verts = new int[3 * 20 * 2 + 4 * 20 * 8];
        List<int> sphere_nverts = new List<int>();
        float[] sphere_vertex_s = new float[sphere_number_of_vertices];
        float[] sphere_vertex_t = new float[sphere_number_of_vertices];
        float[] sphere_buf, sphere_buf_tex;

        // rsphere

        const int rsphere_number_of_vertices = 2 + 20 * (SPHERE_GRANULARITY - 1);
        /// <summary>
        /// The rsphere fields stay null until init_sphere_data hands them the reversed arrays, so
        /// the rsphere buffers can only be built after that call.
        /// </summary>
        const int rsphere_num1 = 20 * SPHERE_GRANULARITY;

        vertexl_type[] rsphere_verticesl;      /* model coords vertices */
        vertexw_type[] rsphere_verticesw;      /* world coords vertices */
        normal_type[] rsphere_normall;
        int[] rsphere_verts;
        List<int> rsphere_nverts;
        float[] rsphere_vertex_s;
        float[] rsphere_vertex_t;
        float[] rsphere_buf, rsphere_buf_tex;

        // cyl

        const int cyl_number_of_vertices = 40;
        /// <summary>
        /// 40 vertices in two rings of 20, joined by 20 quad faces around the side.
        /// </summary>
        const int cyl_num1 = 20;

        vertexl_type[] cyl_verticesl = new vertexl_type[cyl_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] cyl_verticesw = new vertexw_type[cyl_number_of_vertices + 1];      /* world coords vertices */
        normal_type[] cyl_normall = new normal_type[cyl_number_of_vertices];
        int[] cyl_verts = new int[4 * 20];
        List<int> cyl_nverts = new List<int>();
        float[] cyl_vertex_s = new float[cyl_number_of_vertices];
        float[] cyl_vertex_t = new float[cyl_number_of_vertices];
        public float[] cyl_buf, cyl_buf_tex;

        // cone

        const int cone_number_of_vertices = 21;
        /// <summary>
        /// A 20-point base ring plus a tip at index 20, joined by 20 triangles.
        /// </summary>
        const int cone_num1 = 20;

        vertexl_type[] cone_verticesl = new vertexl_type[cone_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] cone_verticesw = new vertexw_type[cone_number_of_vertices + 1];      /* world coords vertices */
        normal_type[] cone_normall = new normal_type[cone_number_of_vertices];
        int[] cone_verts = new int[3 * 20];
        List<int> cone_nverts = new List<int>();
        float[] cone_vertex_s = new float[cone_number_of_vertices];
        float[] cone_vertex_t = new float[cone_number_of_vertices];
        float[] cone_buf, cone_buf_tex;

        // disk

        const int disk_number_of_vertices = 21;
        /// <summary>
        /// A 20-point rim plus a centre at index 20, joined by 20 triangles.
        /// </summary>
        const int disk_num1 = 20;

        vertexl_type[] disk_verticesl = new vertexl_type[disk_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] disk_verticesw = new vertexw_type[disk_number_of_vertices + 1];      /* world coords vertices */
        normal_type[] disk_normall = new normal_type[disk_number_of_vertices];
        int[] disk_verts = new int[3 * 20];
        List<int> disk_nverts = new List<int>();
        float[] disk_vertex_s = new float[disk_number_of_vertices];
        float[] disk_vertex_t = new float[disk_number_of_vertices];
        public float[] disk_buf, disk_buf_tex;
        /// <summary>
        /// A separate 32-point outline with x, y and an r,g,b triple per point (five floats each),
        /// unlike the triangle layout build_buf produces.
        /// </summary>
        float[] circle_buf;

        /// <summary>
        /// Corner mapping that textxform applies during build_buf; changing it affects only buffers
        /// built afterwards, not the ones the constructor cached.
        /// </summary>
        public SHDPARM curshd;

        // cube

        const int cube_number_of_vertices = 8;
        /// <summary>
        /// Six quad faces. The cube has no normal array, so build_buf derives flat face normals for
        /// it.
        /// </summary>
        const int cube_num1 = 6;

        vertexl_type[] cube_verticesl = new vertexl_type[cube_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] cube_verticesw = new vertexw_type[cube_number_of_vertices + 1];      /* world coords vertices */
        /// <summary>
        /// Each group of four indices is one face; for example, 0,1,2,3 is the y=+0.5 side. The
        /// index order sets the winding that the cross-product normals depend on.
        /// </summary>
        int[] cube_verts = new int[4 * cube_num1] { 0, 1, 2, 3, 7, 6, 5, 4, 0, 4, 5, 1, 1, 5, 6, 2, 2, 6, 7, 3, 3, 7, 4, 0 };
        List<int> cube_nverts = new List<int>();
        float[] cube_vertex_s = new float[cube_number_of_vertices];
        float[] cube_vertex_t = new float[cube_number_of_vertices];
        float[] cube_buf, cube_buf_tex;

        // hemis

        const int hemis_number_of_vertices = 1 + 20 * (SPHERE_GRANULARITY / 2);
        /// <summary>
        /// One pole plus five rings of 20 points gives 101 vertices and 100 faces (20 triangles and
        /// 80 quads).
        /// </summary>
        const int hemis_num1 = 20 * SPHERE_GRANULARITY / 2;

        vertexl_type[] hemis_verticesl = new vertexl_type[hemis_number_of_vertices + 1];      /* model coords vertices */
        vertexw_type[] hemis_verticesw = new vertexw_type[hemis_number_of_vertices + 1]; /* world coords vertices */
        normal_type[] hemis_normall = new normal_type[hemis_number_of_vertices];
        /// <summary>
        /// 60 triangle indices plus 320 quad indices.
        /// </summary>
        int[] hemis_verts = new int[3 * 20 + 4 * 20 * 4];
        List<int> hemis_nverts = new List<int>();
        float[] hemis_vertex_s = new float[hemis_number_of_vertices];
        float[] hemis_vertex_t = new float[hemis_number_of_vertices];
        public float[] hemis_buf, hemis_buf_tex;

        // hemis2

        const int hemis2_number_of_vertices = 1 + 20 * (SPHERE_GRANULARITY / 2);
        /// <summary>
        /// The same counts as the upper hemisphere, but init_hemisphere2_data lays the quads first
        /// and the pole triangles last.
        /// </summary>
        const int hemis2_num1 = 20 * SPHERE_GRANULARITY / 2;

        vertexl_type[] hemis2_verticesl = new vertexl_type[hemis2_number_of_vertices + 1];    /* model coords vertices */
        vertexw_type[] hemis2_verticesw = new vertexw_type[hemis2_number_of_vertices + 1];    /* world coords vertices */
        normal_type[] hemis2_normall = new normal_type[hemis2_number_of_vertices];
        int[] hemis2_verts = new int[3 * 20 + 4 * 20 * 4];
        List<int> hemis2_nverts = new List<int>();
        float[] hemis2_vertex_s = new float[hemis2_number_of_vertices];
        float[] hemis2_vertex_t = new float[hemis2_number_of_vertices];
        public float[] hemis2_buf, hemis2_buf_tex;

        /// <summary>
        /// Identity 4x4 used by build_buf's projective branch; elements 0,4,8,12 produce s and
        /// elements 1,5,9,13 produce t.
        /// </summary>
        float[] sctmi = new float[] { 1, 0, 0, 0,
                                   0, 1, 0, 0,
                                   0, 0, 1, 0,
                                   0, 0, 0, 1 };

        /// <summary>
        /// The order of steps matters. curshd must hold its corners before any build_buf call.
        /// init_cyl_data must run before init_cone_data, because cone normals read cyl_verticesl.
        /// init_sphere_data must run before the rsphere builds, because it fills those fields.
        /// </summary>
        private ShapeWorker()
        {
            curshd = new SHDPARM();

            // The corner pairs (0,0),(1,0),(0,1),(1,1) make textxform the identity mapping; see
            // bilerp.
            TextureCoordinates(0, 0, 1, 0, 0, 1, 1, 1);

            init_cube_data();
            // The cube passes null normals, which sends build_buf into its cross-product branch.
            cube_buf = build_buf(Types.CUBE, cube_num1, cube_nverts, cube_verts, cube_verticesw, null, cube_verticesl, cube_vertex_s, cube_vertex_t);
            cube_buf_tex = build_buf(Types.CUBE | Types.TEXTURE_CODE, cube_num1, cube_nverts, cube_verts, cube_verticesw, null, cube_verticesl, cube_vertex_s, cube_vertex_t);

            init_sphere_data();
            sphere_buf = build_buf(Types.SPHERE, sphere_num1, sphere_nverts, sphere_verts, sphere_verticesw, sphere_normall, sphere_verticesl, sphere_vertex_s, sphere_vertex_t);
            sphere_buf_tex = build_buf(Types.SPHERE | Types.TEXTURE_CODE, sphere_num1, sphere_nverts, sphere_verts, sphere_verticesw, sphere_normall, sphere_verticesl, sphere_vertex_s, sphere_vertex_t);

            rsphere_buf = build_buf(Types.RSPHERE, rsphere_num1, rsphere_nverts, rsphere_verts, rsphere_verticesw, rsphere_normall, rsphere_verticesl, rsphere_vertex_s, rsphere_vertex_t);
            rsphere_buf_tex = build_buf(Types.RSPHERE | Types.TEXTURE_CODE, rsphere_num1, rsphere_nverts, rsphere_verts, rsphere_verticesw, rsphere_normall, rsphere_verticesl, rsphere_vertex_s, rsphere_vertex_t);

            init_cyl_data();
            cyl_buf = build_buf(Types.CYLINDER, cyl_num1, cyl_nverts, cyl_verts, cyl_verticesw, cyl_normall, cyl_verticesl, cyl_vertex_s, cyl_vertex_t);
            cyl_buf_tex = build_buf(Types.CYLINDER | Types.TEXTURE_CODE, cyl_num1, cyl_nverts, cyl_verts, cyl_verticesw, cyl_normall, cyl_verticesl, cyl_vertex_s, cyl_vertex_t);

            init_cone_data();
            cone_buf = build_buf(Types.CONE, cone_num1, cone_nverts, cone_verts, cone_verticesw, cone_normall, cone_verticesl, cone_vertex_s, cone_vertex_t);
            cone_buf_tex = build_buf(Types.CONE | Types.TEXTURE_CODE, cone_num1, cone_nverts, cone_verts, cone_verticesw, cone_normall, cone_verticesl, cone_vertex_s, cone_vertex_t);

            init_hemisphere_data();
            hemis_buf = build_buf(Types.HEMISPHERE, hemis_num1, hemis_nverts, hemis_verts, hemis_verticesw, hemis_normall, hemis_verticesl, hemis_vertex_s, hemis_vertex_t);
            hemis_buf_tex = build_buf(Types.HEMISPHERE | Types.TEXTURE_CODE, hemis_num1, hemis_nverts, hemis_verts, hemis_verticesw, hemis_normall, hemis_verticesl, hemis_vertex_s, hemis_vertex_t);

            init_hemisphere2_data();
            hemis2_buf = build_buf(Types.HEMISPHERE2, hemis2_num1, hemis2_nverts, hemis2_verts, hemis2_verticesw, hemis2_normall, hemis2_verticesl, hemis2_vertex_s, hemis2_vertex_t);
            hemis2_buf_tex = build_buf(Types.HEMISPHERE2 | Types.TEXTURE_CODE, hemis2_num1, hemis2_nverts, hemis2_verts, hemis2_verticesw, hemis2_normall, hemis2_verticesl, hemis2_vertex_s, hemis2_vertex_t);

            init_square_data();
            square_buf = build_buf(Types.SQUARE, square_num1, square_nverts, square_verts, square_verticesw, square_normall, square_verticesl, square_vertex_s, square_vertex_t);
            square_buf_tex = build_buf(Types.SQUARE | Types.TEXTURE_CODE, square_num1, square_nverts, square_verts, square_verticesw, square_normall, square_verticesl, square_vertex_s, square_vertex_t);

            init_disk_data();
            disk_buf = build_buf(Types.DISK, disk_num1, disk_nverts, disk_verts, disk_verticesw, disk_normall, disk_verticesl, disk_vertex_s, disk_vertex_t);
            disk_buf_tex = build_buf(Types.DISK | Types.TEXTURE_CODE, disk_num1, disk_nverts, disk_verts, disk_verticesw, disk_normall, disk_verticesl, disk_vertex_s, disk_vertex_t);

            // 32 white points on the unit circle, not built through build_buf.
            int circle_buf_num = 32;

            circle_buf = new float[circle_buf_num * 5];       /* x, y, r, g, b */
            int p = 0;
            for (int i = 0; i < circle_buf_num; ++i)
            {
                // The angle is 2πi/32; for example, i=8 gives π/2 and the point (0,1).
                float a = (float)(2 * i / (float)circle_buf_num * Math.PI);

                circle_buf[p++] = (float)Math.Cos(a);
                circle_buf[p++] = (float)Math.Sin(a);
                circle_buf[p++] = 1f;
                circle_buf[p++] = 1f;
                circle_buf[p++] = 1f;
            }
        }

        /// <summary>
        /// Rebuilds the textured square with whatever corners curshd holds now and returns a new
        /// array; the cached square_buf_tex is left untouched.
        /// </summary>
        public float[] build_square_buf_tex()
        {
            return build_buf(Types.SQUARE | Types.TEXTURE_CODE, square_num1, square_nverts, square_verts, square_verticesw, square_normall, square_verticesl, square_vertex_s, square_vertex_t);
        }

        /// <summary>
        /// Stores corner pairs for later builds only; buffers that were already built are not
        /// changed.
        /// </summary>
        public void TextureCoordinates(float s1, float t1, float s2, float t2, float s3, float t3, float s4, float t4)
        {
            curshd.s1 = s1;
            curshd.t1 = t1;
            curshd.s2 = s2;
            curshd.t2 = t2;
            curshd.s3 = s3;
            curshd.t3 = t3;
            curshd.s4 = s4;
            curshd.t4 = t4;
        }

        /// <summary>
        /// Unit square spanning (0,0) to (1,1) at z=0 with +z normals, with identical model and
        /// world copies. Texture t runs opposite to y: vertex 0 at (1,1) gets (s,t)=(1,0), and
        /// vertex 2 at (0,0) gets (0,1).
        /// </summary>
        void init_square_data()
        {
            square_verticesw[0].wx = +1; square_verticesw[0].wy = +1; square_verticesw[0].wz = 0; square_verticesw[0].wt = 1;
            square_verticesw[1].wx = 0; square_verticesw[1].wy = +1; square_verticesw[1].wz = 0; square_verticesw[1].wt = 1;
            square_verticesw[2].wx = 0; square_verticesw[2].wy = 0; square_verticesw[2].wz = 0; square_verticesw[2].wt = 1;
            square_verticesw[3].wx = +1; square_verticesw[3].wy = 0; square_verticesw[3].wz = 0; square_verticesw[3].wt = 1;

            square_verticesl[0].lx = +1; square_verticesl[0].ly = +1; square_verticesl[0].lz = 0; square_verticesl[0].lt = 1;
            square_verticesl[1].lx = 0; square_verticesl[1].ly = +1; square_verticesl[1].lz = 0; square_verticesl[1].lt = 1;
            square_verticesl[2].lx = 0; square_verticesl[2].ly = 0; square_verticesl[2].lz = 0; square_verticesl[2].lt = 1;
            square_verticesl[3].lx = +1; square_verticesl[3].ly = 0; square_verticesl[3].lz = 0; square_verticesl[3].lt = 1;

            square_normall[0].x = square_normall[0].y = +0;
            square_normall[0].z = 1f;
            square_normall[1].x = square_normall[1].y = +0;
            square_normall[1].z = 1f;
            square_normall[2].x = square_normall[2].y = +0;
            square_normall[2].z = 1f;
            square_normall[3].x = square_normall[3].y = +0;
            square_normall[3].z = 1f;

            // so that sqrt image appears right side up...
            square_vertex_s[0] = 1f;
            square_vertex_t[0] = 0f;
            square_vertex_s[1] = 0;
            square_vertex_t[1] = 0f;
            square_vertex_s[2] = 0;
            square_vertex_t[2] = 1f;
            square_vertex_s[3] = 1f;
            square_vertex_t[3] = 1f;
        }

        /// <summary>
        /// Builds the sphere tables twice. The first, reversed pass (inward normals, flipped
        /// winding, mirrored s) produces arrays that become the rsphere fields. The outward pass
        /// then fills freshly allocated sphere arrays. The new allocation is required because the
        /// rsphere fields hold the same array references, so refilling in place would overwrite
        /// them.
        /// </summary>
        void init_sphere_data()
        {
            init_sphere_data_sub(true);

            rsphere_verticesl = sphere_verticesl;
            rsphere_verticesw = sphere_verticesw;
            rsphere_normall = sphere_normall;
            rsphere_verts = sphere_verts;
            rsphere_nverts = sphere_nverts;
            rsphere_vertex_s = sphere_vertex_s;
            rsphere_vertex_t = sphere_vertex_t;

            sphere_verticesl = new vertexl_type[sphere_number_of_vertices + 1];      /* model coords vertices */
            sphere_verticesw = new vertexw_type[sphere_number_of_vertices + 1];      /* world coords vertices */
            sphere_normall = new normal_type[sphere_number_of_vertices];
            sphere_verts = new int[3 * 20 * 2 + 4 * 20 * 8];
            sphere_nverts = new List<int>();
            sphere_vertex_s = new float[sphere_number_of_vertices];
            sphere_vertex_t = new float[sphere_number_of_vertices];

            // sphere_nverts is also a new list here, so each list ends with exactly 200 counts
            // rather than 400.
            init_sphere_data_sub(false);
        }

        /// <summary>
        /// Fills the current sphere_* arrays with a sphere of radius 0.5: pole 0 at z=+0.5, pole 1
        /// at z=-0.5, then rings j=1..9 at polar angle πj/10, each of 20 points at longitude πi/10.
        /// Normals are twice the position, which gives unit length at radius 0.5. reverse negates
        /// the normals and reverses the winding of every face.
        /// </summary>
        void init_sphere_data_sub(bool reverse)
        {
            for (int i = 0; i < 2; ++i)
            {
                sphere_verticesl[i].lx = sphere_verticesl[i].ly = 0;
                sphere_verticesl[i].lz = i == 0 ? +0.5f : -0.5f;
                sphere_verticesl[i].lt = 1f;

                // Pole x and y are 0, so copying ly into both still matches the model position.
                sphere_verticesw[i].wx = sphere_verticesw[i].wy = sphere_verticesl[i].ly;
                sphere_verticesw[i].wz = sphere_verticesl[i].lz;
                sphere_verticesw[i].wt = sphere_verticesl[i].lt;

                sphere_normall[i].x = 2f * sphere_verticesl[i].lx * (reverse ? -1 : 1);
                sphere_normall[i].y = 2f * sphere_verticesl[i].ly * (reverse ? -1 : 1);
                sphere_normall[i].z = 2f * sphere_verticesl[i].lz * (reverse ? -1 : 1);

                sphere_vertex_s[i] = 0;
                // The north pole gets t=0 and the south pole t=1. For the outward sphere,
                // build_buf later replaces each pole's s per face.
                sphere_vertex_t[i] = (i == 0 ? 0f : 1f);
            }
            for (int j = 1; j < SPHERE_GRANULARITY; ++j)
                for (int i = 0; i < 20; ++i)
                {
                    // Vertex index for ring j, point i; for example, j=1, i=0 gives 2, and j=9,
                    // i=19 gives 181, the last vertex.
                    int p = (2 + (j - 1) * 20 + i);

                    // Example: i=5, j=5 gives longitude π/2 and polar angle π/2, so the point is
                    // (0, 0.5, 0) up to float rounding.
                    sphere_verticesl[p].lx = ((float)(0.5 * Math.Cos(Math.PI * i / 10) * Math.Sin(Math.PI * j / 10)));
                    sphere_verticesl[p].ly = ((float)(0.5 * Math.Sin(Math.PI * i / 10) * Math.Sin(Math.PI * j / 10)));
                    sphere_verticesl[p].lz = (float)(0.5 * Math.Cos(Math.PI * j / 10));
                    sphere_verticesl[p].lt = 1f;

                    sphere_verticesw[p].wx = sphere_verticesl[p].lx;
                    sphere_verticesw[p].wy = sphere_verticesl[p].ly;
                    sphere_verticesw[p].wz = sphere_verticesl[p].lz;
                    sphere_verticesw[p].wt = sphere_verticesl[p].lt;

                    sphere_normall[p].x = 2f * sphere_verticesl[p].lx * (reverse ? -1 : 1);
                    sphere_normall[p].y = 2f * sphere_verticesl[p].ly * (reverse ? -1 : 1);
                    sphere_normall[p].z = 2f * sphere_verticesl[p].lz * (reverse ? -1 : 1);

                    // Reversing s mirrors the texture for viewing from inside. Values go 0.5 down
                    // to 0 for i <= 10, then 0.95 down to 0.55, so s stays in the range 0 to 1.
                    if (reverse)
                        if (i <= SPHERE_GRANULARITY)
                            sphere_vertex_s[p] = 0.5f - (float)i / 20;
                        else
                            sphere_vertex_s[p] = 1.5f - (float)i / 20;
                    else
                        sphere_vertex_s[p] = (float)i / 20;

                    // t runs from 0.1 on the northmost ring to 0.9 on the southmost ring.
                    sphere_vertex_t[p] = (float)j / 10;
                }

            // Face loop: row j=0 is the north cap, j=9 is the south cap, and rows 1..8 are quad
            // bands. Counts are appended in the same order the indices are laid out in
            // sphere_verts, which build_buf depends on.
            for (int j = 0; j < SPHERE_GRANULARITY; ++j)
                for (int i = 0; i < 20; ++i)
                {
                    if (j == 0 || j == SPHERE_GRANULARITY - 1)
                        sphere_nverts.Add(3);
                    else
                        sphere_nverts.Add(4);

                    // Quad offset: the 60 north cap indices come first, then 80 per band; for
                    // example, j=1, i=0 gives 60 and j=2, i=0 gives 140. The offset is computed
                    // for every row but used only for the bands.
                    int k = ((j - 1) * 4 + 3) * SPHERE_GRANULARITY * 2 + i * 4;

                    if (j == 0)
                    {
                        // North cap triangle (pole, ring-1 point i, ring-1 point i+1). reverse
                        // writes the pole into slot 2 and the neighbour into slot 0, which flips
                        // the winding.
                        sphere_verts[3 * i + (reverse ? 2 : 0)] = 0;
                        sphere_verts[3 * i + 1] = 2 + i;
                        if (i != 19)
                            sphere_verts[3 * i + (reverse ? 0 : 2)] = 2 + i + 1;
                        else
                            sphere_verts[3 * i + (reverse ? 0 : 2)] = 2;
                    }
                    else if (j == SPHERE_GRANULARITY - 1)
                    {
                        // The south cap starts at 60 + 80*8 = 700 and uses ring 9, whose indices
                        // begin at 2 + 8*20 = 162; the triangle for i=19 wraps back to 162.
                        sphere_verts[3 * 20 + 4 * 20 * (SPHERE_GRANULARITY - 2) + 3 * i + (reverse ? 2 : 0)] = 2 + i + 160;
                        sphere_verts[3 * 20 + 4 * 20 * (SPHERE_GRANULARITY - 2) + 3 * i + 1] = 1;
                        if (i != 19)
                            sphere_verts[3 * 20 + 4 * 20 * (SPHERE_GRANULARITY - 2) + 3 * i + (reverse ? 0 : 2)] = 2 + i + 160 + 1;
                        else
                            sphere_verts[3 * 20 + 4 * 20 * (SPHERE_GRANULARITY - 2) + 3 * i + (reverse ? 0 : 2)] = 162;
                    }
                    else
                    {
                        // Band quad (upper i, lower i, lower i+1, upper i+1), where the upper ring
                        // j-1 has the higher z. reverse stores the same four indices in the
                        // opposite order, and i=19 wraps to the first point of each ring.
                        sphere_verts[k + (reverse ? 3 : 0)] = 2 + i + (j - 1) * SPHERE_GRANULARITY * 2;
                        sphere_verts[k + (reverse ? 2 : 1)] = 2 + i + j * SPHERE_GRANULARITY * 2;
                        if (i != 19)
                        {
                            sphere_verts[k + (reverse ? 1 : 2)] = 2 + i + j * SPHERE_GRANULARITY * 2 + 1;
                            sphere_verts[k + (reverse ? 0 : 3)] = 2 + i + (j - 1) * SPHERE_GRANULARITY * 2 + 1;
                        }
                        else
                        {
                            sphere_verts[k + (reverse ? 1 : 2)] = 2 + j * SPHERE_GRANULARITY * 2;
                            sphere_verts[k + (reverse ? 0 : 3)] = 2 + (j - 1) * SPHERE_GRANULARITY * 2;
                        }
                    }
                }
        }

        /// <summary>
        /// Open tube of radius 0.5 along z. The top ring 0..19 sits at z=+0.5 with t=0, and the
        /// bottom ring 20..39 at z=-0.5 with t=1; both rings share the same normals.
        /// </summary>
        void init_cyl_data()
        {
            for (int i = 0; i < 20; ++i)
            {
                int x = i + 20;

                cyl_verticesl[x].lx = cyl_verticesl[i].lx = +0.50f * (float)Math.Cos(Math.PI * i / 10);
                cyl_verticesl[x].ly = cyl_verticesl[i].ly = +0.50f * (float)Math.Sin(Math.PI * i / 10);
                cyl_verticesl[x].lz = -0.5f;
                cyl_verticesl[i].lz = +0.5f;
                cyl_verticesl[x].lt = cyl_verticesl[i].lt = 1f;

                cyl_verticesw[x].wx = cyl_verticesl[x].lx;
                cyl_verticesw[x].wy = cyl_verticesl[x].ly;
                cyl_verticesw[x].wz = cyl_verticesl[x].lz;
                cyl_verticesw[i].wx = cyl_verticesl[i].lx;
                cyl_verticesw[i].wy = cyl_verticesl[i].ly;
                cyl_verticesw[i].wz = cyl_verticesl[i].lz;
                cyl_verticesw[x].wt = cyl_verticesw[i].wt = cyl_verticesl[i].lt;

                // 2 * 0.5(cos, sin) gives the unit radial direction (cos, sin, 0).
                cyl_normall[x].x = cyl_normall[i].x = 2 * cyl_verticesl[i].lx;
                cyl_normall[x].y = cyl_normall[i].y = 2 * cyl_verticesl[i].ly;
                cyl_normall[x].z = cyl_normall[i].z = (float)0;

                // s = i/20 runs from 0 to 0.95 around the tube; build_buf's wrap step closes the
                // seam between 0.95 and 0.
                cyl_vertex_s[x] = cyl_vertex_s[i] = (float)i / 20;
                cyl_vertex_t[i] = 0;
                cyl_vertex_t[x] = 1f;
            }

            // Quad i is (top i, bottom i, bottom i+1, top i+1); the last one wraps to (19, 39, 20,
            // 0).
            for (int i = 0; i < 20; ++i)
            {
                cyl_nverts.Add(4);

                cyl_verts[4 * i + 0] = i + 0;
                cyl_verts[4 * i + 1] = i + 20;
                if (i != 19)
                {
                    cyl_verts[4 * i + 2] = i + 20 + 1;
                    cyl_verts[4 * i + 3] = i + 1;
                }
                else
                {
                    cyl_verts[4 * i + 2] = 20;
                    cyl_verts[4 * i + 3] = 0;
                }
            }
        }

        /// <summary>
        /// Cone with a 20-point base ring of radius 0.5 at z=0 and a tip at (0,0,1); each face is
        /// (ring i, ring i+1, tip).
        /// </summary>
        void init_cone_data()
        {
            for (int i = 0; i < 20; ++i)
            {
                cone_verticesl[i].lx = +0.5f * (float)Math.Cos(Math.PI * i / 10);
                cone_verticesl[i].ly = +0.5f * (float)Math.Sin(Math.PI * i / 10);
                cone_verticesl[i].lz = (float)0;
                cone_verticesl[i].lt = 1f;
                cone_verticesw[i].wx = cone_verticesl[i].lx;
                cone_verticesw[i].wy = cone_verticesl[i].ly;
                cone_verticesw[i].wz = cone_verticesl[i].lz;
                cone_verticesw[i].wt = cone_verticesl[i].lt;

                // Side normals come from the first ring of cyl_verticesl, which holds the same x,y
                // as this ring, so init_cyl_data must have run first. The result, (cos/√2, sin/√2,
                // 1/√2), has unit length.
                cone_normall[i].x = 2 * cyl_verticesl[i].lx / (float)Math.Sqrt(2);
                cone_normall[i].y = 2 * cyl_verticesl[i].ly / (float)Math.Sqrt(2);
                cone_normall[i].z = 1 / (float)Math.Sqrt(2);

                cone_vertex_s[i] = (float)i / 20;
                cone_vertex_t[i] = 1f;
            }

            // Make a tip at (0, 0, 1) .
            cone_verticesl[20].lx = 0f;
            cone_verticesl[20].ly = 0f;
            cone_verticesl[20].lz = 1f;
            cone_verticesl[20].lt = 1f;
            cone_verticesw[20].wx = cone_verticesl[20].lx;
            cone_verticesw[20].wy = cone_verticesl[20].ly;
            cone_verticesw[20].wz = cone_verticesl[20].lz;
            cone_verticesw[20].wt = cone_verticesl[20].lt;

            // The tip's normal is left at zero because build_buf never reads it for cones: it uses
            // the sum of the two ring normals for the third vertex. The tip's s is also replaced
            // per face by the mean of the two ring s values.
            cone_vertex_s[20] = 0f;
            cone_vertex_t[20] = 0f;

            for (int i = 0; i < 20; ++i)
            {
                cone_nverts.Add(3);

                cone_verts[3 * i] = i + 0;
                if (i != 19)
                    cone_verts[3 * i + 1] = i + 1;
                else
                    cone_verts[3 * i + 1] = 0;
                cone_verts[3 * i + 2] = 20;
            }
        }

        /// <summary>
        /// Flat disk of radius 0.5 in the z=0 plane with +z normals; faces (rim i, rim i+1, centre
        /// 20) fan around the centre.
        /// </summary>
        void init_disk_data()
        {
            for (int i = 0; i < 20; ++i)
            {
                disk_verticesl[i].lx = (float)0.5 * (float)Math.Cos(Math.PI * i / 10);
                disk_verticesl[i].ly = (float)0.5 * (float)Math.Sin(Math.PI * i / 10);
                disk_verticesl[i].lz = (float)0;
                disk_verticesl[i].lt = 1f;
                disk_verticesw[i].wx = disk_verticesl[i].lx;
                disk_verticesw[i].wy = disk_verticesl[i].ly;
                disk_verticesw[i].wz = disk_verticesl[i].lz;
                disk_verticesw[i].wt = disk_verticesl[i].lt;

                disk_normall[i].x = (float)0;
                disk_normall[i].y = (float)0;
                disk_normall[i].z = (float)1;

                disk_vertex_s[i] = (float)i / 20;
                disk_vertex_t[i] = 1f;
            }

            // Make a tip at center of disk
            disk_verticesl[20].lx = 0f;
            disk_verticesl[20].ly = 0f;
            disk_verticesl[20].lz = 0f;
            disk_verticesl[20].lt = 1f;
            disk_verticesw[20].wx = disk_verticesl[20].lx;
            disk_verticesw[20].wy = disk_verticesl[20].ly;
            disk_verticesw[20].wz = disk_verticesl[20].lz;
            disk_verticesw[20].wt = disk_verticesl[20].lt;
            // The centre normal is set here, but build_buf builds the centre's normal from the two
            // rim normals; (0,0,1)+(0,0,1) normalizes to (0,0,1) either way.
            disk_normall[20].x = 0f;
            disk_normall[20].y = 0f;
            disk_normall[20].z = 1f;

            // build_buf replaces the centre's s per face with the mean rim s. Centre t=0 against
            // rim t=1 gives a radial gradient in t.
            disk_vertex_s[20] = 0f;
            disk_vertex_t[20] = 0f;

            for (int i = 0; i < 20; ++i)
            {
                disk_nverts.Add(3);

                disk_verts[3 * i] = i + 0;
                if (i != 19)
                    disk_verts[3 * i + 1] = i + 1;
                else
                    disk_verts[3 * i + 1] = 0;
                disk_verts[3 * i + 2] = 20;
            }
        }

        /// <summary>
        /// Cube of side 1 centred at the origin: vertices 0..3 are the y=+0.5 corners and 4..7 the
        /// y=-0.5 corners. Each vertex has a single (s,t), shared by all three faces that meet
        /// there, and no normals are stored.
        /// </summary>
        void init_cube_data()
        {
            cube_verticesl[0].lx = +0.50f; cube_verticesl[0].ly = +0.50f; cube_verticesl[0].lz = +0.50f; cube_verticesl[0].lt = 1f;
            cube_vertex_s[0] = 0.25f; cube_vertex_t[0] = 0.00f;

            cube_verticesl[1].lx = +0.50f; cube_verticesl[1].ly = +0.50f; cube_verticesl[1].lz = -0.50f; cube_verticesl[1].lt = 1f;
            cube_vertex_s[1] = 0.50f; cube_vertex_t[1] = 0.25f;

            cube_verticesl[2].lx = -0.50f; cube_verticesl[2].ly = +0.50f; cube_verticesl[2].lz = -0.50f; cube_verticesl[2].lt = 1f;
            cube_vertex_s[2] = 0.75f; cube_vertex_t[2] = 0.25f;

            cube_verticesl[3].lx = -0.50f; cube_verticesl[3].ly = +0.50f; cube_verticesl[3].lz = +0.50f; cube_verticesl[3].lt = 1f;
            cube_vertex_s[3] = 0.00f; cube_vertex_t[3] = 0.00f;

            cube_verticesl[4].lx = +0.50f; cube_verticesl[4].ly = -0.50f; cube_verticesl[4].lz = +0.50f; cube_verticesl[4].lt = 1f;
            cube_vertex_s[4] = 0.25f; cube_vertex_t[4] = 1.00f;

            cube_verticesl[5].lx = +0.50f; cube_verticesl[5].ly = -0.50f; cube_verticesl[5].lz = -0.50f; cube_verticesl[5].lt = 1f;
            cube_vertex_s[5] = 0.50f; cube_vertex_t[5] = 0.75f;

            cube_verticesl[6].lx = -0.50f; cube_verticesl[6].ly = -0.50f; cube_verticesl[6].lz = -0.50f; cube_verticesl[6].lt = 1f;
            cube_vertex_s[6] = 0.75f; cube_vertex_t[6] = 0.75f;

            cube_verticesl[7].lx = -0.50f; cube_verticesl[7].ly = -0.50f; cube_verticesl[7].lz = +0.50f; cube_verticesl[7].lt = 1f;
            cube_vertex_s[7] = 0.00f; cube_vertex_t[7] = 1.00f;

            for (int i = 0; i < 8; ++i)
            {
                cube_verticesw[i].wx = cube_verticesl[i].lx;
                cube_verticesw[i].wy = cube_verticesl[i].ly;
                cube_verticesw[i].wz = cube_verticesl[i].lz;
                cube_verticesw[i].wt = cube_verticesl[i].lt;
            }

            // Six faces of four vertices, matching the 24 entries of cube_verts.
            for (int i = 0; i < 6; ++i)
            {
                cube_nverts.Add(4);
            }
        }

        /// <summary>
        /// Upper hemisphere of radius 0.5: pole 0 at z=+0.5, then rings j=1..5, the last (polar
        /// angle π/2) on the equator at z≈0. Faces are 20 pole triangles followed by four bands of
        /// 20 quads, in the sphere's layout.
        /// </summary>
        void init_hemisphere_data()
        {
            // The loop runs once, so the i-dependent choices always take their i==0 branch.
            for (int i = 0; i < 1; ++i)
            {
                hemis_verticesl[i].lx = hemis_verticesl[i].ly = 0;
                hemis_verticesl[i].lz = (i == 0 ? +0.5f : -0.5f);
                hemis_verticesl[i].lt = 1f;
                hemis_verticesw[i].wx = hemis_verticesw[i].wy = hemis_verticesl[i].ly;
                hemis_verticesw[i].wz = hemis_verticesl[i].lz;
                hemis_verticesw[i].wt = hemis_verticesl[i].lt;

                hemis_normall[i].x = 2f * hemis_verticesl[i].lx;
                hemis_normall[i].y = 2f * hemis_verticesl[i].ly;
                hemis_normall[i].z = 2f * hemis_verticesl[i].lz;

                hemis_vertex_s[i] = 0;
                hemis_vertex_t[i] = (i == 0 ? 0f : 1f);
            }
            for (int j = 1; j <= SPHERE_GRANULARITY / 2; ++j)
                for (int i = 0; i < 20; ++i)
                {
                    // Ring j starts at 1 + (j-1)*20, so ring 5 occupies 81..100.
                    int p = (1 + (j - 1) * 20 + i);

                    hemis_verticesl[p].lx = ((float)(0.5 * Math.Cos(Math.PI * i / 10) * Math.Sin(Math.PI * j / 10)));
                    hemis_verticesl[p].ly = ((float)(0.5 * Math.Sin(Math.PI * i / 10) * Math.Sin(Math.PI * j / 10)));
                    hemis_verticesl[p].lz = (float)(0.5 * Math.Cos(Math.PI * j / 10));
                    hemis_verticesl[p].lt = 1f;

                    hemis_verticesw[p].wx = hemis_verticesl[p].lx;
                    hemis_verticesw[p].wy = hemis_verticesl[p].ly;
                    hemis_verticesw[p].wz = hemis_verticesl[p].lz;
                    hemis_verticesw[p].wt = hemis_verticesl[p].lt;

                    hemis_normall[p].x = 2f * hemis_verticesl[p].lx;
                    hemis_normall[p].y = 2f * hemis_verticesl[p].ly;
                    hemis_normall[p].z = 2f * hemis_verticesl[p].lz;

                    // t is 0 on every ring and at the pole, so the texture varies only with s on
                    // this shape.
                    hemis_vertex_s[p] = (float)i / 20;
                    hemis_vertex_t[p] = (float)0;
                }

            // Rows j=0..4: row 0 holds triangles and the rest hold quads, with counts appended in
            // that order.
            for (int j = 0; j < SPHERE_GRANULARITY / 2; ++j)
                for (int i = 0; i < 20; ++i)
                {
                    if (j == 0)
                        hemis_nverts.Add(3);
                    else
                        hemis_nverts.Add(4);

                    // Same offset rule as the sphere: 60 triangle indices first, then 80 per band.
                    // For example, j=4, i=19 gives 300+76=376, whose four slots end at 379, the
                    // array's last entry.
                    int k = ((j - 1) * 4 + 3) * SPHERE_GRANULARITY * 2 + i * 4;

                    if (j == 0)
                    {
                        // Cap triangle (pole, ring point i, ring point i+1), wrapping to vertex 1
                        // after i=19.
                        hemis_verts[3 * i] = 0;
                        hemis_verts[3 * i + 1] = 1 + i;
                        if (i != 19)
                            hemis_verts[3 * i + 2] = 1 + i + 1;
                        else
                            hemis_verts[3 * i + 2] = 1;
                    }
                    else
                    {
                        // Quad (upper ring i, lower ring i, lower i+1, upper i+1), wrapping at
                        // i=19 like the sphere.
                        hemis_verts[k] = 1 + i + (j - 1) * SPHERE_GRANULARITY * 2;
                        hemis_verts[k + 1] = 1 + i + j * SPHERE_GRANULARITY * 2;
                        if (i != 19)
                        {
                            hemis_verts[k + 2] = 1 + i + j * SPHERE_GRANULARITY * 2 + 1;
                            hemis_verts[k + 3] = 1 + i + (j - 1) * SPHERE_GRANULARITY * 2 + 1;
                        }
                        else
                        {
                            hemis_verts[k + 2] = 1 + j * SPHERE_GRANULARITY * 2;
                            hemis_verts[k + 3] = 1 + (j - 1) * SPHERE_GRANULARITY * 2;
                        }
                    }
                }
        }

        /// <summary>
        /// Lower hemisphere: pole 0 at z=-0.5, then rings j=0..4 at polar angles π(j+5)/10, from
        /// the equator (j=0) down to 9π/10. Quad bands come first in hemis2_verts and the 20 pole
        /// triangles last.
        /// </summary>
        void init_hemisphere2_data()
        {
            for (int i = 0; i < 1; ++i)
            {
                hemis2_verticesl[i].lx = hemis2_verticesl[i].ly = 0;
                // With only i=0, i != 0 is false, so the pole lands at z=-0.5 with t=1.
                hemis2_verticesl[i].lz = (i != 0 ? +0.5f : -0.5f);
                hemis2_verticesl[i].lt = 1f;
                hemis2_verticesw[i].wx = hemis2_verticesw[i].wy = hemis2_verticesl[i].ly;
                hemis2_verticesw[i].wz = hemis2_verticesl[i].lz;
                hemis2_verticesw[i].wt = hemis2_verticesl[i].lt;

                hemis2_normall[i].x = 2f * hemis2_verticesl[i].lx;
                hemis2_normall[i].y = 2f * hemis2_verticesl[i].ly;
                hemis2_normall[i].z = 2f * hemis2_verticesl[i].lz;

                hemis2_vertex_s[i] = 0;
                hemis2_vertex_t[i] = (i != 0 ? 0f : 1f);
            }
            for (int j = 0; j < SPHERE_GRANULARITY / 2; ++j)
                for (int i = 0; i < 20; ++i)
                {
                    // Ring j starts at 1 + j*20, so ring 4 occupies 81..100.
                    int p = (1 + j * 20 + i);

                    // Example: j=4 gives polar angle 9π/10, so z = 0.5cos(162°) ≈ -0.476.
                    hemis2_verticesl[p].lx = ((float)(0.5 * Math.Cos(Math.PI * i / 10) * Math.Sin(Math.PI * (j + 5) / 10)));
                    hemis2_verticesl[p].ly = ((float)(0.5 * Math.Sin(Math.PI * i / 10) * Math.Sin(Math.PI * (j + 5) / 10)));
                    hemis2_verticesl[p].lz = (float)(0.5 * Math.Cos(Math.PI * (j + 5) / 10));
                    hemis2_verticesl[p].lt = 1f;

                    hemis2_verticesw[p].wx = hemis2_verticesl[p].lx;
                    hemis2_verticesw[p].wy = hemis2_verticesl[p].ly;
                    hemis2_verticesw[p].wz = hemis2_verticesl[p].lz;
                    hemis2_verticesw[p].wt = hemis2_verticesl[p].lt;

                    hemis2_normall[p].x = 2f * hemis2_verticesl[p].lx;
                    hemis2_normall[p].y = 2f * hemis2_verticesl[p].ly;
                    hemis2_normall[p].z = 2f * hemis2_verticesl[p].lz;

                    hemis2_vertex_s[p] = (float)i / 20;
                    // Rings take t=0.999 and the pole t=1.
                    hemis2_vertex_t[p] = (float)0.999;
                }

            // Rows 0..3 produce quads and row 4 the triangles that close at the pole; counts are
            // appended in the same order.
            for (int j = 0; j < SPHERE_GRANULARITY / 2; ++j)
                for (int i = 0; i < 20; ++i)
                {
                    if (j != SPHERE_GRANULARITY / 2 - 1)
                        hemis2_nverts.Add(4);
                    else
                        hemis2_nverts.Add(3);

                    // Quads start at index 0 with 80 indices per row. For example, j=3, i=19 gives
                    // 240+76=316, ending at 319, just before the triangles at 320.
                    int k = j * 4 * SPHERE_GRANULARITY * 2 + i * 4;

                    if (j == SPHERE_GRANULARITY / 2 - 1)
                    {
                        // Triangles start at 4*20*4 = 320: (ring-4 point i, pole, ring-4 point
                        // i+1). Ring 4 starts at 81, so i=19 wraps back to 81.
                        hemis2_verts[4 * 20 * (SPHERE_GRANULARITY / 2 - 1) + 3 * i] = 1 + i + 80;
                        hemis2_verts[4 * 20 * (SPHERE_GRANULARITY / 2 - 1) + 3 * i + 1] = 0;
                        if (i != 19)
                            hemis2_verts[4 * 20 * (SPHERE_GRANULARITY / 2 - 1) + 3 * i + 2] = 1 + i + 80 + 1;
                        else
                            hemis2_verts[4 * 20 * (SPHERE_GRANULARITY / 2 - 1) + 3 * i + 2] = 81;
                    }
                    else
                    {
                        // Quad (ring j point i, ring j+1 point i, ring j+1 point i+1, ring j point
                        // i+1), where ring j+1 is the lower one.
                        hemis2_verts[k] = 1 + i + j * SPHERE_GRANULARITY * 2;
                        hemis2_verts[k + 1] = 1 + i + (j + 1) * SPHERE_GRANULARITY * 2;
                        if (i != 19)
                        {
                            hemis2_verts[k + 2] = 1 + i + (j + 1) * SPHERE_GRANULARITY * 2 + 1;
                            hemis2_verts[k + 3] = 1 + i + j * SPHERE_GRANULARITY * 2 + 1;
                        }
                        else
                        {
                            hemis2_verts[k + 2] = 1 + (j + 1) * SPHERE_GRANULARITY * 2;
                            hemis2_verts[k + 3] = 1 + j * SPHERE_GRANULARITY * 2;
                        }
                    }
                }
        }

        /// <summary>
        /// Turns a face list into a flat triangle array. Faces are read in order, each taking
        /// face_nvertices[i] entries from face_vertices, and fanned from their first vertex: a quad
        /// (a,b,c,d) yields (a,b,c) and (a,c,d). Each vertex gets x,y,z, a normal, and s,t when
        /// type carries TEXTURE_CODE. The output is copied into an array of exactly the written
        /// length.
        /// </summary>
        public float[] build_buf(int type, int num1, List<int> face_nvertices, int[] face_vertices, vertexw_type[] vertexw, normal_type[] normalw, vertexl_type[] vertexl, float[] vertex_s, float[] vertex_t)
        {
            bool tmode = (type & Types.TEXTURE_CODE) != 0;
            float[] buf = new float[GL_BUFSIZE];
            float[] nbuf;
            int nn, p, i, s, t, u;

            // Without texture, a vertex is 6 floats and the three vertices start at 0, 6 and 12.
            // With texture, a vertex is 8 floats: s and t shift the second and third vertices to 8
            // and 16, and u adds 6 to the 18-float stride.
            if (tmode)
            {
                s = 2;
                t = 2 * 2;
                u = 6;
            }
            else
            {
                s = 0;
                t = 0;
                u = 0;
            }

            nn = 0; p = 0;
            // num1 must not exceed the entries in face_nvertices, and face_vertices must hold at
            // least the sum of the first num1 counts.
            for (i = 0; i < num1; ++i)
            {
                var v1 = face_vertices[p++];
                var v2 = face_vertices[p++];
                // A face of n vertices gives n-2 triangles: 3 gives one and 4 gives two. A count
                // below 3 still consumes two indices but emits nothing.
                for (int j = 0; j < face_nvertices[i] - 2; ++j)
                {
                    var v3 = face_vertices[p++];

                    // vertex coordinates

                    buf[nn] = vertexw[v1].wx;
                    buf[nn + 1] = vertexw[v1].wy;
                    buf[nn + 2] = vertexw[v1].wz;

                    // The second vertex starts at nn+6, or nn+8 in texture mode.
                    buf[nn + 6 + s] = vertexw[v2].wx;
                    buf[nn + 7 + s] = vertexw[v2].wy;
                    buf[nn + 8 + s] = vertexw[v2].wz;

                    buf[nn + 12 + t] = vertexw[v3].wx;
                    buf[nn + 13 + t] = vertexw[v3].wy;
                    buf[nn + 14 + t] = vertexw[v3].wz;

                    // normal vector

                    if ((type & Shape.SHAPETYPE_MASK) == Types.CONE || (type & Shape.SHAPETYPE_MASK) == Types.DISK)
                    {
                        // For cones and disks, the first two vertices get their stored normals
                        // normalized. The third vertex (the tip or centre in the faces built here)
                        // gets the normalized sum of those two. For example, cone ring normals at
                        // angles 0 and π/10 sum to a direction halfway between them.
                        buf[nn + 3] = normalw[v1].x;
                        buf[nn + 4] = normalw[v1].y;
                        buf[nn + 5] = normalw[v1].z;
                        Normalize(ref buf[nn + 3], ref buf[nn + 4], ref buf[nn + 5]);

                        buf[nn + 9 + s] = normalw[v2].x;
                        buf[nn + 10 + s] = normalw[v2].y;
                        buf[nn + 11 + s] = normalw[v2].z;
                        Normalize(ref buf[nn + 9 + s], ref buf[nn + 10 + s], ref buf[nn + 11 + s]);

                        buf[nn + 15 + t] = normalw[v1].x + normalw[v2].x;
                        buf[nn + 16 + t] = normalw[v1].y + normalw[v2].y;
                        buf[nn + 17 + t] = normalw[v1].z + normalw[v2].z;
                        Normalize(ref buf[nn + 15 + t], ref buf[nn + 16 + t], ref buf[nn + 17 + t]);
                    }
                    else if (normalw != null)
                    {
                        // Given normals are copied unchanged.
                        buf[nn + 3] = normalw[v1].x;
                        buf[nn + 4] = normalw[v1].y;
                        buf[nn + 5] = normalw[v1].z;

                        buf[nn + 9 + s] = normalw[v2].x;
                        buf[nn + 10 + s] = normalw[v2].y;
                        buf[nn + 11 + s] = normalw[v2].z;

                        buf[nn + 15 + t] = normalw[v3].x;
                        buf[nn + 16 + t] = normalw[v3].y;
                        buf[nn + 17 + t] = normalw[v3].z;
                    }
                    else
                    {
                        // With no normals, a flat normal is computed from the cross product
                        // (v2-v1)×(v3-v1) and shared by all three vertices. For cube face 0,1,2,3,
                        // v2-v1=(0,0,-1) and v3-v1=(-1,0,-1) give (0,1,0), pointing out of the
                        // y=+0.5 side. A degenerate triangle gives len 0 and NaN components.
                        float nx1, ny1, nz1, nx2, ny2, nz2, nx, ny, nz, len;

                        nx1 = vertexw[v2].wx - vertexw[v1].wx; ny1 = vertexw[v2].wy - vertexw[v1].wy; nz1 = vertexw[v2].wz - vertexw[v1].wz;
                        nx2 = vertexw[v3].wx - vertexw[v1].wx; ny2 = vertexw[v3].wy - vertexw[v1].wy; nz2 = vertexw[v3].wz - vertexw[v1].wz;
                        nx = ny1 * nz2 - nz1 * ny2;
                        ny = nz1 * nx2 - nx1 * nz2;
                        nz = nx1 * ny2 - ny1 * nx2;
                        len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);

                        nx /= len;
                        ny /= len;
                        nz /= len;

                        buf[nn + 3] = nx;
                        buf[nn + 4] = ny;
                        buf[nn + 5] = nz;

                        buf[nn + 9 + s] = nx;
                        buf[nn + 10 + s] = ny;
                        buf[nn + 11 + s] = nz;

                        buf[nn + 15 + t] = nx;
                        buf[nn + 16 + t] = ny;
                        buf[nn + 17 + t] = nz;
                    }

                    // texture code

                    if (tmode)
                    {
                        // Per-vertex s,t come from the shape tables, then go through the seam wrap
                        // and pole/tip averaging. One vertex's s becomes the mean of the other
                        // two: the first vertex in the first 20 faces of a sphere or hemisphere,
                        // the second in a sphere's last 20, the third for cones and disks. For
                        // example, 0.15 and 0.2 give 0.175.
                        if (vertex_s != null)
                        {
                            buf[nn + 6] = vertex_s[v1];
                            buf[nn + 7] = vertex_t[v1];
                            buf[nn + 12 + s] = vertex_s[v2];
                            buf[nn + 13 + s] = vertex_t[v2];
                            buf[nn + 18 + t] = vertex_s[v3];
                            buf[nn + 19 + t] = vertex_t[v3];

                            // faces crossing the texture seam get their low s coords wrapped past 1
                            if (buf[nn + 6] >= 0f && buf[nn + 6] < 0.25f)
                                if ((buf[nn + 12 + s] > 0.5f && buf[nn + 12 + s] < 1f) || (buf[nn + 18 + t] > 0.5f && buf[nn + 18 + t] < 1f))
                                    buf[nn + 6] += 1f;
                            // Any s in [0,0.25) is raised by 1 when another vertex of the triangle
                            // has s strictly between 0.5 and 1. In the sphere's closing cap
                            // triangle (pole, ring point 19, ring point 0), s is 0, 0.95 and 0, so
                            // both zeros become 1.0 and averaging then sets the pole to 0.975.
                            // Exactly 1 does not count, so the square's s values 1 and 0 stay as
                            // they are.
                            if (buf[nn + 12 + s] >= 0f && buf[nn + 12 + s] < 0.25f)
                                if ((buf[nn + 6] > 0.5f && buf[nn + 6] < 1f) || (buf[nn + 18 + t] > 0.5f && buf[nn + 18 + t] < 1f))
                                    buf[nn + 12 + s] += 1f;
                            // The checks run in order on already updated values; a coordinate
                            // raised to 1 or more no longer counts as high for the later checks.
                            if (buf[nn + 18 + t] >= 0f && buf[nn + 18 + t] < 0.25f)
                                if ((buf[nn + 6] > 0.5f && buf[nn + 6] < 1f) || (buf[nn + 12 + s] > 0.5f && buf[nn + 12 + s] < 1f))
                                    buf[nn + 18 + t] += 1f;

                            // pole and tip vertices take the mean s of their face
                            if (((type & Shape.SHAPETYPE_MASK) == Types.SPHERE || (type & Shape.SHAPETYPE_MASK) == Types.HEMISPHERE) && i < 20)
                                buf[nn + 6] = (buf[nn + 12 + s] + buf[nn + 18 + t]) / 2f;
                            else if ((type & Shape.SHAPETYPE_MASK) == Types.SPHERE && i > num1 - 1 - 20)
                                buf[nn + 12 + s] = (buf[nn + 6] + buf[nn + 18 + t]) / 2f;
                            else if ((type & Shape.SHAPETYPE_MASK) == Types.CONE || (type & Shape.SHAPETYPE_MASK) == Types.DISK)
                                buf[nn + 18 + t] = (buf[nn + 6] + buf[nn + 12 + s]) / 2f;
                        }
                        else
                        {
                            // projective texturing: model coordinates mapped through the texture matrix

                            buf[nn + 6] = (vertexl[v1].lx * sctmi[0] + vertexl[v1].ly * sctmi[4] + vertexl[v1].lz * sctmi[8] + vertexl[v1].lt * sctmi[12]) % 1f;
                            // These six lines map model positions through sctmi, which is the
                            // identity here, so s becomes lx % 1 and t becomes ly % 1. The C#
                            // remainder keeps the sign of its left operand: 1.25 gives 0.25, while
                            // -0.5 stays -0.5.
                            buf[nn + 7] = (vertexl[v1].lx * sctmi[1] + vertexl[v1].ly * sctmi[5] + vertexl[v1].lz * sctmi[9] + vertexl[v1].lt * sctmi[13]) % 1f;

                            buf[nn + 12 + s] = (vertexl[v2].lx * sctmi[0] + vertexl[v2].ly * sctmi[4] + vertexl[v2].lz * sctmi[8] + vertexl[v2].lt * sctmi[12]) % 1f;
                            buf[nn + 13 + s] = (vertexl[v2].lx * sctmi[1] + vertexl[v2].ly * sctmi[5] + vertexl[v2].lz * sctmi[9] + vertexl[v2].lt * sctmi[13]) % 1f;

                            buf[nn + 18 + t] = (vertexl[v3].lx * sctmi[0] + vertexl[v3].ly * sctmi[4] + vertexl[v3].lz * sctmi[8] + vertexl[v3].lt * sctmi[12]) % 1f;
                            buf[nn + 19 + t] = (vertexl[v3].lx * sctmi[1] + vertexl[v3].ly * sctmi[5] + vertexl[v3].lz * sctmi[9] + vertexl[v3].lt * sctmi[13]) % 1f;
                        }

                        // Every texture pair, from either branch, then goes through the curshd
                        // corner mapping; with the default corners it comes out unchanged.
                        textxform(ref buf[nn + 6], ref buf[nn + 7]);
                        textxform(ref buf[nn + 12 + s], ref buf[nn + 13 + s]);
                        textxform(ref buf[nn + 18 + t], ref buf[nn + 19 + t]);
                    }

                    // Advance 18 floats (24 with texture) and slide the fan: the next triangle
                    // reuses v1 and the current v3.
                    nn += (18 + u);
                    v2 = v3;
                }
            }

            // Trim the 64000-float scratch array to the floats actually written; a face list that
            // writes past the scratch array throws IndexOutOfRangeException before this point.
            nbuf = new float[nn];
            for (p = 0; p < nn; ++p)
                nbuf[p] = buf[p];

            return nbuf;
        }

        /// <summary>
        /// Scales a vector to unit length in place; a zero vector gives 0/0 and so NaN components.
        /// </summary>
        void Normalize(ref float nx, ref float ny, ref float nz)
        {
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);

            nx /= len;
            ny /= len;
            nz /= len;
        }

        void textxform(ref float u, ref float v)
        {
            float oldu, oldv;

            // Both outputs must be computed from the original pair, so the pair is saved before u
            // is overwritten.
            oldu = u;
            oldv = v;

            u = bilerp(oldu, oldv, curshd.s1, curshd.s2, curshd.s3, curshd.s4);
            v = bilerp(oldu, oldv, curshd.t1, curshd.t2, curshd.t3, curshd.t4);
        }

        /// <summary>
        /// Bilinear interpolation over corners x1 at (0,0), x2 at (1,0), x3 at (0,1) and x4 at
        /// (1,1). With the default s corners 0,1,0,1 and (uu,vv)=(0.3,0.8): a=0.3, b=0.3, r=0.3, so
        /// s is unchanged. The t corners 0,0,1,1 give a=0, b=1, r=0.8.
        /// </summary>
        float bilerp(float uu, float vv, float x1, float x2, float x3, float x4)
        {
            float a, b, r;

            a = x1 + uu * (x2 - x1);
            b = x3 + uu * (x4 - x3);
            r = a + vv * (b - a);

            return r;
        }

        public float[] getBuf(int type)
        {
            // Looks up the cached array for a type code masked with SHAPETYPE_MASK2; the textured
            // cases match only if TEXTURE_CODE survives that mask. The same array instance is
            // returned on every call, so a caller that writes into it changes it for all later
            // users. Unmatched codes return null.
            switch (type & Shape.SHAPETYPE_MASK2)
            {
                case (Types.SQUARE):
                    return square_buf;
                case (Types.SPHERE):
                    return sphere_buf;
                case (Types.RSPHERE):
                    return rsphere_buf;
                case (Types.CYLINDER):
                    return cyl_buf;
                // The circle has no textured variant and uses the five-float x,y,r,g,b layout
                // instead of triangles.
                case (Types.CIRCLE):
                    return circle_buf;
                case (Types.CONE):
                    return cone_buf;
                case (Types.DISK):
                    return disk_buf;
                case (Types.CUBE):
                    return cube_buf;
                case (Types.HEMISPHERE):
                    return hemis_buf;
                case (Types.HEMISPHERE2):
                    return hemis2_buf;
                case (Types.SQUARE | Types.TEXTURE_CODE):
                    return square_buf_tex;
                case (Types.SPHERE | Types.TEXTURE_CODE):
                    return sphere_buf_tex;
                case (Types.RSPHERE | Types.TEXTURE_CODE):
                    return rsphere_buf_tex;
                case (Types.CYLINDER | Types.TEXTURE_CODE):
                    return cyl_buf_tex;
                case (Types.CONE | Types.TEXTURE_CODE):
                    return cone_buf_tex;
                case (Types.DISK | Types.TEXTURE_CODE):
                    return disk_buf_tex;
                case (Types.CUBE | Types.TEXTURE_CODE):
                    return cube_buf_tex;
                case (Types.HEMISPHERE | Types.TEXTURE_CODE):
                    return hemis_buf_tex;
                case (Types.HEMISPHERE2 | Types.TEXTURE_CODE):
                    return hemis2_buf_tex;
            }

            return null;
        }

        static ShapeWorker instance = null;
        /// <summary>
        /// Creates the single instance on the first call, which runs every init and build step in
        /// the constructor; later calls return that same object.
        /// </summary>
        static public ShapeWorker Instance()
        {
            if (instance == null)
                instance = new ShapeWorker();
            return instance;
        }
    }
}
