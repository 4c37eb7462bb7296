/*
 * These tests check the asset pack loader against packs built by AssetPackWriter. The shipped file
 * must match the writer's Shipped() bytes exactly and must expose every bone, part, texture,
 * sprite, audio loop and bomb submesh tag listed here. Cut, altered or missing files must throw,
 * with the path in the message. OppressorAssetPack keeps what it loaded in static members, so a
 * test that loads another pack loads the shipped one again afterwards. The "game" collection keeps
 * these tests from running in parallel with other tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using OppressorMk2.Assets;
using OppressorMk2.Content;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class AssetPackTests
    {
        /// <summary>
        /// The pack is read from the folder that holds OppressorAssetPack's assembly, so the file
        /// has to sit beside the built assembly.
        /// </summary>
        private static readonly string ShippedPath = Path.Combine(Path.GetDirectoryName(typeof(OppressorAssetPack).Assembly.Location), "OppressorAssets.opak");

        [Fact]
        public void ShippedPackHoldsEveryNameThePluginLooksUp()
        {
            // The shipped file is the writer's Shipped() layout, byte for byte.
            Assert.Equal(AssetPackWriter.Shipped().ToBytes(), File.ReadAllBytes(ShippedPath));
            OppressorAssetPack.Load(ShippedPath);

            var bones = OppressorAssetPack.BikeBones;
            Assert.Equal("chassis", bones[0].Name);
            // The first bone is the root, and a parent index of -1 marks that it has no parent.
            Assert.Equal(-1, bones[0].ParentIndex);
            string[] boneNames =
            {
                "chassis", "handlebars", "seat_f", "hbgrip_l", "hbgrip_r", "weapon_1a", "weapon_1b", "weapon_2a", "weapon_2b",
                "countermeasure", "extendable_lf", "extendable_rf", "extendable_lr", "extendable_rr", "nozzles_f", "nozzles_r",
                "thrust", "exhaust", "exhaust_3", "exhaust_4", "exhaust_5", "exhaust_6"
            };
            foreach (string name in boneNames) Assert.Contains(name, bones.Select(b => b.Name));

            var parts = OppressorAssetPack.BikeParts;
            Assert.Equal(new[] { "paint_primary", "paint_secondary", "trim_dark", "emissive_thruster", "glass" }, parts.Select(p => p.MaterialTag));
            foreach (var part in parts) Assert.Equal(24, part.Mesh.vertexCount);
            // The material array must have one entry per part, so with the five shipped parts it
            // holds five materials.
            Assert.Equal(parts.Count, OppressorAssetPack.CreateBikeMaterialArray(OppressorLiveries.Get(0), Color.white).Length);

            var keys = new[] { "icon_survivor", "icon_passive", "icon_primary", "icon_secondary", "icon_utility", "icon_special_c4", "icon_special_orbital" }
                .Concat(OppressorLiveries.All.Select(l => l.IconKey));
            foreach (string key in keys)
            {
                // Assert.True uses the Unity object's implicit bool, so a null or destroyed
                // texture fails the check just as a missing one would.
                Assert.True(OppressorAssetPack.Textures[key]);
                Assert.True(OppressorAssetPack.Sprites.TryGetValue(key, out Sprite sprite) && sprite, key);
            }
            foreach (string key in new[] { "loop_turbine_hover", "loop_turbine_jet" })
                Assert.True(OppressorAssetPack.AudioLoops.TryGetValue(key, out var clip) && clip, key);

            Assert.Equal(new[] { "c4_body", "c4_tape", "c4_led" }, OppressorAssetPack.StickyBombSubmeshTags);
            Assert.Equal(3, OppressorAssetPack.StickyBombMesh.subMeshCount);
            Assert.Equal(3, OppressorAssetPack.CreateStickyBombMaterials().Length);
        }

        [Fact]
        public void BadPacksFailNamingThePath()
        {
            // This smallest useful pack has one entry of each kind: bone, part, texture, audio and
            // bomb box. Cutting it anywhere lands inside some section or header.
            byte[] good = new AssetPackWriter()
                .AddBone("chassis", null, new Vector3(0f, 0f, 0f))
                .AddPart("paint_primary", "chassis", new Vector3(0f, 0f, 0f), new Vector3(1f, 1f, 1f))
                .AddTexture("icon_survivor", 2, 2, new Color32(1, 2, 3, 255))
                .AddAudio("loop_turbine_hover", 2, 8000, new[] { 0f, 0.5f, -0.5f, 1f }, false)
                .AddBombBox("c4_led", new Vector3(0f, 0f, 0f), new Vector3(1f, 1f, 1f))
                .ToBytes();
            // A GUID names the folder, so repeated or concurrent runs never share files, and the
            // finally block removes the folder recursively.
            string dir = Path.Combine(Path.GetTempPath(), "opak-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "small.opak");
                File.WriteAllBytes(path, good);
                OppressorAssetPack.Load(path);
                Assert.Single(OppressorAssetPack.BikeBones);
                Assert.Equal(new[] { "c4_led" }, OppressorAssetPack.StickyBombSubmeshTags);

                // Every cut fails, and a failed load keeps what the last good one read.
                for (int length = 0; length < good.Length; length++)
                {
                    File.WriteAllBytes(path, good.Take(length).ToArray());
                    // Lengths run from 0 to good.Length - 1. Both an empty file and one missing
                    // only its last byte must be rejected, and each error must name the path.
                    Assert.Contains(path, Assert.Throws<InvalidDataException>(() => OppressorAssetPack.Load(path)).Message);
                }
                Assert.Single(OppressorAssetPack.BikeBones);

                byte[] wrongMagic = (byte[])good.Clone();
                // Changing only the first byte must fail the magic check, and the message must say
                // "magic" as well as give the path.
                wrongMagic[0] = (byte)'X';
                File.WriteAllBytes(path, wrongMagic);
                var error = Assert.Throws<InvalidDataException>(() => OppressorAssetPack.Load(path));
                Assert.Contains(path, error.Message);
                Assert.Contains("magic", error.Message);

                byte[] wrongVersion = (byte[])good.Clone();
                // Setting byte 4 to 2 is expected to be rejected; only the path is checked in that
                // message.
                wrongVersion[4] = 2;
                File.WriteAllBytes(path, wrongVersion);
                Assert.Contains(path, Assert.Throws<InvalidDataException>(() => OppressorAssetPack.Load(path)).Message);

                string missing = Path.Combine(dir, "missing.opak");
                // A missing file raises FileNotFoundException rather than InvalidDataException,
                // and it too must name the path.
                Assert.Contains(missing, Assert.Throws<FileNotFoundException>(() => OppressorAssetPack.Load(missing)).Message);
            }
            finally
            {
                // The plugin's live objects expect the shipped parts.
                OppressorAssetPack.Load(ShippedPath);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LiveryPaintsPartsByTag()
        {
            var crimson = OppressorLiveries.All.First(l => l.Id == "metallic_crimson");
            // The rider livery is the first one with UseRiderAccent, and its accent comes from
            // roster entry 3.
            var riderLivery = OppressorLiveries.All.First(l => l.UseRiderAccent);
            Color accent = OppressorRiderRoster.Get(3).AccentColor;
            var mat = new Material(OppressorAssetPack.HopooShader);

            OppressorAssetPack.ApplyLiveryToMaterial(mat, "paint_primary", crimson, accent);
            Assert.Equal(crimson.PrimaryColor, mat.GetColor("_Color"));
            Assert.Equal(crimson.Smoothness, mat.GetFloat("_Smoothness"));
            OppressorAssetPack.ApplyLiveryToMaterial(mat, "paint_primary", riderLivery, accent);
            // With UseRiderAccent the primary paint takes the rider's accent instead of the
            // livery's PrimaryColor. The next assert makes sure the two differ, so the check
            // cannot pass by coincidence.
            Assert.Equal(accent, mat.GetColor("_Color"));
            Assert.NotEqual(riderLivery.PrimaryColor, accent);

            OppressorAssetPack.ApplyLiveryToMaterial(mat, "paint_secondary", crimson, accent);
            Assert.Equal(crimson.SecondaryColor, mat.GetColor("_Color"));
            OppressorAssetPack.ApplyLiveryToMaterial(mat, "emissive_thruster", crimson, accent);
            // The thruster tag writes its glow to _EmColor, not _Color.
            Assert.Equal(crimson.ThrusterGlowColor, mat.GetColor("_EmColor"));

            // The shipped pack is loaded again so that materials[0] is the paint_primary part,
            // matching the shipped part order asserted in the first test.
            OppressorAssetPack.Load(ShippedPath);
            var materials = OppressorAssetPack.CreateBikeMaterialArray(riderLivery, accent);
            Assert.Equal(accent, materials[0].GetColor("_Color"));
        }
    }
}
