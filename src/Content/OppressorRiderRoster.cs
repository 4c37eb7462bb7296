/*
 * Holds a fixed table of rider profiles and maps a skin index to one of them. Each profile pairs a
 * body name with accent colours, a seat offset, a model scale, a forward torso lean in degrees,
 * and a list of lowercase name fragments. Some entries also set foot and knee spread, while others
 * leave them unset. Callers read the table through Get, which looks up a profile by list position
 * and falls back to the first entry for out-of-range indexes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OppressorMk2.Content
{
    /// <summary>
    /// Static, so the table is built once on first use and shared by every caller; there is no
    /// per-instance state.
    /// </summary>
    public static class OppressorRiderRoster
    {
        /// <summary>
        /// The readonly modifier only fixes the reference, and the list itself can still be changed
        /// at runtime. Get indexes by list position, not by the SkinIndex field. In the shown
        /// entries these agree, with twelve profiles numbered 0 to 11, so any insertion or
        /// reordering must keep each SkinIndex equal to its position.
        /// </summary>
        public static readonly List<OppressorRiderProfile> All = new List<OppressorRiderProfile>
        {
            new OppressorRiderProfile { SkinIndex = 0, Id = "commando", DisplayName = "Commando", BodyName = "CommandoBody", AccentColor = new Color(0.95f, 0.62f, 0.14f), SecondaryAccent = new Color(0.18f, 0.22f, 0.28f), SeatOffset = new Vector3(0f, 0.02f, 0.03f), ModelScale = 0.95f, TorsoForwardLeanDeg = 35, HideChildSubstrings = new string[]{"gun","pistol"} },
            new OppressorRiderProfile { SkinIndex = 1, Id = "huntress", DisplayName = "Huntress", BodyName = "HuntressBody", AccentColor = new Color(0.86f, 0.18f, 0.24f), SecondaryAccent = new Color(0.16f, 0.14f, 0.20f), SeatOffset = new Vector3(0f, 0.02f, 0.05f), ModelScale = 0.96f, TorsoForwardLeanDeg = 36, HideChildSubstrings = new string[]{"bow","arrow","glaive","quiver"} },
            new OppressorRiderProfile { SkinIndex = 2, Id = "bandit", DisplayName = "Bandit", BodyName = "Bandit2Body", AccentColor = new Color(0.55f, 0.30f, 0.68f), SecondaryAccent = new Color(0.16f, 0.15f, 0.18f), SeatOffset = new Vector3(0f, 0.02f, 0.03f), ModelScale = 0.94f, TorsoForwardLeanDeg = 34, HideChildSubstrings = new string[]{"shotgun","rifle","pistol","revolver","gun","shiv","blade"} },
            new OppressorRiderProfile { SkinIndex = 3, Id = "captain", DisplayName = "Captain", BodyName = "CaptainBody", AccentColor = new Color(0.76f, 0.22f, 0.22f), SecondaryAccent = new Color(0.88f, 0.78f, 0.56f), SeatOffset = new Vector3(0f, 0.04f, 0f), ModelScale = 0.89f, TorsoForwardLeanDeg = 31, KneeSpreadX = 0.31f, HideChildSubstrings = new string[]{"shotgun","gun","tazer","beacon"} },
            new OppressorRiderProfile { SkinIndex = 4, Id = "engineer", DisplayName = "Engineer", BodyName = "EngiBody", AccentColor = new Color(0.24f, 0.76f, 0.44f), SecondaryAccent = new Color(0.26f, 0.30f, 0.36f), SeatOffset = new Vector3(0f, 0.05f, -0.01f), ModelScale = 0.88f, TorsoForwardLeanDeg = 30, FootSpreadX = 0.26f, KneeSpreadX = 0.33f, HideChildSubstrings = new string[]{"cannon","turret","mine"} },
            new OppressorRiderProfile { SkinIndex = 5, Id = "artificer", DisplayName = "Artificer", BodyName = "MageBody", AccentColor = new Color(0.95f, 0.78f, 0.26f), SecondaryAccent = new Color(0.22f, 0.26f, 0.48f), SeatOffset = new Vector3(0f, 0.03f, 0.03f), ModelScale = 0.94f, TorsoForwardLeanDeg = 33, HideChildSubstrings = new string[]{"jetpack","flame"} },
            new OppressorRiderProfile { SkinIndex = 6, Id = "mercenary", DisplayName = "Mercenary", BodyName = "MercBody", AccentColor = new Color(0.22f, 0.80f, 0.96f), SecondaryAccent = new Color(0.14f, 0.18f, 0.26f), SeatOffset = new Vector3(0f, 0.02f, 0.04f), ModelScale = 0.95f, TorsoForwardLeanDeg = 37, HideChildSubstrings = new string[]{"sword","blade"} },
            new OppressorRiderProfile { SkinIndex = 7, Id = "loader", DisplayName = "Loader", BodyName = "LoaderBody", AccentColor = new Color(0.96f, 0.72f, 0.14f), SecondaryAccent = new Color(0.20f, 0.24f, 0.32f), SeatOffset = new Vector3(0f, 0.06f, -0.03f), ModelScale = 0.82f, TorsoForwardLeanDeg = 30, FootSpreadX = 0.28f, KneeSpreadX = 0.35f, HideChildSubstrings = new string[]{"mechhand","mecharm","gauntlet","pylon","grapple","hook"} },
            new OppressorRiderProfile { SkinIndex = 8, Id = "false_son", DisplayName = "False Son", BodyName = "FalseSonBody", AccentColor = new Color(0.84f, 0.68f, 0.26f), SecondaryAccent = new Color(0.24f, 0.28f, 0.26f), SeatOffset = new Vector3(0f, 0.08f, -0.04f), ModelScale = 0.72f, TorsoForwardLeanDeg = 30, FootSpreadX = 0.28f, KneeSpreadX = 0.36f, HideChildSubstrings = new string[]{"club","spike","stake"} },
            new OppressorRiderProfile { SkinIndex = 9, Id = "railgunner", DisplayName = "Railgunner", BodyName = "RailgunnerBody", AccentColor = new Color(0.92f, 0.36f, 0.22f), SecondaryAccent = new Color(0.20f, 0.30f, 0.36f), SeatOffset = new Vector3(0f, 0.03f, 0.02f), ModelScale = 0.93f, TorsoForwardLeanDeg = 34, HideChildSubstrings = new string[]{"rifle","sniper","weapon","backpack"} },
            new OppressorRiderProfile { SkinIndex = 10, Id = "seeker", DisplayName = "Seeker", BodyName = "SeekerBody", AccentColor = new Color(0.26f, 0.72f, 0.94f), SecondaryAccent = new Color(0.84f, 0.66f, 0.28f), SeatOffset = new Vector3(0f, 0.03f, 0.03f), ModelScale = 0.94f, TorsoForwardLeanDeg = 34, HideChildSubstrings = new string[]{"orb","lotus","staff"} },
            new OppressorRiderProfile { SkinIndex = 11, Id = "drifter", DisplayName = "Drifter", BodyName = "DrifterBody", AccentColor = new Color(0.88f, 0.50f, 0.24f), SecondaryAccent = new Color(0.24f, 0.28f, 0.24f), SeatOffset = new Vector3(0f, 0.06f, -0.02f), ModelScale = 0.85f, TorsoForwardLeanDeg = 32, FootSpreadX = 0.26f, KneeSpreadX = 0.32f, HideChildSubstrings = new string[]{"bag","sack","trash","junk","hammer","wrench","club"} }
        };

        /// <summary>
        /// Takes a raw skin index and returns a profile without ever returning null while the list
        /// is non-empty.
        /// </summary>
        public static OppressorRiderProfile Get(int skinIndex)
        {
            // The bound is read from All.Count at call time, so entries added to the list later
            // are reachable. With twelve entries, Get(12) and Get(-1) both fail this test, while
            // Get(11) passes.
            if (skinIndex < 0 || skinIndex >= All.Count)
            {
                // Out-of-range indexes silently resolve to the first profile, commando, rather
                // than throwing. If the list were emptied, this access would throw
                // ArgumentOutOfRangeException instead.
                return All[0];
            }

            // Direct positional lookup, so Get(8) yields the false_son profile because it sits
            // eighth from zero. The SkinIndex value stored inside the profile is not consulted
            // here.
            return All[skinIndex];
        }
    }
}
