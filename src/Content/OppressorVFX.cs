/*
 * Builds and spawns the visual effects for the bike kit. Init loads vanilla effect prefabs by
 * Addressables key into static properties, falling back to earlier-loaded ones, and copies a decal
 * material for the orbital scorch. The Get...Material methods paint a procedural alpha texture
 * once and cache the resulting particle material in a static field, so later calls reuse it while
 * it exists. The Spawn methods build one-shot effects from these pieces: EffectManager prefabs
 * (networked or local), short-lived GameObjects with burst-only particle systems, shock rings and
 * camera shakes, and on bike death, physics debris and a burning wreck. Init must run before the
 * prefab-based spawns, because each checks its prefab and quietly skips it while it is null.
 */
using OppressorMk2.Assets;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace OppressorMk2.Content
{
    /// <summary>
    /// High-impact VFX for the Oppressor Mk2 kit. Prefers vanilla one-shot effect prefabs loaded through
    /// Addressables so traces, impacts, and explosions stay readable and well-tested in-game.
    /// Missing Addressables resolve to null or a fallback prefab.
    /// </summary>
    public static class OppressorVFX
    {
        /// <summary>
        /// Lazily filled caches for the procedural materials, plus the scorch decal, which only
        /// Init sets. Each stays null until its builder runs, and the decal stays null if its load
        /// fails.
        /// </summary>
        static Material _jetSmokeRibbonMat, _aeroStreakMat, _dustCloudMat, _flareGlareMat, _flareSparkMat, _craterDecalMat;

        /// <summary>Vanilla muzzle flash for the primary gun.</summary>
        public static GameObject MgMuzzleFlashPrefab { get; private set; }
        /// <summary>Vanilla tracer for the primary gun.</summary>
        public static GameObject MgTracerPrefab { get; private set; }
        /// <summary>Vanilla hit spark for the primary gun.</summary>
        public static GameObject MgHitSparkPrefab { get; private set; }
        /// <summary>Missile detonation — small omni blast that pairs with pierce impact.</summary>
        public static GameObject MissileExplosionPrefab { get; private set; }
        /// <summary>Missile shock expander — larger grenade/golem-style blast.</summary>
        public static GameObject MissileShockExplosionPrefab { get; private set; }
        /// <summary>C4 charge detonation — heavy omni blast.</summary>
        public static GameObject C4ExplosionPrefab { get; private set; }
        /// <summary>Drone death burst.</summary>
        public static GameObject DroneDeathExplosionPrefab { get; private set; }
        /// <summary>Orbital ground impact.</summary>
        public static GameObject OrbitalImpactPrefab { get; private set; }
        /// <summary>Orbital nova flash.</summary>
        public static GameObject OrbitalNovaPrefab { get; private set; }
        /// <summary>Spark impact burst.</summary>
        public static GameObject SparkImpactPrefab { get; private set; }

        /// <summary>Attempt to bootstrap every pooled prefab this mod relies on.</summary>
        public static void Init()
        {
            // Each load is synchronous through WaitForCompletion, so Init blocks until every asset
            // resolves; a key whose load throws leaves its property null.
            MgMuzzleFlashPrefab = LoadAddr("RoR2/Base/Commando/MuzzleflashFMJ.prefab");
            MgTracerPrefab = LoadAddr("RoR2/Base/Commando/TracerCommandoDefault.prefab");
            MgHitSparkPrefab = LoadAddr("RoR2/Base/Commando/HitsparkCommando.prefab");

            // Order matters from here on. Later lines fall back to properties assigned above, so
            // C4 must follow the missile blast, and the drone, orbital and spark lines must follow
            // C4 and the hit spark.
            MissileExplosionPrefab = LoadAddr("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            // The shock blast tries a second vanilla key when the first yields null, and stays
            // null if both do.
            MissileShockExplosionPrefab = LoadAddr("RoR2/Base/Commando/OmniExplosionVFXCommandoGrenade.prefab")
                ?? LoadAddr("RoR2/Base/Golem/ExplosionGolem.prefab");
            // Fallback example: if this key fails, C4ExplosionPrefab takes the missile blast. If
            // that also failed, it is null, and SpawnC4Explosion skips the prefab but still plays
            // its ring and shake.
            C4ExplosionPrefab = LoadAddr("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab") ?? MissileExplosionPrefab;
            DroneDeathExplosionPrefab = LoadAddr("RoR2/Base/Common/VFX/OmniExplosionVFXDroneDeath.prefab") ?? C4ExplosionPrefab;
            // Both orbital properties fall back to the C4 blast, so the finale still gets a prefab
            // whenever the C4 chain resolved.
            OrbitalImpactPrefab = LoadAddr("RoR2/Base/Captain/CaptainAirstrikeImpact1.prefab") ?? C4ExplosionPrefab;
            OrbitalNovaPrefab = LoadAddr("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab") ?? C4ExplosionPrefab;
            // Spark impact falls back to the primary gun's hit spark, not to the C4 chain.
            SparkImpactPrefab = LoadAddr("RoR2/Base/Common/VFX/OmniImpactVFX.prefab") ?? MgHitSparkPrefab;

            // beetle slam decal material is cheap insurance for the crater scorch
            try
            {
                // The decal is loaded here rather than through LoadAddr because that helper is
                // typed to GameObject; the surrounding try/catch plays the same role.
                var decal = Addressables.LoadAssetAsync<Material>("RoR2/Base/BeetleGroup/matBeetleGuardSlamDecal.mat").WaitForCompletion();
                // The Unity bool test rejects both a null result and a destroyed object.
                if (decal)
                {
                    // Copying into a new Material keeps the recolour below off the shared vanilla
                    // asset. This copy, or null, is what SpawnOrbitalColumnBlast passes to the
                    // column visual.
                    _craterDecalMat = new Material(decal) { name = "matOppressorOrbitalScorch" };
                    _craterDecalMat.SetColor("_Color", new Color(0.14f, 0.22f, 0.28f, 0.92f));
                }
            }
            catch { /* keep null on fetch failure */ }
        }

        /// <summary>
        /// Returns the loaded prefab, or null when the load throws. Callers only receive the result
        /// object, not the operation handle.
        /// </summary>
        static GameObject LoadAddr(string key)
        {
            try
            {
                AsyncOperationHandle<GameObject> h = Addressables.LoadAssetAsync<GameObject>(key);
                return h.WaitForCompletion();
            }
            catch { return null; }
        }

        // ---- materials (procedural, no external bundle dependency) ----

        /// <summary>
        /// Soft elongated smoke texture for exhaust ribbon quads: vertical core falloff, horizontal
        /// transverse wisps, and coarse noise banding so the stream never reads as a flat rectangle.
        /// </summary>
        public static Material GetJetSmokeRibbonMaterial()
        {
            // Lazy cache. The Unity bool check also treats a destroyed material as missing, so the
            // next call rebuilds it instead of returning a dead object.
            if (_jetSmokeRibbonMat) return _jetSmokeRibbonMat;

            // Rows (v) carry the cross-section falloff and columns (u) carry the tiling bands;
            // Repeat wrap lets the bands tile across long quads.
            const int w = 512, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = "texOppressorSmokeRibbon",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // v runs from 0 on row 0 to 1 on row 127, so along = sin(πv)^1.85 is 0 on both
                // edge rows and 1 in the middle, fading the edges.
                float v = y / (h - 1f);
                float along = Mathf.Pow(Mathf.Sin(v * Mathf.PI), 1.85f);
                // core is a Gaussian centred at v 0.5 with width 0.22, and the two wisps are
                // narrower Gaussians at 0.34 and 0.66. At v 0.5, for example, each wisp is
                // exp(-(0.16/0.12)²) ≈ 0.17.
                float core = Mathf.Exp(-Mathf.Pow((v - 0.5f) / 0.22f, 2f));
                float wispA = Mathf.Exp(-Mathf.Pow((v - 0.34f) / 0.12f, 2f));
                float wispB = Mathf.Exp(-Mathf.Pow((v - 0.66f) / 0.12f, 2f));
                for (int x = 0; x < w; x++)
                {
                    // Dividing by w rather than w-1 keeps u in [0, 2π), so a column 512 would
                    // equal column 0. With only whole-number frequencies below, the pattern is
                    // periodic and the Repeat wrap shows no seam.
                    float u = x / (float)w * Mathf.PI * 2f;
                    // The sin·cos product lies in [-1, 1], so band swings between 0.24 and 1.0 and
                    // breaks the core into coarse lighter and darker stretches.
                    float band = 0.62f + 0.38f * Mathf.Sin(u * 3f + 0.4f) * Mathf.Cos(u * 5f - 0.7f);
                    float w1 = 0.5f + 0.5f * Mathf.Sin(u * 4f + 2.1f);
                    float w2 = 0.5f + 0.5f * Mathf.Cos(u * 6f - 1.3f);
                    // Worked value on the centre row with band, w1 and w2 all at 1: (1 + 0.17·0.48
                    // + 0.17·0.48) · 1 · 0.92 ≈ 1.07, which Clamp01 caps at 1 (byte 255). The 0.92
                    // factor mainly lowers the softer parts.
                    float a = Mathf.Clamp01((core * band + wispA * w1 * 0.48f + wispB * w2 * 0.48f) * along * 0.92f);
                    // RGB stays white, so colour comes entirely from the material _Color and the
                    // particle or trail tint; only alpha carries the shape.
                    px[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(px);
            // Apply(true, false) regenerates the mip chain the texture was created with and leaves
            // the pixels CPU-readable.
            tex.Apply(true, false);

            // DontUnloadUnusedAsset on both texture and material stops
            // Resources.UnloadUnusedAssets from freeing them while only this static field refers
            // to them.
            _jetSmokeRibbonMat = new Material(OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorJetSmokeRibbon",
                mainTexture = tex,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _jetSmokeRibbonMat.SetColor("_Color", Color.white);
            // The blend pair requests ordinary alpha blending, so smoke can darken what it covers.
            // ZWrite 0 stops overlapping puffs from cutting holes in each other.
            _jetSmokeRibbonMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _jetSmokeRibbonMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _jetSmokeRibbonMat.SetInt("_ZWrite", 0);
            // Render queues order the transparent pieces: dust 3040, this smoke 3050, aero streak
            // 3150, flare spark 3200, flare glare 3210. Higher values draw later and sit on top.
            _jetSmokeRibbonMat.renderQueue = 3050;
            return _jetSmokeRibbonMat;
        }

        /// <summary>Additive streak ribbon with alpha falloff on both ends.</summary>
        public static Material GetAeroStreakMaterial()
        {
            // Same lazy-cache pattern as the smoke ribbon; only the profile widths, wave
            // frequencies, anisotropy and blend mode differ.
            if (_aeroStreakMat) return _aeroStreakMat;

            const int w = 512, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = "texOppressorAeroStreak",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 8,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                float v = y / (h - 1f);
                // high-exponent sine => thin white-hot core that vanishes at the tips
                float along = Mathf.Pow(Mathf.Sin(v * Mathf.PI), 1.6f);
                // At width 0.075 the core drops to exp(-4) ≈ 0.018 by v 0.35, far tighter than the
                // smoke ribbon's 0.22. The wisps at 0.28 and 0.72 are thin side lines of width
                // 0.04.
                float core = Mathf.Exp(-Mathf.Pow((v - 0.5f) / 0.075f, 2f));
                float wispA = Mathf.Exp(-Mathf.Pow((v - 0.28f) / 0.04f, 2f));
                float wispB = Mathf.Exp(-Mathf.Pow((v - 0.72f) / 0.04f, 2f));
                for (int x = 0; x < w; x++)
                {
                    float u = x / (float)w * Mathf.PI * 2f;
                    float band = 0.68f + 0.32f * Mathf.Sin(u * 4f + 0.3f) * Mathf.Cos(u * 7f - 0.8f);
                    // w1 and w2 range from -0.1 to 1.0, so a side wisp can subtract slightly from
                    // the sum; Clamp01 below keeps alpha non-negative.
                    float w1 = 0.45f + 0.55f * Mathf.Sin(u * 5f + 1.7f);
                    float w2 = 0.45f + 0.55f * Mathf.Sin(u * 6f + 3.2f);
                    // There is no extra scale factor here, unlike the smoke ribbon, so the core
                    // reaches full alpha wherever band is near 1 and drops to 0.36 where band is
                    // lowest.
                    float a = Mathf.Clamp01((core * band + wispA * w1 * 0.6f + wispB * w2 * 0.6f) * along);
                    pixels[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, false);

            _aeroStreakMat = new Material(OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorAeroStreak",
                mainTexture = tex,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _aeroStreakMat.SetColor("_Color", Color.white);
            _aeroStreakMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // DstBlend One makes this additive: it only brightens what lies behind it, so the draw
            // order among additive glows does not change the result.
            _aeroStreakMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _aeroStreakMat.SetInt("_ZWrite", 0);
            _aeroStreakMat.renderQueue = 3150;
            return _aeroStreakMat;
        }

        /// <summary>Soft warm dust puff for burner wash-down, engine bursts, and exhaust plumes.</summary>
        public static Material GetDustCloudMaterial()
        {
            // Same lazy cache; this builder is shared by the dust bursts, side-jet smoke, ground
            // wash and wreck plume.
            if (_dustCloudMat) return _dustCloudMat;

            // A square sprite with Clamp wrap; together with the radial envelope below, this keeps
            // puffs from bleeding at their edges.
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "texOppressorDustCloud",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };

            // Six overlapping soft blobs in the [-1, 1] square. blobs, blobRadius and blobWeight
            // are parallel arrays and must stay the same length.
            Vector2[] blobs =
            {
                new Vector2(0.00f, 0.00f),
                new Vector2(-0.24f, 0.12f),
                new Vector2(0.25f, 0.10f),
                new Vector2(-0.14f, -0.22f),
                new Vector2(0.20f, -0.18f),
                new Vector2(0.02f, 0.26f)
            };
            float[] blobRadius = { 0.48f, 0.34f, 0.35f, 0.33f, 0.32f, 0.30f };
            float[] blobWeight = { 0.72f, 0.56f, 0.56f, 0.52f, 0.50f, 0.48f };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                // py maps row 0 to -1 and row 127 to +1; with Unity's bottom-up pixel order, that
                // is the bottom and the top of the sprite.
                float py = (y / (float)(size - 1)) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float px = (x / (float)(size - 1)) * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    // envelope is 1 at the centre, falls to 0 at r 0.96 and stays 0 beyond, so the
                    // square's corners are transparent whatever the blobs add.
                    float envelope = Mathf.Clamp01(1f - Mathf.Pow(r / 0.96f, 2.2f));
                    float density = 0f;
                    for (int i = 0; i < blobs.Length; i++)
                    {
                        float dx = px - blobs[i].x;
                        float dy = py - blobs[i].y;
                        // d is the distance measured in units of that blob's radius; a blob
                        // contributes nothing at or beyond its edge.
                        float d = Mathf.Sqrt(dx * dx + dy * dy) / blobRadius[i];
                        if (d >= 1f) continue;
                        float t = 1f - d * d;
                        // (1 - d²)² is a smooth falloff with zero slope at the blob edge. Worked
                        // centre pixel: blob 0 gives 0.72 and the other five add about 0.08, 0.09,
                        // 0.07, 0.04 and 0.03, so density ≈ 1.04.
                        density += t * t * blobWeight[i];
                    }

                    // Grey level rises from 0.68 (byte 173) on the bottom row to 1.0 (byte 255) on
                    // the top, so each puff is lighter above.
                    byte lum = (byte)Mathf.RoundToInt(Mathf.Clamp01(0.84f + 0.16f * py) * 255f);
                    // Centre example continued: 1.04 · 1 · 0.82 ≈ 0.85, giving alpha byte 217, so
                    // even the densest middle stays slightly see-through.
                    float alpha = Mathf.Clamp01(density * envelope * 0.82f);
                    pixels[y * size + x] = new Color32(lum, lum, lum, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, false);

            _dustCloudMat = new Material(OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorDustCloud",
                mainTexture = tex,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _dustCloudMat.SetColor("_Color", Color.white);
            _dustCloudMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _dustCloudMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _dustCloudMat.SetInt("_ZWrite", 0);
            _dustCloudMat.renderQueue = 3040;
            return _dustCloudMat;
        }

        /// <summary>Star-cross lens bloom for afterburner glare.</summary>
        public static Material GetFlareGlareMaterial()
        {
            // Same lazy cache; the result is additive and drawn last of these materials.
            if (_flareGlareMat) return _flareGlareMat;
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "texOppressorFlareGlare",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float py = (y / (float)(size - 1)) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float px = (x / (float)(size - 1)) * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    // core and halo are two radial Gaussians, narrow and wide. ax is a thin bar
                    // along x (sharp in |py|, slow in |px|) and ay is its twin along y; together
                    // they form the cross streaks.
                    float core = Mathf.Exp(-r * r * 26f);
                    float halo = Mathf.Exp(-r * r * 4.5f) * 0.65f;
                    float ax = Mathf.Exp(-Mathf.Abs(py) * 24f) * Mathf.Exp(-Mathf.Abs(px) * 2.8f) * 0.55f;
                    float ay = Mathf.Exp(-Mathf.Abs(px) * 24f) * Mathf.Exp(-Mathf.Abs(py) * 2.8f) * 0.55f;
                    float vignette = Mathf.Clamp01(1f - r);
                    // SmoothStep on (1 - r) / 0.25 clamps its input, so the fade acts only over r
                    // 0.75 to 1. For example, r 0.875 gives 0.5 and half strength, and everything
                    // is zero from r 1 outward, so the long streaks never reach the texture edge.
                    float a = Mathf.Clamp01((core + halo + ax + ay) * Mathf.SmoothStep(0f, 1f, vignette / 0.25f));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, false);

            _flareGlareMat = new Material(OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorFlareGlare",
                mainTexture = tex,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _flareGlareMat.SetColor("_Color", Color.white);
            _flareGlareMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _flareGlareMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _flareGlareMat.SetInt("_ZWrite", 0);
            _flareGlareMat.renderQueue = 3210;
            return _flareGlareMat;
        }

        /// <summary>Soft radial spark texture for afterburner motes and flare-intercept bursts.</summary>
        public static Material GetFlareSparkMaterial()
        {
            // Same lazy cache; shared by the intercept sparks and the wreck flames.
            if (_flareSparkMat) return _flareSparkMat;

            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "texOppressorFlareSpark",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float py = (y / (float)(size - 1)) * 2f - 1f;
                for (int x = 0; x < size; x++)
                {
                    float px = (x / (float)(size - 1)) * 2f - 1f;
                    float r = Mathf.Sqrt(px * px + py * py);
                    // Alpha is exp(-8r²)·(1 - r): 255 at the centre, about 17 (0.135 · 0.5) at r
                    // 0.5, and clamped to 0 from r 1 outward.
                    float a = Mathf.Clamp01(Mathf.Exp(-r * r * 8f) * (1f - r));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true, false);

            _flareSparkMat = new Material(OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorFlareSpark",
                mainTexture = tex,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            _flareSparkMat.SetColor("_Color", Color.white);
            _flareSparkMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _flareSparkMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _flareSparkMat.SetInt("_ZWrite", 0);
            // Queue 3200 puts sparks just below the glare; both are additive.
            _flareSparkMat.renderQueue = 3200;
            return _flareSparkMat;
        }

        /// <summary>
        /// Directed wash when a lateral booster lights: a fast cone of smoke puffs that leaves the
        /// nozzle along the exhaust direction.
        /// </summary>
        public static void SpawnSideJetSmokeBurst(Vector3 nozzlePos, Vector3 exhaustDir, float intensity = 1f)
        {
            // A direction shorter than about 0.03 is treated as unusable, and the burst falls back
            // to straight down.
            Vector3 dir = exhaustDir.sqrMagnitude > 0.001f ? exhaustDir.normalized : Vector3.down;
            Material smoke = GetDustCloudMaterial();

            var go = new GameObject("OppressorSideJetSmoke");
            go.transform.position = nozzlePos;
            // The cone shape emits along the object's local forward, so looking along dir aims the
            // puffs down the exhaust.
            go.transform.rotation = Util.QuaternionSafeLookRotation(dir);
            // The object goes after 1.8 s, past the 0.95 s longest particle life, and takes the
            // particle system and its renderer with it.
            UnityEngine.Object.Destroy(go, 1.8f);

            // Adding a ParticleSystem also adds its ParticleSystemRenderer, which GetComponent
            // fetches further down.
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
            // intensity scales speed and size linearly; at 1 the puffs leave at 6.5 to 13.5 units
            // per second.
            main.startSpeed = new ParticleSystem.MinMaxCurve(6.5f * intensity, 13.5f * intensity);
            main.startSize = new ParticleSystem.MinMaxCurve(0.32f * intensity, 0.68f * intensity);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.84f, 0.88f, 0.96f, 0.72f), new Color(0.74f, 0.76f, 0.82f, 0.58f));
            // A small negative gravity makes the smoke drift slowly upward.
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 32;

            var emission = ps.emission;
            // Emission is off and playOnAwake is false, so the only particles are the ones from
            // the single Emit call at the end.
            emission.enabled = false;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 22f;
            shape.radius = 0.08f;

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Speeds above 1.5 are damped toward the limit, so the fast launch settles quickly
            // into slow drifting smoke.
            limit.dampen = 0.25f;
            limit.limit = 1.5f;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier goes from 0.45× to 1.4× at 30% of life and 2.45× at the end, so
            // puffs start small and swell as they slow.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.45f),
                new Keyframe(0.3f, 1.4f),
                new Keyframe(1f, 2.45f)));

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha starts at 0 and peaks at 12% of life, so puffs fade in rather than popping
            // into view at the nozzle.
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.88f, 0.92f, 1f), 0f),
                    new GradientColorKey(new Color(0.8f, 0.82f, 0.86f), 0.4f),
                    new GradientColorKey(new Color(0.68f, 0.7f, 0.74f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.75f, 0.12f),
                    new GradientAlphaKey(0.35f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = smoke;
            rend.renderMode = ParticleSystemRenderMode.Billboard;

            // The count scales with intensity through RoundToInt, which rounds halves to even.
            // Intensity 1 gives 11, 0.5 gives 5.5 → 6, below about 0.045 gives 0, and 3 gives 33,
            // of which maxParticles keeps 32.
            ps.Emit(Mathf.RoundToInt(11f * intensity));
        }

        /// <summary>Short shock disk that reads as the lateral booster lighting, not a vertical slam.</summary>
        public static void SpawnJetIgnitionShockwave(Transform nozzleAnchor, Color tint)
        {
            // A null or destroyed anchor ends the call before any effect is created.
            if (!nozzleAnchor) return;
            var pos = nozzleAnchor.position;
            // The ring and dust use the anchor's backward axis as the exhaust direction.
            var axis = -nozzleAnchor.forward;
            // Color.Lerp at 0.55 moves a little more than halfway from white to the tint; pure
            // red, for example, gives (1, 0.45, 0.45).
            SpawnDirectionalShockRing(pos, axis, 0.35f, 2.4f, 0.24f, Color.Lerp(Color.white, tint, 0.55f));
            // Ground wash is on, so a nozzle within reach of terrain also raises a ground ring.
            SpawnDustCloudBurst(pos, axis, 1f, new Color(0.84f, 0.82f, 0.78f, 0.72f), checkGroundWash: true);
            SpawnQuickShake(pos, 1.6f, 24f, 0.22f);
        }

        /// <summary>Thin expanding disk for dodge / boost micro-blasts. Huge radii blurred white; keep this readable.</summary>
        public static void SpawnDodgeSonicBoom(Vector3 pos, Vector3 dodgeDir, Color tint)
        {
            // This threshold (0.01, a length of 0.1) is coarser than the 0.001 used elsewhere; a
            // near-zero dodge falls back to world forward.
            var axis = dodgeDir.sqrMagnitude > 0.01f ? dodgeDir.normalized : Vector3.forward;
            // The ring expands wider than the ignition ring (3.8 against 2.4), and the dust below
            // is thrown against the dodge direction.
            SpawnDirectionalShockRing(pos, axis, 0.45f, 3.8f, 0.24f, Color.Lerp(Color.white, tint, 0.55f));
            SpawnDustCloudBurst(pos, -axis, 1.25f, new Color(0.86f, 0.82f, 0.75f, 0.78f), checkGroundWash: true);
            SpawnQuickShake(pos, 1.5f, 24f, 0.22f);
        }

        /// <summary>One-shot dust puff: a cone burst along the blast direction and an optional ground wash ring.</summary>
        public static void SpawnDustCloudBurst(
            Vector3 pos,
            Vector3 blastDir,
            float intensity,
            Color dustTint,
            bool checkGroundWash)
        {
            // A near-zero blastDir falls back to straight up.
            var dir = blastDir.sqrMagnitude > 0.001f ? blastDir.normalized : Vector3.up;
            var dustMat = GetDustCloudMaterial();
            var root = new GameObject("OppressorDustCloudBurst");
            root.transform.position = pos;
            // Everything in this burst is a child of root, so this one 2.4 s Destroy removes both
            // particle systems.
            UnityEngine.Object.Destroy(root, 2.4f);

            var airGo = new GameObject("AirDustClouds");
            // SetParent with worldPositionStays false puts the child at root's origin; only its
            // rotation is then set, aiming the cone along dir.
            airGo.transform.SetParent(root.transform, false);
            airGo.transform.rotation = Util.QuaternionSafeLookRotation(dir);

            var air = airGo.AddComponent<ParticleSystem>();
            var main = air.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4.5f * intensity, 12.5f * intensity);
            main.startSize = new ParticleSystem.MinMaxCurve(0.75f * intensity, 1.55f * intensity);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                dustTint,
                new Color(dustTint.r * 0.86f, dustTint.g * 0.84f, dustTint.b * 0.8f, dustTint.a * 0.85f));
            main.gravityModifier = -0.06f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;

            var emission = air.emission;
            emission.enabled = false;

            var shape = air.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 52f;
            shape.radius = 0.45f;

            var limit = air.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.dampen = 0.24f;
            limit.limit = 1.6f;

            var size = air.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f),
                new Keyframe(0.28f, 1.45f),
                new Keyframe(1f, 2.65f)));

            var rot = air.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.4f, 1.4f);

            var col = air.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.9f, 0.88f, 0.84f), 0.5f),
                    new GradientColorKey(new Color(0.78f, 0.76f, 0.74f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.85f, 0.12f),
                    new GradientAlphaKey(0.45f, 0.55f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;

            var rend = airGo.GetComponent<ParticleSystemRenderer>();
            rend.material = dustMat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;

            // 22 particles per unit of intensity. maxParticles 64 caps this from intensity about
            // 2.9 upward; the bike death's 1.85 gives 41.
            air.Emit(Mathf.RoundToInt(22f * intensity));

            // Without ground wash, the air puffs are the whole effect.
            if (!checkGroundWash) return;

            // clearance-scaled forward-ground dust wash so the burner plays against terrain
            Vector3 rayOrigin = pos + Vector3.up * 0.5f;
            // The ray starts 0.5 above pos and reaches 7.5 down against world geometry only,
            // ignoring triggers, so a pos resting on the ground still has the surface below the
            // ray's start.
            Vector3 rayDir = Vector3.down;
            float rayDist = 7.5f;
            if (!Physics.Raycast(rayOrigin, rayDir, out RaycastHit hit, rayDist,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // No ground within reach means no wash.
                return;
            }

            // clearance is 1 when the hit lies at the ray start and 0 at full range. For example,
            // pos 2.5 above flat ground gives hit distance 3 and clearance 0.6.
            float clearance = Mathf.Clamp01(1f - hit.distance / rayDist);
            // At clearance 0.08 or below, meaning a hit distance of about 6.9 or more (pos roughly
            // 6.4 or more above ground), the wash is skipped.
            if (clearance <= 0.08f) return;

            var washGo = new GameObject("GroundWashDustRing");
            washGo.transform.SetParent(root.transform, false);
            // Lifting the emitter 0.22 along the normal keeps it off the surface itself.
            washGo.transform.position = hit.point + hit.normal * 0.22f;
            // The Circle shape spreads particles outward in its local XY plane, so turning local
            // forward onto the normal lays the ring flat on the surface, slopes included.
            washGo.transform.rotation = Quaternion.FromToRotation(Vector3.forward, hit.normal);

            var wash = washGo.AddComponent<ParticleSystem>();
            var wMain = wash.main;
            wMain.loop = false;
            wMain.playOnAwake = false;
            wMain.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.5f);
            wMain.startSpeed = new ParticleSystem.MinMaxCurve(6.5f * intensity, 13.5f * intensity);
            wMain.startSize = new ParticleSystem.MinMaxCurve(0.95f * intensity, 1.85f * intensity);
            wMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Alpha scales by 0.45 + 0.55 · clearance; clearance 0.6 gives 0.78, so the wash thins
            // as the burst rises away from the ground.
            wMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.82f, 0.75f, 0.64f, 0.78f * (0.45f + 0.55f * clearance)),
                new Color(0.7f, 0.66f, 0.6f, 0.64f * (0.45f + 0.55f * clearance)));
            wMain.gravityModifier = -0.1f;
            wMain.simulationSpace = ParticleSystemSimulationSpace.World;
            wMain.maxParticles = 48;

            var wEmission = wash.emission;
            wEmission.enabled = false;

            var wShape = wash.shape;
            wShape.shapeType = ParticleSystemShapeType.Circle;
            wShape.radius = 0.65f;
            // radiusThickness 0.25 spawns particles only in the outer quarter of the radius, which
            // gives a ring rather than a filled disc.
            wShape.radiusThickness = 0.25f;

            var wLimit = wash.limitVelocityOverLifetime;
            wLimit.enabled = true;
            wLimit.dampen = 0.28f;
            wLimit.limit = 1.4f;

            var wSize = wash.sizeOverLifetime;
            wSize.enabled = true;
            wSize.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.5f),
                new Keyframe(0.25f, 1.55f),
                new Keyframe(1f, 3.0f)));

            var wRot = wash.rotationOverLifetime;
            wRot.enabled = true;
            wRot.z = new ParticleSystem.MinMaxCurve(-1.8f, 1.8f);

            var wCol = wash.colorOverLifetime;
            wCol.enabled = true;
            // Reuses the air puffs' gradient so both systems fade the same way.
            wCol.color = grad;

            var wRend = washGo.GetComponent<ParticleSystemRenderer>();
            wRend.material = dustMat;
            wRend.renderMode = ParticleSystemRenderMode.Billboard;

            // The count also scales by 0.5 + 0.5 · clearance; intensity 1 at clearance 0.6 gives
            // 20 · 0.8 = 16 particles.
            wash.Emit(Mathf.RoundToInt(20f * intensity * (0.5f + 0.5f * clearance)));
        }

        /// <summary>Thin ring expanding around the given axis for local shockwave flavor.</summary>
        public static void SpawnDirectionalShockRing(
            Vector3 pos, Vector3 axisDir, float startRadius, float endRadius, float duration, Color color)
        {
            // Unlike the particle bursts, no Destroy is scheduled here; sizing, timing and colour
            // all go to ExpandingShockRingVisual through Init.
            var go = new GameObject("OppressorShockRing");
            go.transform.position = pos;
            // The axis becomes the object's forward; a near-zero axis falls back to up.
            go.transform.rotation = Util.QuaternionSafeLookRotation(axisDir.sqrMagnitude > 0.001f ? axisDir.normalized : Vector3.up);
            var ring = go.AddComponent<ExpandingShockRingVisual>();
            ring.Init(startRadius, endRadius, duration, color);
        }

        // ---- production one-shots ----

        /// <summary>Small omni blast + shock blast for missile pierce impacts.</summary>
        public static void SpawnMissileExplosion(Vector3 pos, float radius)
        {
            // Each prefab spawns only if Init resolved it. transmit: true has EffectManager send
            // the effect to other clients, unlike the local-only bike death.
            if (MissileExplosionPrefab)
            {
                EffectManager.SpawnEffect(MissileExplosionPrefab, new EffectData
                {
                    origin = pos,
                    scale = radius * 0.92f
                }, transmit: true);
            }
            if (MissileShockExplosionPrefab)
            {
                EffectManager.SpawnEffect(MissileShockExplosionPrefab, new EffectData
                {
                    origin = pos,
                    scale = radius * 0.72f
                }, transmit: true);
            }
            // Worked radius 8: the omni blast scales to 7.36, the shock blast to 5.76, and the
            // ring grows from 0.6 to 10 over 0.28 s. The ring and shake are built locally and play
            // even when both prefabs are missing.
            SpawnDirectionalShockRing(pos, Vector3.up, 0.6f, radius * 1.25f, 0.28f, new Color(1f, 0.58f, 0.18f, 0.95f));
            SpawnQuickShake(pos, 1.3f, 28f, 0.24f);
        }

        /// <summary>Large omni blast for the C4 charge.</summary>
        public static void SpawnC4Explosion(Vector3 pos, float radius)
        {
            if (C4ExplosionPrefab)
            {
                EffectManager.SpawnEffect(C4ExplosionPrefab, new EffectData
                {
                    origin = pos,
                    scale = radius * 1.15f
                }, transmit: true);
            }
            // C4 uses larger multipliers than the missile (scale 1.15, ring to 1.35 · radius) and
            // a stronger, wider and longer shake.
            SpawnDirectionalShockRing(pos, Vector3.up, 0.8f, radius * 1.35f, 0.34f, new Color(1f, 0.42f, 0.16f, 0.95f));
            SpawnQuickShake(pos, 2.4f, 44f, 0.38f);
        }

        /// <summary>Local-only explosion and flying debris when the bike is destroyed.</summary>
        public static void SpawnBikeDeathExplosion(Vector3 pos)
        {
            // local vanilla omni blasts for crystal-clear punctuation
            if (C4ExplosionPrefab)
            {
                // transmit: false keeps these three blasts on this client only; sizes are fixed
                // because the method takes no radius.
                EffectManager.SpawnEffect(C4ExplosionPrefab, new EffectData
                {
                    origin = pos,
                    scale = 8.5f
                }, transmit: false);
            }
            if (DroneDeathExplosionPrefab)
            {
                EffectManager.SpawnEffect(DroneDeathExplosionPrefab, new EffectData
                {
                    origin = pos,
                    scale = 6.5f
                }, transmit: false);
            }
            if (MissileShockExplosionPrefab)
            {
                EffectManager.SpawnEffect(MissileShockExplosionPrefab, new EffectData
                {
                    origin = pos,
                    scale = 6f
                }, transmit: false);
            }
            SpawnDirectionalShockRing(pos, Vector3.up, 0.7f, 11.5f, 0.42f, new Color(1f, 0.48f, 0.14f, 0.96f));
            // A dark, strong dust burst with ground wash; at intensity 1.85 it emits 41 air puffs.
            SpawnDustCloudBurst(pos, Vector3.up, 1.85f, new Color(0.20f, 0.18f, 0.17f, 0.88f), checkGroundWash: true);
            SpawnQuickShake(pos, 3.8f, 55f, 0.55f);

            // parting metal debris so the blast reads as the chassis coming apart
            var deathStreakMat = GetAeroStreakMaterial();
            // Six fragments. CreatePrimitive gives each one a BoxCollider, MeshFilter and
            // MeshRenderer, so only a Rigidbody and a trail need adding.
            for (int i = 0; i < 6; i++)
            {
                var debris = GameObject.CreatePrimitive(PrimitiveType.Cube);
                debris.name = $"OppressorDeathDebris_{i}";
                debris.layer = LayerIndex.debris.intVal;
                // Start points are scattered within 0.45 of the blast centre, and each fragment is
                // scaled into a flat random slab.
                debris.transform.position = pos + UnityEngine.Random.insideUnitSphere * 0.45f;
                debris.transform.rotation = UnityEngine.Random.rotation;
                debris.transform.localScale = new Vector3(
                    UnityEngine.Random.Range(0.14f, 0.34f),
                    UnityEngine.Random.Range(0.05f, 0.12f),
                    UnityEngine.Random.Range(0.22f, 0.52f));

                var mr = debris.GetComponent<MeshRenderer>();
                if (mr)
                {
                    // Each fragment gets its own material instance, dark with strong orange
                    // emission.
                    var dm = new Material(OppressorAssetPack.HopooShader);
                    dm.color = new Color(0.1f, 0.09f, 0.09f, 1f);
                    dm.SetColor("_EmColor", new Color(1f, 0.38f, 0.08f));
                    dm.SetFloat("_EmPower", 4.5f);
                    mr.material = dm;
                    // The material is not freed with the piece; it goes at the longest lifetime below.
                    UnityEngine.Object.Destroy(dm, 7.5f);
                }

                var rb = debris.AddComponent<Rigidbody>();
                rb.mass = 2.5f;
                rb.drag = 0.08f;
                rb.angularDrag = 0.15f;
                var tangent = UnityEngine.Random.onUnitSphere;
                // Setting y to |y| · 0.75 + 0.35 (range 0.35 to 1.1) guarantees an upward
                // component before normalising. For example, (0.6, -0.8, 0) becomes (0.6, 0.95,
                // 0), about (0.53, 0.85, 0) after normalising.
                tangent.y = Mathf.Abs(tangent.y) * 0.75f + 0.35f;
                // Launch speed is 9 to 20 along that direction, with a random spin of 8 to 18.
                rb.velocity = tangent.normalized * UnityEngine.Random.Range(9f, 20f);
                rb.angularVelocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(8f, 18f);

                // thin streak trails on the debris for extra "boom" read
                var trail = debris.AddComponent<TrailRenderer>();
                // Trails last 0.55 s and taper from 0.18 to 0.02. They use the additive aero
                // streak material and fade from orange to smoky grey and then to transparent.
                trail.time = 0.55f;
                trail.startWidth = 0.18f;
                trail.endWidth = 0.02f;
                trail.material = deathStreakMat;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var grad = new Gradient();
                grad.SetKeys(
                    new[]
                    {
                        new GradientColorKey(new Color(1f, 0.55f, 0.14f), 0f),
                        new GradientColorKey(new Color(0.25f, 0.22f, 0.2f), 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(0.9f, 0f),
                        new GradientAlphaKey(0f, 1f)
                    });
                trail.colorGradient = grad;

                // Each fragment goes after 4.5 to 7.5 s; its material's 7.5 s timer covers the
                // longest case.
                UnityEngine.Object.Destroy(debris, UnityEngine.Random.Range(4.5f, 7.5f));
            }
        }

        /// <summary>
        /// Visible clone of the current bike poses for post-crash wreckage. Uses the real part meshes
        /// (baked at their current pose) with the charred hopoo material instead of a single primitive.
        /// </summary>
        public static GameObject SpawnCharredBikeWreckage(
            SkinnedMeshRenderer[] partRenderers,
            Transform bikePivot,
            Vector3 bikeVelocity)
        {
            // Returns null and builds nothing when there are no renderers or when the pivot is
            // null or destroyed.
            if (partRenderers == null || partRenderers.Length == 0 || !bikePivot) return null;

            var root = new GameObject("OppressorMk2Wreckage");
            root.layer = LayerIndex.debris.intVal;
            root.transform.position = bikePivot.position;
            root.transform.rotation = bikePivot.rotation;
            // Root copies the pivot's world pose and lossyScale. The children below use identity
            // local transforms, so each baked mesh is drawn in root space.
            root.transform.localScale = bikePivot.lossyScale;

            // Two materials are shared by all parts: a dim gunmetal with weak emission and a
            // brighter ember. Both are created per wreck and timed out with it.
            var gunmetal = new Material(OppressorAssetPack.HopooShader)
            {
                name = "matOppressorCharredWreck"
            };
            gunmetal.color = new Color(0.08f, 0.075f, 0.075f, 1f);
            gunmetal.SetColor("_EmColor", new Color(1f, 0.28f, 0.05f));
            gunmetal.SetFloat("_EmPower", 0.55f);

            var ember = new Material(OppressorAssetPack.HopooShader)
            {
                name = "matOppressorCharredEmber"
            };
            ember.color = new Color(0.14f, 0.07f, 0.05f, 1f);
            ember.SetColor("_EmColor", new Color(1f, 0.42f, 0.08f));
            ember.SetFloat("_EmPower", 3.8f);

            for (int i = 0; i < partRenderers.Length; i++)
            {
                var smr = partRenderers[i];
                // Null renderers and renderers without a mesh are skipped, so their index never
                // appears among the child names.
                if (!smr || !smr.sharedMesh) continue;

                var baked = new Mesh { name = $"WreckPart_{i}" };
                // BakeMesh snapshots the skinned mesh in its current pose into the new Mesh.
                smr.BakeMesh(baked);
                // An empty bake is destroyed at once instead of waiting for the 18 s timer.
                if (baked.vertexCount == 0)
                {
                    UnityEngine.Object.Destroy(baked);
                    continue;
                }

                var child = new GameObject($"WreckPart_{i}") { layer = LayerIndex.debris.intVal };
                child.transform.SetParent(root.transform, false);
                child.transform.localPosition = Vector3.zero;
                child.transform.localRotation = Quaternion.identity;
                child.transform.localScale = Vector3.one;

                var mf = child.AddComponent<MeshFilter>();
                mf.sharedMesh = baked;
                // The baked mesh gets its own 18 s timer, matching root's.
                UnityEngine.Object.Destroy(baked, 18f);
                var mr = child.AddComponent<MeshRenderer>();

                // Renderer names containing "thruster" or "emissive", in any letter case, get the
                // ember material; all others get gunmetal.
                bool emberish = smr.name.IndexOf("thruster", StringComparison.OrdinalIgnoreCase) >= 0
                    || smr.name.IndexOf("emissive", StringComparison.OrdinalIgnoreCase) >= 0;
                mr.sharedMaterial = emberish ? ember : gunmetal;
            }

            // settling collider that roughly matches the bike footprint
            var bc = root.AddComponent<BoxCollider>();
            // One box on the root stands in for the collision of every part. It is in root local
            // units, so lossyScale scales it.
            bc.center = new Vector3(0f, 0.05f, 0f);
            bc.size = new Vector3(0.75f, 0.55f, 2.2f);

            var rb = root.AddComponent<Rigidbody>();
            rb.mass = 120f;
            rb.drag = 0.08f;
            rb.angularDrag = 0.25f;
            // ContinuousDynamic collision keeps the 120-mass hulk from passing through the ground
            // at launch speed; interpolation smooths its motion between physics steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.interpolation = RigidbodyInterpolation.Interpolate;

            // carry most of the final bike velocity so the husk falls with the blast trajectory
            var carry = Vector3.ClampMagnitude(bikeVelocity, 22f);
            // The tumble's y is made non-negative, so it never pushes the husk downward.
            var extraTumble = UnityEngine.Random.onUnitSphere * 3.5f;
            extraTumble.y = Mathf.Abs(extraTumble.y);
            // Incoming velocity is capped at 22 before the 0.85 carry. For example, (30, 0, 0)
            // becomes (22, 0, 0) and then (18.7, 4.5, 0), plus the tumble of length 3.5.
            rb.velocity = carry * 0.85f + Vector3.up * 4.5f + extraTumble;
            rb.angularVelocity = UnityEngine.Random.onUnitSphere * 8f;

            // The effects are attached as children before the Destroy calls below, so they share
            // root's lifetime.
            AttachBurningWreckFx(root.transform);
            // The burning effects are children of root, so they go with it after 18 s. The baked
            // meshes and both materials are not freed with it, so they are destroyed at that time too.
            UnityEngine.Object.Destroy(root, 18f);
            UnityEngine.Object.Destroy(gunmetal, 18f);
            UnityEngine.Object.Destroy(ember, 18f);
            return root;
        }

        /// <summary>Local-only smoke column, greasy flames, and a tiny fire light parented to wreckage.</summary>
        static void AttachBurningWreckFx(Transform parent)
        {
            // heavy dark plume so the wreck reads as a burning chassis
            var plumeGo = new GameObject("WreckSmokePlume");
            // SetParent with worldPositionStays false centres the plume on the wreck root.
            plumeGo.transform.SetParent(parent, false);
            var plume = plumeGo.AddComponent<ParticleSystem>();
            var main = plume.main;
            // Looping with a 6 s duration keeps the plume emitting for as long as the wreck
            // exists.
            main.loop = true;
            main.duration = 6f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 2.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.65f, 1.35f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.14f, 0.13f, 0.13f, 0.82f), new Color(0.24f, 0.22f, 0.2f, 0.72f));
            // Negative gravity lifts the smoke. World simulation space leaves spawned puffs behind
            // as the wreck moves, so a moving wreck trails a column.
            main.gravityModifier = -0.35f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 90;

            var em = plume.emission;
            // 24 per second with lives of 1.1 to 2 s keeps about 26 to 48 puffs alive, within the
            // cap of 90.
            em.rateOverTime = 24f;

            var shape = plume.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f;

            var size = plume.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f),
                new Keyframe(0.35f, 1.45f),
                new Keyframe(1f, 2.55f)));

            var col = plume.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.2f, 0.16f, 0.14f), 0f),
                    new GradientColorKey(new Color(0.1f, 0.1f, 0.1f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.8f, 0.15f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;

            var pr = plume.GetComponent<ParticleSystemRenderer>();
            // Shares the cached dust material with the burst effects.
            pr.material = GetDustCloudMaterial();
            pr.renderMode = ParticleSystemRenderMode.Billboard;

            // orange greasy flame licks near the gutted thruster housings
            var burnGo = new GameObject("WreckFlames");
            burnGo.transform.SetParent(parent, false);
            var burn = burnGo.AddComponent<ParticleSystem>();
            var bMain = burn.main;
            bMain.loop = true;
            bMain.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
            bMain.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.6f);
            bMain.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.95f);
            bMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.78f, 0.22f, 0.95f), new Color(1f, 0.3f, 0.06f, 0.9f));
            // Stronger negative gravity than the smoke makes the flames rise faster.
            bMain.gravityModifier = -0.55f;
            bMain.simulationSpace = ParticleSystemSimulationSpace.World;
            bMain.maxParticles = 60;

            var bEm = burn.emission;
            // 28 per second at 0.25 to 0.55 s keeps roughly 7 to 15 flames alive, well under the
            // cap of 60.
            bEm.rateOverTime = 28f;

            var bShape = burn.shape;
            bShape.shapeType = ParticleSystemShapeType.Sphere;
            bShape.radius = 0.38f;

            var bCol = burn.colorOverLifetime;
            bCol.enabled = true;
            var bGrad = new Gradient();
            bGrad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.85f, 0.32f), 0f),
                    new GradientColorKey(new Color(1f, 0.32f, 0.06f), 0.55f),
                    new GradientColorKey(new Color(0.45f, 0.08f, 0.04f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.95f, 0f),
                    new GradientAlphaKey(0.75f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            bCol.color = bGrad;

            var br = burn.GetComponent<ParticleSystemRenderer>();
            // Flames use the additive spark material, so they glow over the smoke rather than
            // covering it.
            br.material = GetFlareSparkMaterial();
            br.renderMode = ParticleSystemRenderMode.Billboard;

            // warm local fill light so the charred hulk visibly flickers
            var lightGo = new GameObject("WreckFireLight");
            lightGo.transform.SetParent(parent, false);
            var light = lightGo.AddComponent<Light>();
            // A steady point light with range 9 and intensity 4.5; it stays lit until root is
            // destroyed.
            light.type = LightType.Point;
            light.color = new Color(1f, 0.48f, 0.12f);
            light.range = 9f;
            light.intensity = 4.5f;
        }

        /// <summary>Tiny white/orange spark when a warp flare pops an incoming missile.</summary>
        public static void SpawnFlareInterceptSpark(Vector3 pos)
        {
            // freestanding particle pop
            var go = new GameObject("OppressorFlareInterceptSparks");
            go.transform.position = pos;
            // Destroyed after 0.85 s, past the 0.36 s longest spark life.
            UnityEngine.Object.Destroy(go, 0.85f);

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.36f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 14f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.24f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(1f, 0.82f, 0.35f, 1f));
            // Positive gravity pulls the sparks down, unlike the rising smoke.
            main.gravityModifier = 0.4f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 24;

            var emission = ps.emission;
            // Emission is off, as with the other bursts, so only the Emit call below produces
            // sparks.
            emission.enabled = false;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.material = GetFlareSparkMaterial();
            // Stretch mode draws each spark as a streak along its motion, so faster sparks read as
            // longer lines.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.05f;
            renderer.lengthScale = 1.6f;

            // Fourteen sparks in one burst, then a small ring; this effect plays no shake.
            ps.Emit(14);
            SpawnDirectionalShockRing(pos, Vector3.up, 0.15f, 1.6f, 0.16f, new Color(1f, 0.9f, 0.5f, 0.85f));
        }

        /// <summary>Short spark burst and small shake on terrain impact.</summary>
        public static void SpawnCrashSparks(Vector3 pos, Vector3 normal)
        {
            if (SparkImpactPrefab)
            {
                // The rotation aims the vanilla impact along the surface normal, and the scale is
                // fixed at 2.2 whatever the crash speed.
                EffectManager.SpawnEffect(SparkImpactPrefab, new EffectData
                {
                    origin = pos,
                    rotation = Util.QuaternionSafeLookRotation(normal),
                    scale = 2.2f
                }, transmit: true);
            }
            SpawnQuickShake(pos, 1.2f, 22f, 0.22f);
        }

        /// <summary>
        /// Orbital strike finale: wide ground impact and scorch under the beacon, an extra impact at the
        /// beacon when it hangs well above the ground, a blast column, and a large radial shake. Scale
        /// `radius` to match the destruction zone so the effect matches the lethal area.
        /// </summary>
        public static void SpawnOrbitalColumnBlast(Vector3 beaconPos, float groundY, float radius)
        {
            // groundAim is the point at groundY directly below or above the beacon; every piece
            // except the extra impact and the shake plays there.
            var groundAim = new Vector3(beaconPos.x, groundY, beaconPos.z);

            if (OrbitalImpactPrefab)
            {
                // Worked radius 20: the ground impact scales to 27, the beacon impact to 21, the
                // nova to 23 and the C4 blast to 32.
                EffectManager.SpawnEffect(OrbitalImpactPrefab, new EffectData
                {
                    origin = groundAim,
                    scale = radius * 1.35f
                }, transmit: true);

                // The extra impact at the beacon plays only when the beacon is more than 6 units
                // from groundY in either direction, and only if the impact prefab exists.
                if (Mathf.Abs(beaconPos.y - groundY) > 6f)
                {
                    EffectManager.SpawnEffect(OrbitalImpactPrefab, new EffectData
                    {
                        origin = beaconPos,
                        scale = radius * 1.05f
                    }, transmit: true);
                }
            }
            if (OrbitalNovaPrefab)
            {
                EffectManager.SpawnEffect(OrbitalNovaPrefab, new EffectData
                {
                    origin = groundAim,
                    scale = radius * 1.15f
                }, transmit: true);
            }
            if (C4ExplosionPrefab)
            {
                EffectManager.SpawnEffect(C4ExplosionPrefab, new EffectData
                {
                    origin = groundAim,
                    scale = radius * 1.6f
                }, transmit: true);
            }
            // The column object sits at groundAim and receives groundAim and radius again through
            // Init; no Destroy is scheduled here.
            var colGo = new GameObject("OppressorOrbitalBlastColumn");
            colGo.transform.position = groundAim;
            var col = colGo.AddComponent<OrbitalBlastColumnVisual>();
            // _craterDecalMat is null when Init could not load the vanilla decal, and it is passed
            // on as is.
            col.Init(groundAim, radius, _craterDecalMat);

            // The shake centres on the beacon rather than the ground, with a radius of 180 and a
            // duration just over a second.
            SpawnQuickShake(beaconPos, 6.5f, 180f, 1.05f);
        }

        /// <summary>
        /// Creates a throwaway ShakeEmitter that shakes once on Start. strength becomes the wave
        /// amplitude, and the frequency is fixed at 28.
        /// </summary>
        static void SpawnQuickShake(Vector3 pos, float strength, float radius, float duration)
        {
            var go = new GameObject("OppressorShake");
            go.transform.position = pos;
            var emitter = go.AddComponent<ShakeEmitter>();
            emitter.shakeOnStart = true;
            emitter.duration = duration;
            emitter.radius = radius;
            // The radius is used as given, not scaled by the object's local scale.
            emitter.scaleShakeRadiusWithLocalScale = false;
            emitter.wave = new Wave { amplitude = strength, frequency = 28f, cycleOffset = 0f };
            // The 0.25 s margin lets the shake finish before its object is destroyed.
            UnityEngine.Object.Destroy(go, duration + 0.25f);
        }
    }
}
