/*
 * Builds a binary asset pack in memory. Callers chain the Add methods to fill private lists, and
 * ToBytes then writes those lists in a fixed order: header, bones, skinned box parts, textures,
 * audio, and one bomb mesh. Save writes that result to disk. Each bone stores its model-space
 * matrix, computed when the bone is added from its parent's matrix, so a parent must be added
 * before its children and a part must name a bone that is already there. Part boxes come from
 * BoxGeometry, are moved into model space with their bone's matrix, and are fully weighted to that
 * bone. Each bone record carries the inverse of its matrix. Shipped chains all of this into the
 * complete placeholder pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OppressorMk2.Content;
using UnityEngine;

namespace OppressorTests
{
    /// <summary>
    /// Writes asset packs in the layout OppressorAssetPack.Load reads (see the README). Tests use
    /// it for small packs; <see cref="Shipped"/> is the source of src/OppressorAssets.opak.
    /// </summary>
    public sealed class AssetPackWriter
    {
        /// <summary>
        /// Parent is an index into _bones, or -1 for a root. World is the row-major 4x4 model-space
        /// matrix: the parent's World times this bone's local TRS, fixed once the bone is added.
        /// </summary>
        private sealed class Bone
        {
            public string Name;
            public int Parent;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public float[] World;
        }

        /// <summary>
        /// For parts, Bone is an index into _bones. For bomb boxes it is -1, because they are
        /// written unskinned in their own mesh.
        /// </summary>
        private sealed class Box
        {
            public string Tag;
            public int Bone;
            public Vector3 Center;
            public Vector3 Size;
        }

        private readonly List<Bone> _bones = new List<Bone>();
        private readonly List<Box> _parts = new List<Box>();
        private readonly List<Box> _bombBoxes = new List<Box>();
        /// <summary>
        /// Rgba always holds W*H*4 bytes, one byte each for r, g, b and a per pixel, in that order.
        /// </summary>
        private readonly List<(string Key, int W, int H, byte[] Rgba)> _textures = new List<(string, int, int, byte[])>();
        /// <summary>
        /// The float array is stored by reference, so changes made to it before ToBytes appear in
        /// the output. Int16 picks 16-bit or float storage per sample.
        /// </summary>
        private readonly List<(string Key, int Channels, int Frequency, float[] Samples, bool Int16)> _audio = new List<(string, int, int, float[], bool)>();

        /// <summary>Adds a bone under <paramref name="parent"/> (null for a root); parents come first.</summary>
        public AssetPackWriter AddBone(string name, string parent, Vector3 localPosition, Quaternion? localRotation = null, Vector3? localScale = null)
        {
            var bone = new Bone
            {
                Name = name,
                Parent = parent == null ? -1 : _bones.FindIndex(b => b.Name == parent),
                Position = localPosition,
                Rotation = localRotation ?? new Quaternion(0f, 0f, 0f, 1f),
                Scale = localScale ?? new Vector3(1f, 1f, 1f)
            };
            // Without this check, an unknown parent name would leave Parent at -1 and the bone
            // would quietly become a root.
            if (parent != null && bone.Parent < 0) throw new ArgumentException("unknown parent bone " + parent);
            float[] local = Trs(bone.Position, bone.Rotation, bone.Scale);
            // The parent's World already maps into model space, so multiplying it by local chains
            // the whole hierarchy. Example with identity rotations: handlebars sits at (0, 0.42,
            // 0.62) under chassis, and hbgrip_l's local (-0.32, 0.02, -0.05) ends up at (-0.32,
            // 0.44, 0.57).
            bone.World = bone.Parent < 0 ? local : Multiply(_bones[bone.Parent].World, local);
            _bones.Add(bone);
            return this;
        }

        /// <summary>A box part fully weighted to <paramref name="bone"/>, centre and size in the bone's space.</summary>
        public AssetPackWriter AddPart(string tag, string bone, Vector3 center, Vector3 size)
        {
            // The bone is resolved to an index now. ToBytes uses that bone's World to move the box
            // into model space and writes the index as the vertex weight's bone.
            int index = _bones.FindIndex(b => b.Name == bone);
            if (index < 0) throw new ArgumentException("unknown bone " + bone);
            _parts.Add(new Box { Tag = tag, Bone = index, Center = center, Size = size });
            return this;
        }

        public AssetPackWriter AddTexture(string key, int width, int height, Color32 fill)
        {
            var rgba = new byte[width * height * 4];
            // Fills every pixel with the same colour. A zero width or height gives an empty array.
            for (int i = 0; i < rgba.Length; i += 4)
            {
                rgba[i] = fill.r;
                rgba[i + 1] = fill.g;
                rgba[i + 2] = fill.b;
                rgba[i + 3] = fill.a;
            }
            _textures.Add((key, width, height, rgba));
            return this;
        }

        /// <summary>Interleaved samples in -1..1, stored as float or 16-bit.</summary>
        public AssetPackWriter AddAudio(string key, int channels, int frequency, float[] samples, bool int16)
        {
            _audio.Add((key, channels, frequency, samples, int16));
            return this;
        }

        /// <summary>Adds one box submesh to the sticky bomb mesh.</summary>
        public AssetPackWriter AddBombBox(string tag, Vector3 center, Vector3 size)
        {
            // Bone is -1 because bomb boxes are never looked up in _bones.
            _bombBoxes.Add(new Box { Tag = tag, Bone = -1, Center = center, Size = size });
            return this;
        }

        public byte[] ToBytes()
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream))
            {
                // The header is the four ASCII bytes followed by format version 1 as a
                // little-endian int32. Every later count is an int32 as well.
                w.Write(Encoding.ASCII.GetBytes("OPAK"));
                w.Write(1);

                w.Write(_bones.Count);
                foreach (var bone in _bones)
                {
                    WriteString(w, bone.Name);
                    w.Write(bone.Parent);
                    WriteVector(w, bone.Position);
                    w.Write(bone.Rotation.x);
                    w.Write(bone.Rotation.y);
                    w.Write(bone.Rotation.z);
                    w.Write(bone.Rotation.w);
                    WriteVector(w, bone.Scale);
                    foreach (float f in InverseAffine(bone.World)) w.Write(f);
                }

                w.Write(_parts.Count);
                foreach (var part in _parts)
                {
                    WriteString(w, part.Tag);
                    // Each part is its own mesh, so its indices start at 0.
                    var (vertices, normals, triangles) = BoxGeometry(part.Center, part.Size, 0);
                    // Box corners are given in the bone's space; the mesh is in model space.
                    float[] world = _bones[part.Bone].World;
                    // Normals use only the 3x3 part of World and are renormalised, because any
                    // scale in World changes their length.
                    WriteVertices(w, Array.ConvertAll(vertices, v => TransformPoint(world, v)), Array.ConvertAll(normals, n => Normalize(TransformDirection(world, n))));
                    WriteIndices(w, triangles);
                    // Each of the 24 vertices gets four (bone index, weight) pairs. The first is
                    // the part's bone with weight 1; the other three are index 0 with weight 0.
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        w.Write(part.Bone);
                        w.Write(1f);
                        for (int k = 0; k < 3; k++)
                        {
                            w.Write(0);
                            w.Write(0f);
                        }
                    }
                }

                w.Write(_textures.Count);
                foreach (var (key, width, height, rgba) in _textures)
                {
                    WriteString(w, key);
                    w.Write(width);
                    w.Write(height);
                    // Pixel bytes have no length prefix. Their count is implied by the width and
                    // height written just before them.
                    w.Write(rgba);
                }

                w.Write(_audio.Count);
                foreach (var (key, channels, frequency, samples, int16) in _audio)
                {
                    WriteString(w, key);
                    w.Write(channels);
                    w.Write(frequency);
                    // The frame count uses integer division, so 2205 mono samples give 2205
                    // frames. A channel count of zero throws DivideByZeroException here.
                    w.Write(samples.Length / channels);
                    w.Write((byte)(int16 ? 1 : 0));
                    foreach (float s in samples)
                    {
                        // Samples are clamped, scaled by 32767 and rounded half to even, so 1
                        // becomes 32767, -1 becomes -32767 and 0.5 becomes 16384.
                        if (int16) w.Write((short)Math.Round(Math.Clamp(s, -1f, 1f) * 32767f));
                        else w.Write(s);
                    }
                }

                // All bomb boxes share one vertex buffer. Each box's firstIndex is the vertex
                // count so far, so the second box's triangles start at 24 and the third's at 48.
                var bombVertices = new List<Vector3>();
                var bombNormals = new List<Vector3>();
                var bombSubmeshes = new List<int[]>();
                foreach (var box in _bombBoxes)
                {
                    var (vertices, normals, triangles) = BoxGeometry(box.Center, box.Size, bombVertices.Count);
                    bombVertices.AddRange(vertices);
                    bombNormals.AddRange(normals);
                    bombSubmeshes.Add(triangles);
                }
                // The bomb section is always written, even when there are no bomb boxes: zero
                // vertices, the normals flag and zero submeshes.
                WriteVertices(w, bombVertices.ToArray(), bombNormals.ToArray());
                w.Write(_bombBoxes.Count);
                for (int i = 0; i < _bombBoxes.Count; i++)
                {
                    WriteString(w, _bombBoxes[i].Tag);
                    WriteIndices(w, bombSubmeshes[i]);
                }
            }
            // Disposing the writer also closes the stream, but MemoryStream.ToArray still returns
            // the contents after closing.
            return stream.ToArray();
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, ToBytes());
        }

        /// <summary>
        /// The shipped pack: every bone, part tag, texture key, audio loop and sticky bomb tag the
        /// plugin looks up, with blank placeholder art. Chassis is the root; +z is forward, +y up.
        /// </summary>
        public static AssetPackWriter Shipped()
        {
            // Most bones hang directly off chassis. The exhaust_3 to exhaust_6 bones sit under the
            // nozzle bones, so their offsets add up; exhaust_3 lands at (-0.28, -0.35, 0.6) in
            // model space.
            var pack = new AssetPackWriter()
                .AddBone("chassis", null, V(0f, 0f, 0f))
                .AddBone("handlebars", "chassis", V(0f, 0.42f, 0.62f))
                .AddBone("hbgrip_l", "handlebars", V(-0.32f, 0.02f, -0.05f))
                .AddBone("hbgrip_r", "handlebars", V(0.32f, 0.02f, -0.05f))
                .AddBone("seat_f", "chassis", V(0f, 0.28f, -0.12f))
                .AddBone("weapon_1a", "chassis", V(-0.22f, -0.05f, 0.95f))
                .AddBone("weapon_1b", "chassis", V(0.22f, -0.05f, 0.95f))
                .AddBone("weapon_2a", "chassis", V(-0.38f, 0.05f, 0.3f))
                .AddBone("weapon_2b", "chassis", V(0.38f, 0.05f, 0.3f))
                .AddBone("countermeasure", "chassis", V(0f, 0.15f, -0.85f))
                .AddBone("extendable_lf", "chassis", V(-0.3f, -0.05f, 0.55f))
                .AddBone("extendable_rf", "chassis", V(0.3f, -0.05f, 0.55f))
                .AddBone("extendable_lr", "chassis", V(-0.3f, -0.05f, -0.6f))
                .AddBone("extendable_rr", "chassis", V(0.3f, -0.05f, -0.6f))
                .AddBone("nozzles_f", "chassis", V(0f, -0.3f, 0.6f))
                .AddBone("nozzles_r", "chassis", V(0f, -0.3f, -0.6f))
                .AddBone("thrust", "chassis", V(0f, -0.07f, -1.21f))
                .AddBone("exhaust", "chassis", V(0f, -0.07f, -1.15f))
                .AddBone("exhaust_3", "nozzles_f", V(-0.28f, -0.05f, 0f))
                .AddBone("exhaust_4", "nozzles_f", V(0.28f, -0.05f, 0f))
                .AddBone("exhaust_5", "nozzles_r", V(-0.28f, -0.05f, 0f))
                .AddBone("exhaust_6", "nozzles_r", V(0.28f, -0.05f, 0f))
                .AddPart("paint_primary", "chassis", V(0f, 0.05f, 0f), V(0.5f, 0.35f, 1.9f))
                .AddPart("paint_secondary", "handlebars", V(0f, -0.05f, 0f), V(0.4f, 0.15f, 0.3f))
                .AddPart("trim_dark", "seat_f", V(0f, 0f, 0f), V(0.3f, 0.08f, 0.5f))
                .AddPart("emissive_thruster", "thrust", V(0f, 0f, 0.1f), V(0.3f, 0.3f, 0.2f))
                .AddPart("glass", "handlebars", V(0f, 0.12f, 0.08f), V(0.35f, 0.2f, 0.04f))
                .AddBombBox("c4_body", V(0f, 0f, 0f), V(0.1f, 0.05f, 0.07f))
                .AddBombBox("c4_tape", V(0f, 0f, -0.015f), V(0.102f, 0.052f, 0.015f))
                .AddBombBox("c4_led", V(0f, 0.027f, 0.03f), V(0.015f, 0.01f, 0.015f));
            // Seven fixed keys plus one per livery. Each becomes a 4x4 opaque grey texture, and
            // duplicate keys are not checked.
            var keys = new List<string> { "icon_survivor", "icon_passive", "icon_primary", "icon_secondary", "icon_utility", "icon_special_c4", "icon_special_orbital" };
            foreach (var livery in OppressorLiveries.All) keys.Add(livery.IconKey);
            foreach (var key in keys) pack.AddTexture(key, 4, 4, new Color32(128, 128, 128, 255));
            // A tenth of a second of mono silence each.
            pack.AddAudio("loop_turbine_hover", 1, 22050, new float[2205], true);
            pack.AddAudio("loop_turbine_jet", 1, 22050, new float[2205], true);
            return pack;
        }

        private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

        private static void WriteString(BinaryWriter w, string s)
        {
            // The prefix counts UTF-8 bytes, not chars, so a two-byte character adds 2 to it.
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        private static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        private static void WriteVertices(BinaryWriter w, Vector3[] vertices, Vector3[] normals)
        {
            w.Write(vertices.Length);
            foreach (var v in vertices) WriteVector(w, v);
            // A byte of 1 marks that normals follow, and this writer always writes them.
            w.Write((byte)1);
            foreach (var n in normals) WriteVector(w, n);
        }

        private static void WriteIndices(BinaryWriter w, int[] indices)
        {
            w.Write(indices.Length);
            foreach (int i in indices) w.Write(i);
        }

        /// <summary>24 vertices (4 per face, flat normals) and 12 triangles facing outward, clockwise seen from outside.</summary>
        private static (Vector3[] Vertices, Vector3[] Normals, int[] Triangles) BoxGeometry(Vector3 c, Vector3 size, int firstIndex)
        {
            // face / 2 picks the normal axis n (faces 0 and 1 are x, 2 and 3 are y, 4 and 5 are
            // z), and even faces point along +n. u and v are the next two axes in cyclic order;
            // for n = x they are y and z.
            var vertices = new Vector3[24];
            var normals = new Vector3[24];
            var triangles = new int[36];
            float[][] axes = { new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f }, new[] { 0f, 0f, 1f } };
            float[] half = { size.x * 0.5f, size.y * 0.5f, size.z * 0.5f };
            for (int face = 0; face < 6; face++)
            {
                int n = face / 2, u = (n + 1) % 3, v = (n + 2) % 3;
                float sign = face % 2 == 0 ? 1f : -1f;
                for (int corner = 0; corner < 4; corner++)
                {
                    var p = new float[3];
                    p[n] = sign * half[n];
                    p[u] = (corner == 0 || corner == 1 ? -1f : 1f) * half[u];
                    p[v] = (corner == 0 || corner == 3 ? -1f : 1f) * half[v];
                    // Each corner is offset from the centre c by plus or minus half the size on
                    // every axis.
                    vertices[face * 4 + corner] = new Vector3(c.x + p[0], c.y + p[1], c.z + p[2]);
                    normals[face * 4 + corner] = new Vector3(axes[n][0] * sign, axes[n][1] * sign, axes[n][2] * sign);
                }
                // Corners run -u-v, -u+v, +u+v, +u-v with u x v = n; the engine's front face has
                // cross(p1 - p0, p2 - p0) along the normal, so +n faces take the reverse order.
                int b = firstIndex + face * 4;
                // For face 0 (+x), the corners run (-y, -z), (-y, +z), (+y, +z), (+y, -z). Their
                // natural winding points along -x, so the order 0, 2, 1 and 0, 3, 2 flips it.
                int[] order = sign > 0 ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++) triangles[face * 6 + k] = b + order[k];
            }
            return (vertices, normals, triangles);
        }

        /// <summary>Row-major 4x4 of translate * rotate * scale.</summary>
        private static float[] Trs(Vector3 t, Quaternion q, Vector3 s)
        {
            // This is the rotation matrix of a unit quaternion, with column j scaled by the jth
            // scale component and the translation in the last column. The identity quaternion
            // gives diag(s.x, s.y, s.z) plus t.
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new[]
            {
                (1f - 2f * (y * y + z * z)) * s.x, 2f * (x * y - z * w) * s.y, 2f * (x * z + y * w) * s.z, t.x,
                2f * (x * y + z * w) * s.x, (1f - 2f * (x * x + z * z)) * s.y, 2f * (y * z - x * w) * s.z, t.y,
                2f * (x * z - y * w) * s.x, 2f * (y * z + x * w) * s.y, (1f - 2f * (x * x + y * y)) * s.z, t.z,
                0f, 0f, 0f, 1f
            };
        }

        private static float[] Multiply(float[] a, float[] b)
        {
            // Computes m[r, c] as the sum over k of a[r, k] * b[k, c]. Because the matrices are
            // row-major and multiply column vectors, Multiply(parent, local) applies local first.
            var m = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        m[r * 4 + c] += a[r * 4 + k] * b[k * 4 + c];
            return m;
        }

        private static float[] InverseAffine(float[] m)
        {
            // Inverts the 3x3 block by adjugate over determinant and maps the translation to
            // -inverse * t. This holds only for affine matrices with a bottom row of 0, 0, 0, 1. A
            // zero scale axis makes det zero, and the divisions then give infinities or NaN.
            float a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], i = m[10];
            float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            var inv = new float[16];
            inv[0] = (e * i - f * h) / det; inv[1] = (c * h - b * i) / det; inv[2] = (b * f - c * e) / det;
            inv[4] = (f * g - d * i) / det; inv[5] = (a * i - c * g) / det; inv[6] = (c * d - a * f) / det;
            inv[8] = (d * h - e * g) / det; inv[9] = (b * g - a * h) / det; inv[10] = (a * e - b * d) / det;
            for (int r = 0; r < 3; r++)
                inv[r * 4 + 3] = -(inv[r * 4] * m[3] + inv[r * 4 + 1] * m[7] + inv[r * 4 + 2] * m[11]);
            inv[15] = 1f;
            return inv;
        }

        private static Vector3 TransformPoint(float[] m, Vector3 p)
        {
            // Applies the full matrix to a point, including the translation column.
            return new Vector3(m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3], m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7], m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);
        }

        private static Vector3 TransformDirection(float[] m, Vector3 d)
        {
            // Leaves out the translation column, so only rotation and scale act on a direction.
            return new Vector3(m[0] * d.x + m[1] * d.y + m[2] * d.z, m[4] * d.x + m[5] * d.y + m[6] * d.z, m[8] * d.x + m[9] * d.y + m[10] * d.z);
        }

        private static Vector3 Normalize(Vector3 v)
        {
            float length = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // A zero-length vector comes back unchanged, which avoids dividing by zero.
            return length > 0f ? new Vector3(v.x / length, v.y / length, v.z / length) : v;
        }
    }
}
