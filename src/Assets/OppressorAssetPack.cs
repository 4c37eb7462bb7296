/*
 * Parses a binary asset pack into the bike's skeleton and skinned mesh parts, textures with
 * matching sprites, audio loops and the sticky bomb mesh, and builds the lit materials that paint
 * them. Load reads the whole file into memory. ReadPack then walks its sections in fixed order:
 * header, bones, mesh parts, textures, audio, then the sticky bomb. It checks every count, index
 * and size against the bytes that remain, and assigns the static fields only after the last byte
 * is accounted for. The material builders read those fields, so they return empty arrays before
 * any pack has loaded; shaders are looked up on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OppressorMk2.Content;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace OppressorMk2.Assets
{
    /// <summary>
    /// The bike's art, read from the binary asset pack that ships beside the plugin (layout in the
    /// README). Load parses everything before swapping it in, so a bad pack leaves the previous
    /// content untouched, and a second Load replaces the first.
    /// </summary>
    public static class OppressorAssetPack
    {
        /// <summary>
        /// The first four bytes of the file must equal these ASCII bytes.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("OPAK");
        private const int FormatVersion = 1;

        /// <summary>
        /// Empty rather than null before any load, so readers can enumerate safely. StickyBombMesh
        /// stays null until a load succeeds.
        /// </summary>
        private static IReadOnlyList<BikeBoneDef> _bikeBones = Array.Empty<BikeBoneDef>();
        private static IReadOnlyList<BikeMeshPart> _bikeParts = Array.Empty<BikeMeshPart>();
        private static IReadOnlyDictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        private static IReadOnlyDictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        private static IReadOnlyDictionary<string, AudioClip> _audioLoops = new Dictionary<string, AudioClip>();
        private static IReadOnlyList<string> _stickyBombSubmeshTags = Array.Empty<string>();
        private static Shader _hopooShader;
        private static Shader _particleUnlitShader;

        public static IReadOnlyList<BikeBoneDef> BikeBones => _bikeBones;
        /// <summary>Each mesh's bone weights index <see cref="BikeBones"/>.</summary>
        public static IReadOnlyList<BikeMeshPart> BikeParts => _bikeParts;
        public static IReadOnlyDictionary<string, Texture2D> Textures => _textures;
        /// <summary>One sprite per texture, under the same key.</summary>
        public static IReadOnlyDictionary<string, Sprite> Sprites => _sprites;
        public static IReadOnlyDictionary<string, AudioClip> AudioLoops => _audioLoops;
        public static Mesh StickyBombMesh { get; private set; }
        /// <summary>One tag per submesh of <see cref="StickyBombMesh"/>, in submesh order.</summary>
        public static IReadOnlyList<string> StickyBombSubmeshTags => _stickyBombSubmeshTags;

        /// <summary>
        /// The game's lit shader (the one with _EmColor/_EmPower), looked up once it is first needed
        /// because the game's assets may not be ready when the pack loads.
        /// </summary>
        public static Shader HopooShader
        {
            get
            {
                // The Addressables key is tried first, then Shader.Find by name. Unity's
                // truthiness check repeats the lookup while the result is missing.
                if (!_hopooShader) _hopooShader = FindShader("RoR2/Base/Shaders/HGStandard.shader", "Standard");
                return _hopooShader;
            }
        }

        /// <summary>
        /// The engine's unlit particle shader: the callers set its _Color, _Mode and blend
        /// properties. Falls back to the lit shader when the build lacks it.
        /// </summary>
        public static Shader ParticleUnlitShader
        {
            get
            {
                if (!_particleUnlitShader) _particleUnlitShader = FindShader(null, "Particles/Standard Unlit");
                // The fallback is not cached, so the unlit shader is looked up again on every get
                // until one is found.
                if (!_particleUnlitShader) return HopooShader;
                return _particleUnlitShader;
            }
        }

        private static Shader FindShader(string addressKey, string shaderName)
        {
            // A null key skips Addressables and goes straight to Shader.Find.
            Shader shader = addressKey != null ? Addressables.LoadAssetAsync<Shader>(addressKey).WaitForCompletion() : null;
            return shader ? shader : Shader.Find(shaderName);
        }

        /// <summary>
        /// Reads the pack at <paramref name="path"/>. Throws FileNotFoundException for a missing
        /// file and InvalidDataException for a bad or truncated one; both messages name the path.
        /// </summary>
        public static void Load(string path)
        {
            // Checked outside the try block: FileNotFoundException is an IOException, so inside it
            // would be rewrapped as InvalidDataException.
            if (!File.Exists(path)) throw new FileNotFoundException($"Asset pack not found: {path}", path);
            try
            {
                // The whole file is read into memory, so stream Length and Position are exact for
                // the remaining-byte checks in ReadCount and ReadExactly.
                using (var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)), Encoding.UTF8))
                {
                    ReadPack(reader);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                throw new InvalidDataException($"Asset pack {path} could not be read: {e.Message}", e);
            }
        }

        private static void ReadPack(BinaryReader r)
        {
            // ReadBytes returns fewer bytes at the end of the stream, so the length check also
            // catches a file shorter than four bytes.
            byte[] magic = r.ReadBytes(Magic.Length);
            if (magic.Length != Magic.Length || magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3])
                throw new InvalidDataException("not an asset pack (bad magic)");
            int version = r.ReadInt32();
            if (version != FormatVersion) throw new InvalidDataException($"unsupported version {version} (expected {FormatVersion})");

            // Each bone takes at least 112 bytes: a 4-byte name length, a 4-byte parent index, 40
            // bytes for position, rotation and scale (ten floats), and a 64-byte matrix. Ten bones
            // therefore need at least 1120 bytes left.
            var bones = new BikeBoneDef[ReadCount(r, 4 + 4 + 40 + 64)];
            var bindPoses = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = new BikeBoneDef { Name = ReadString(r), ParentIndex = r.ReadInt32() };
                // -1 marks a root bone. The check is against the total count, so a parent may
                // appear later in the list.
                if (bone.ParentIndex < -1 || bone.ParentIndex >= bones.Length) throw new InvalidDataException($"bone {bone.Name} has parent index {bone.ParentIndex} out of range");
                bone.LocalPosition = ReadVector3(r);
                bone.LocalRotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                bone.LocalScale = ReadVector3(r);
                // The bind pose is stored row by row, sixteen floats.
                for (int row = 0; row < 4; row++)
                    for (int col = 0; col < 4; col++)
                        bone.BindPose[row, col] = r.ReadSingle();
                // Every mesh part shares this one bind-pose array, in bone order.
                bindPoses[i] = bone.BindPose;
                bones[i] = bone;
            }

            // At least 13 bytes per part: tag length, vertex count, normals flag and index count.
            // Each part stores its tag, vertices (plus optional normals), triangle indices, then
            // one bone weight block per vertex.
            var parts = new BikeMeshPart[ReadCount(r, 4 + 4 + 1 + 4)];
            for (int i = 0; i < parts.Length; i++)
            {
                string tag = ReadString(r);
                var mesh = new Mesh { name = "mdlOppressor_" + tag };
                int vertexCount = ReadVertices(r, mesh, out bool hasNormals);
                mesh.triangles = ReadIndices(r, vertexCount);
                // Normals are recalculated only after the triangles are set, because they depend
                // on them.
                if (!hasNormals) mesh.RecalculateNormals();
                var weights = new BoneWeight[vertexCount];
                for (int v = 0; v < vertexCount; v++)
                {
                    // Each vertex has four bone index and weight pairs, 32 bytes in all. Indices
                    // are range-checked, but the weights are taken as stored.
                    weights[v] = new BoneWeight
                    {
                        boneIndex0 = ReadBoneIndex(r, bones.Length), weight0 = r.ReadSingle(),
                        boneIndex1 = ReadBoneIndex(r, bones.Length), weight1 = r.ReadSingle(),
                        boneIndex2 = ReadBoneIndex(r, bones.Length), weight2 = r.ReadSingle(),
                        boneIndex3 = ReadBoneIndex(r, bones.Length), weight3 = r.ReadSingle()
                    };
                }
                mesh.boneWeights = weights;
                mesh.bindposes = bindPoses;
                parts[i] = new BikeMeshPart { MaterialTag = tag, Mesh = mesh };
            }

            var textures = new Dictionary<string, Texture2D>();
            var sprites = new Dictionary<string, Sprite>();
            // At least 12 bytes per texture: key length, width and height.
            int textureCount = ReadCount(r, 4 + 4 + 4);
            for (int i = 0; i < textureCount; i++)
            {
                string key = ReadUniqueKey(r, textures);
                int w = r.ReadInt32(), h = r.ReadInt32();
                if (w <= 0 || h <= 0) throw new InvalidDataException($"texture {key} has size {w}x{h}");
                // Multiplied as long so a huge size cannot overflow: 40000 by 40000 by 4 is 6.4
                // billion, beyond int. Such a size then fails the remaining-bytes check instead of
                // wrapping around.
                byte[] rgba = ReadExactly(r, (long)w * h * 4);
                var pixels = new Color32[w * h];
                for (int p = 0; p < pixels.Length; p++)
                    pixels[p] = new Color32(rgba[p * 4], rgba[p * 4 + 1], rgba[p * 4 + 2], rgba[p * 4 + 3]);
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = key };
                tex.SetPixels32(pixels);
                tex.Apply();
                textures.Add(key, tex);
                // The sprite covers the whole texture with a centred pivot at 100 pixels per unit,
                // so a 200 by 100 texture is 2 by 1 units.
                sprites.Add(key, Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f));
            }

            var audioLoops = new Dictionary<string, AudioClip>();
            // At least 17 bytes per clip: key length, channels, frequency, frame count and a
            // one-byte format.
            int audioCount = ReadCount(r, 4 + 4 + 4 + 4 + 1);
            for (int i = 0; i < audioCount; i++)
            {
                string key = ReadUniqueKey(r, audioLoops);
                int channels = r.ReadInt32(), frequency = r.ReadInt32(), frames = r.ReadInt32();
                byte format = r.ReadByte();
                if (channels <= 0 || frequency <= 0 || frames <= 0 || format > 1)
                    throw new InvalidDataException($"audio {key} has channels {channels}, frequency {frequency}, frames {frames}, format {format}");
                // Format 0 stores 4-byte floats and format 1 stores 2-byte integers, interleaved
                // by channel. For example, 44100 frames of stereo in format 1 take 44100 × 2 × 2 =
                // 176400 bytes.
                byte[] raw = ReadExactly(r, (long)frames * channels * (format == 0 ? 4 : 2));
                var samples = new float[frames * channels];
                for (int s = 0; s < samples.Length; s++)
                    samples[s] = format == 0 ? BitConverter.ToSingle(raw, s * 4) : BitConverter.ToInt16(raw, s * 2) / 32768f;
                var clip = AudioClip.Create(key, frames, channels, frequency, false);
                clip.SetData(samples, 0);
                audioLoops.Add(key, clip);
            }

            // The bomb mesh stores its vertices once, then one tag and index list per submesh.
            var bombMesh = new Mesh { name = "mdlOppressorStickyBomb" };
            int bombVertexCount = ReadVertices(r, bombMesh, out bool bombHasNormals);
            // At least 8 bytes per submesh: tag length and index count.
            var bombTags = new string[ReadCount(r, 4 + 4)];
            // The submesh count is set before SetTriangles is called for each index i.
            bombMesh.subMeshCount = bombTags.Length;
            for (int i = 0; i < bombTags.Length; i++)
            {
                bombTags[i] = ReadString(r);
                bombMesh.SetTriangles(ReadIndices(r, bombVertexCount), i);
            }
            if (!bombHasNormals) bombMesh.RecalculateNormals();
            // The bomb mesh must end the file exactly; any trailing bytes reject the whole pack.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("unexpected data after the sticky bomb mesh");

            // Nothing above touched the static fields, so a throw at any earlier point leaves the
            // previously loaded content in place.
            _bikeBones = bones;
            _bikeParts = parts;
            _textures = textures;
            _sprites = sprites;
            _audioLoops = audioLoops;
            StickyBombMesh = bombMesh;
            _stickyBombSubmeshTags = bombTags;
        }

        /// <summary>
        /// Checks a count against the bytes left, so a corrupt count fails as truncation instead
        /// of allocating a huge array.
        /// </summary>
        private static int ReadCount(BinaryReader r, int minBytesEach)
        {
            // A count passes only if count × minBytesEach fits in what remains. For example, 1000
            // parts at 13 bytes each need 13000 bytes left. The offset in the message points back
            // at the count itself.
            int count = r.ReadInt32();
            if (count < 0 || (long)count * minBytesEach > r.BaseStream.Length - r.BaseStream.Position)
                throw new EndOfStreamException($"count {count} at offset {r.BaseStream.Position - 4} runs past the end of the pack (truncated?)");
            return count;
        }

        private static byte[] ReadExactly(BinaryReader r, long length)
        {
            // The cast to int is within range because the remaining length of the in-memory stream
            // bounds it.
            if (length > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException("pack ends inside a block (truncated?)");
            return r.ReadBytes((int)length);
        }

        private static string ReadString(BinaryReader r)
        {
            // Strings are a 4-byte length followed by that many UTF-8 bytes, not BinaryReader's
            // own string format.
            return Encoding.UTF8.GetString(ReadExactly(r, ReadCount(r, 1)));
        }

        private static string ReadUniqueKey<T>(BinaryReader r, Dictionary<string, T> into)
        {
            string key = ReadString(r);
            // Keys are compared with the dictionary's default ordinal comparer, so keys differing
            // only in case are both accepted.
            if (into.ContainsKey(key)) throw new InvalidDataException($"duplicate key {key}");
            return key;
        }

        private static Vector3 ReadVector3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        private static int ReadVertices(BinaryReader r, Mesh mesh, out bool hasNormals)
        {
            // Each vertex is three floats, 12 bytes.
            var vertices = new Vector3[ReadCount(r, 12)];
            for (int i = 0; i < vertices.Length; i++) vertices[i] = ReadVector3(r);
            mesh.vertices = vertices;
            // Any nonzero flag byte means one normal per vertex follows.
            hasNormals = r.ReadByte() != 0;
            if (hasNormals)
            {
                var normals = new Vector3[vertices.Length];
                for (int i = 0; i < normals.Length; i++) normals[i] = ReadVector3(r);
                mesh.normals = normals;
            }
            return vertices.Length;
        }

        private static int[] ReadIndices(BinaryReader r, int vertexCount)
        {
            var indices = new int[ReadCount(r, 4)];
            // Indices form a triangle list, so the count must divide by 3; each index must name an
            // existing vertex.
            if (indices.Length % 3 != 0) throw new InvalidDataException($"index count {indices.Length} is not a multiple of 3");
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = r.ReadInt32();
                if (indices[i] < 0 || indices[i] >= vertexCount) throw new InvalidDataException($"triangle index {indices[i]} out of range");
            }
            return indices;
        }

        private static int ReadBoneIndex(BinaryReader r, int boneCount)
        {
            int index = r.ReadInt32();
            // Must name one of the bones read earlier; indices 0 to boneCount - 1 are accepted.
            if (index < 0 || index >= boneCount) throw new InvalidDataException($"bone weight index {index} out of range");
            return index;
        }

        /// <summary>One new lit material per entry of <see cref="BikeParts"/>, same order, painted for the livery.</summary>
        public static Material[] CreateBikeMaterialArray(OppressorLiveryDef livery, Color riderAccent)
        {
            // Index i paints _bikeParts[i], so the array lines up with the parts' order.
            var materials = new Material[_bikeParts.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = new Material(HopooShader) { name = "matOppressor_" + _bikeParts[i].MaterialTag };
                ApplyLiveryToMaterial(materials[i], _bikeParts[i].MaterialTag, livery, riderAccent);
            }
            return materials;
        }

        /// <summary>
        /// Paints one bike material by its part tag. The rider-accent livery swaps its primary paint
        /// for the rider's accent; an unknown tag is painted like primary paint so new parts still
        /// follow the livery.
        /// </summary>
        public static void ApplyLiveryToMaterial(Material mat, string materialTag, OppressorLiveryDef livery, Color riderAccent)
        {
            // A missing material or livery leaves the material unchanged.
            if (!mat || livery == null) return;
            // Used only by the default case below; secondary paint keeps the livery's own colour
            // even when the rider accent is in use.
            Color primary = livery.UseRiderAccent ? riderAccent : livery.PrimaryColor;
            switch (materialTag)
            {
                case "paint_secondary":
                    SetSurface(mat, livery.SecondaryColor, livery.Smoothness, livery.SpecularStrength, livery.SpecularExponent);
                    break;
                case "trim_dark":
                    // Rubber and bare metal: the same on every livery.
                    SetSurface(mat, new Color(0.07f, 0.075f, 0.085f), 0.3f, 0.25f, 4f);
                    break;
                case "emissive_thruster":
                    // The bike visuals drive _EmColor/_EmPower in flight; this is the resting glow.
                    SetSurface(mat, new Color(0.1f, 0.1f, 0.11f), 0.5f, 0.5f, 8f);
                    mat.SetColor("_EmColor", livery.ThrusterGlowColor);
                    mat.SetFloat("_EmPower", 2f);
                    break;
                case "glass":
                    SetSurface(mat, new Color(0.08f, 0.1f, 0.12f), 0.95f, 1f, 20f);
                    break;
                // Primary paint and any unlisted tag land here.
                default:
                    SetSurface(mat, primary, livery.Smoothness, livery.SpecularStrength, livery.SpecularExponent);
                    break;
            }
        }

        private static void SetSurface(Material mat, Color color, float smoothness, float specularStrength, float specularExponent)
        {
            // Sets the lit shader's surface properties by name; every painting path above goes
            // through here.
            mat.SetColor("_Color", color);
            mat.SetFloat("_Smoothness", smoothness);
            mat.SetFloat("_SpecularStrength", specularStrength);
            mat.SetFloat("_SpecularExponent", specularExponent);
        }

        /// <summary>One material per sticky bomb submesh, same order; the "c4_led" one glows red.</summary>
        public static Material[] CreateStickyBombMaterials()
        {
            // One material per submesh tag, in order. Tags other than "c4_led" and "c4_tape" get
            // the pale default surface.
            var materials = new Material[_stickyBombSubmeshTags.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                string tag = _stickyBombSubmeshTags[i];
                var mat = new Material(HopooShader) { name = "matOppressorC4_" + tag };
                if (tag == "c4_led")
                {
                    SetSurface(mat, new Color(1f, 0.1f, 0.08f), 0.8f, 0.6f, 10f);
                    mat.SetColor("_EmColor", new Color(1f, 0.12f, 0.08f));
                    mat.SetFloat("_EmPower", 1.2f);
                }
                else if (tag == "c4_tape")
                    SetSurface(mat, new Color(0.12f, 0.12f, 0.13f), 0.25f, 0.2f, 3f);
                else
                    SetSurface(mat, new Color(0.78f, 0.74f, 0.62f), 0.15f, 0.1f, 2f);
                materials[i] = mat;
            }
            return materials;
        }
    }
}
