/*
 * Defines the bike's paint schemes and exposes them on the loadout screen as a skill slot. Each
 * OppressorLiveryDef in the fixed list All holds the text, colors and surface values for one
 * livery. RegisterLiveryLoadoutSlot turns every entry into an OppressorLiverySkillDef, which goes
 * at the same index in LiverySkillDefs and in the variants of LiverySkillFamily, and stores that
 * index in LiveryIndex. A chosen skill can therefore be traced back to its def through LiveryIndex
 * and Get, which falls back to the first entry for any out-of-range index. Registration reads
 * icons from OppressorAssetPack.Sprites, so those sprites must be loaded before it runs.
 */
using System.Collections.Generic;
using OppressorMk2.Assets;
using R2API;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace OppressorMk2.Content
{
    /// <summary>Paint scheme definition.</summary>
    public sealed class OppressorLiveryDef
    {
        /// <summary>
        /// Id is uppercased into the localization tokens and used unchanged in the skill names, so
        /// "matte_black" yields OPPRESSOR_LIVERY_MATTE_BLACK_NAME and OppressorLivery_matte_black;
        /// two entries with the same Id would produce the same tokens and skill names.
        /// </summary>
        public string Id;
        public string DisplayName;
        public string Description;
        /// <summary>
        /// Key looked up in OppressorAssetPack.Sprites during registration; when the key is absent,
        /// the skill uses the "icon_survivor" sprite instead.
        /// </summary>
        public string IconKey;
        public Color PrimaryColor;
        public Color SecondaryColor;
        public Color ThrusterGlowColor;
        public float Smoothness;
        public float SpecularStrength;
        public float SpecularExponent;

        /// <summary>
        /// If true, paint colors are derived from the driving survivor at runtime
        /// instead of the colors above.
        /// </summary>
        public bool UseRiderAccent;
    }

    /// <summary>Skill def used to represent a livery in the loadout UI.</summary>
    public sealed class OppressorLiverySkillDef : SkillDef
    {
        /// <summary>
        /// Position of this livery in OppressorLiveries.All, set during registration so a selected
        /// skill can be passed straight to Get.
        /// </summary>
        public int LiveryIndex;
    }

    /// <summary>Livery selection table for the Oppressor Mk. 2.</summary>
    public static class OppressorLiveries
    {
        /// <summary>All available liveries in selection order. Eight total — Matte Black, Metallic Crimson,
        /// Chrome, Tactical Olive, Midnight Blue, Pearlescent Purple, Carbon / Gold, Rider Accent.</summary>
        public static readonly List<OppressorLiveryDef> All = new List<OppressorLiveryDef>
        {
            new OppressorLiveryDef
            {
                // Being at index 0, this entry is also what Get returns for any index outside the
                // list.
                Id = "matte_black",
                DisplayName = "Matte Black",
                Description = "Stealth flat-black tactical finish with cold cyan thruster glow.",
                IconKey = "icon_livery_matte_black",
                PrimaryColor = new Color(0.15f, 0.16f, 0.19f),
                SecondaryColor = new Color(0.24f, 0.26f, 0.30f),
                ThrusterGlowColor = new Color(0.28f, 0.85f, 1f),
                Smoothness = 0.42f,
                SpecularStrength = 0.42f,
                SpecularExponent = 6f
            },
            new OppressorLiveryDef
            {
                Id = "metallic_crimson",
                DisplayName = "Metallic Crimson",
                Description = "Glossy Los Santos crimson chassis over carbon-dark trim.",
                IconKey = "icon_livery_crimson",
                PrimaryColor = new Color(0.74f, 0.08f, 0.12f),
                SecondaryColor = new Color(0.11f, 0.12f, 0.14f),
                ThrusterGlowColor = new Color(1f, 0.45f, 0.15f),
                Smoothness = 0.82f,
                SpecularStrength = 0.85f,
                SpecularExponent = 12f
            },
            new OppressorLiveryDef
            {
                Id = "chrome",
                DisplayName = "Chrome",
                Description = "Mirror-polished chrome plating that blinds everything beneath you.",
                IconKey = "icon_livery_chrome",
                PrimaryColor = new Color(0.86f, 0.9f, 0.95f),
                SecondaryColor = new Color(0.42f, 0.46f, 0.52f),
                ThrusterGlowColor = new Color(0.55f, 0.92f, 1f),
                Smoothness = 0.96f,
                SpecularStrength = 1f,
                SpecularExponent = 20f
            },
            new OppressorLiveryDef
            {
                Id = "tactical_olive",
                DisplayName = "Tactical Olive",
                Description = "Military matte olive drab with dark gunmetal accents.",
                IconKey = "icon_livery_olive",
                PrimaryColor = new Color(0.29f, 0.34f, 0.21f),
                SecondaryColor = new Color(0.14f, 0.16f, 0.13f),
                ThrusterGlowColor = new Color(1f, 0.62f, 0.18f),
                Smoothness = 0.32f,
                SpecularStrength = 0.3f,
                SpecularExponent = 5f
            },
            new OppressorLiveryDef
            {
                Id = "midnight_blue",
                DisplayName = "Midnight Blue",
                Description = "Deep metallic sapphire blue with electric blue turbine glow.",
                IconKey = "icon_livery_midnight",
                PrimaryColor = new Color(0.08f, 0.2f, 0.56f),
                SecondaryColor = new Color(0.07f, 0.09f, 0.16f),
                ThrusterGlowColor = new Color(0.25f, 0.72f, 1f),
                Smoothness = 0.84f,
                SpecularStrength = 0.88f,
                SpecularExponent = 14f
            },
            new OppressorLiveryDef
            {
                Id = "pearlescent_purple",
                DisplayName = "Pearlescent Purple",
                Description = "Vibrant ultraviolet custom paint with hot magenta afterburner tint.",
                IconKey = "icon_livery_purple",
                PrimaryColor = new Color(0.48f, 0.15f, 0.74f),
                SecondaryColor = new Color(0.14f, 0.08f, 0.24f),
                ThrusterGlowColor = new Color(0.95f, 0.32f, 1f),
                Smoothness = 0.86f,
                SpecularStrength = 0.9f,
                SpecularExponent = 14f
            },
            new OppressorLiveryDef
            {
                Id = "carbon_gold",
                DisplayName = "Carbon / Gold",
                Description = "Satin forged carbon shell accented with 24-karat gold trim.",
                IconKey = "icon_livery_carbon_gold",
                PrimaryColor = new Color(0.13f, 0.14f, 0.16f),
                SecondaryColor = new Color(0.88f, 0.68f, 0.2f),
                ThrusterGlowColor = new Color(1f, 0.78f, 0.22f),
                Smoothness = 0.78f,
                SpecularStrength = 0.92f,
                SpecularExponent = 15f
            },
            new OppressorLiveryDef
            {
                Id = "rider_accent",
                DisplayName = "Rider Accent",
                Description = "Automatically matches the Oppressor's paint scheme to whichever survivor is riding.",
                IconKey = "icon_livery_rider_accent",
                PrimaryColor = new Color(0.92f, 0.58f, 0.16f),
                SecondaryColor = new Color(0.14f, 0.16f, 0.2f),
                ThrusterGlowColor = new Color(0.35f, 0.92f, 1f),
                Smoothness = 0.76f,
                SpecularStrength = 0.78f,
                SpecularExponent = 11f,
                UseRiderAccent = true
            }
        };

        /// <summary>Skill family holding one variant per livery.</summary>
        public static SkillFamily LiverySkillFamily { get; private set; }

        /// <summary>Skill defs parallel to <see cref="All"/> (index = livery index).</summary>
        public static OppressorLiverySkillDef[] LiverySkillDefs { get; private set; }

        /// <summary>
        /// Creates one skill def per livery, registers its name and description tokens,
        /// and adds them all to a skill family for the loadout.
        /// </summary>
        public static void RegisterLiveryLoadoutSlot()
        {
            // Token for the slot title itself, registered alongside the per-livery name and
            // description tokens below.
            LanguageAPI.Add("OPPRESSOR_LIVERY_SLOT_NAME", "Bike Livery");

            // The family and the def array are created here, so LiverySkillFamily and
            // LiverySkillDefs stay null until this method has run.
            LiverySkillFamily = ScriptableObject.CreateInstance<SkillFamily>();
            LiverySkillFamily.name = "OppressorLiveryFamily";
            // Both arrays are sized from All.Count, so variant i, LiverySkillDefs[i] and All[i]
            // always describe the same livery.
            LiverySkillFamily.variants = new SkillFamily.Variant[All.Count];
            LiverySkillDefs = new OppressorLiverySkillDef[All.Count];

            for (int i = 0; i < All.Count; i++)
            {
                OppressorLiveryDef def = All[i];
                // For Id "carbon_gold" this builds OPPRESSOR_LIVERY_CARBON_GOLD_NAME and
                // OPPRESSOR_LIVERY_CARBON_GOLD_DESC; ToUpperInvariant keeps the token the same
                // under every culture.
                string nameToken = "OPPRESSOR_LIVERY_" + def.Id.ToUpperInvariant() + "_NAME";
                string descToken = "OPPRESSOR_LIVERY_" + def.Id.ToUpperInvariant() + "_DESC";
                LanguageAPI.Add(nameToken, def.DisplayName);
                LanguageAPI.Add(descToken, def.Description);

                OppressorLiverySkillDef skill = ScriptableObject.CreateInstance<OppressorLiverySkillDef>();
                skill.name = "OppressorLivery_" + def.Id;
                skill.skillName = "OppressorLivery_" + def.Id;
                skill.skillNameToken = nameToken;
                skill.skillDescriptionToken = descToken;
                // A missing icon key falls back to the survivor icon, so every livery still shows
                // a sprite in the loadout.
                skill.icon = OppressorAssetPack.Sprites.TryGetValue(def.IconKey, out Sprite sprite)
                    ? sprite
                    : OppressorAssetPack.Sprites["icon_survivor"];
                // The skill does nothing when activated: it enters Idle on the Body machine and
                // has zero stock, recharge and cost, so it only serves as a selectable loadout
                // entry.
                skill.activationState = new SerializableEntityStateType(typeof(EntityStates.Idle));
                skill.activationStateMachineName = "Body";
                skill.baseMaxStock = 0;
                skill.baseRechargeInterval = 0f;
                skill.stockToConsume = 0;
                // Storing i here is what lets the chosen loadout variant be mapped back to All
                // through Get.
                skill.LiveryIndex = i;

                // Each skill def is registered with ContentAddition on its own, in addition to
                // being placed in the family below.
                ContentAddition.AddSkillDef(skill);
                LiverySkillDefs[i] = skill;
                LiverySkillFamily.variants[i] = new SkillFamily.Variant
                {
                    skillDef = skill,
                    viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null)
                };
            }

            // The family is registered only after every variant slot has been filled in the loop.
            ContentAddition.AddSkillFamily(LiverySkillFamily);
        }

        /// <summary>Returns the def at the given index, or Matte Black if invalid.</summary>
        public static OppressorLiveryDef Get(int index)
        {
            // With the eight entries, indices 0–7 map directly; Get(-1) or Get(8) both return
            // All[0], Matte Black.
            if (index < 0 || index >= All.Count)
                return All[0];
            return All[index];
        }
    }
}
