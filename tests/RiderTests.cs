/*
 * Checks how the rider rig mounts a rider and paints the bike from the loadout's skin and livery.
 * It also covers the one-time lobby sync from saved plugin settings and the fallback when a
 * rider's body prefab is missing. SpawnWith sets the loadout, spawns the player and waits a moment
 * for the rig to build its rider. The helpers then read the rig's private `_riderInstance` field
 * and the bike's primary paint renderer. Each test resets the loadout to 0, 0 in a finally block,
 * so a failed assert can't leak a skin or livery into later tests.
 */
using System.Linq;
using OppressorExample;
using OppressorMk2;
using OppressorMk2.Components;
using OppressorMk2.Content;
using RoR2;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class RiderTests
    {
        /// <summary>
        /// The true argument also finds a rig on an inactive child object.
        /// </summary>
        private static OppressorRiderRig Rig(GameObject root) => root.GetComponentInChildren<OppressorRiderRig>(true);

        private static GameObject Rider(OppressorRiderRig rig) => GameHost.Field<GameObject>(rig, "_riderInstance");

        /// <summary>The bike's primary paint colour, as the status line reads it.</summary>
        private static Color Primary(OppressorRiderRig rig) =>
            rig.BikePartRenderers[System.Array.IndexOf(rig.BikePartTags, "paint_primary")].sharedMaterial.color;

        /// <summary>
        /// Compares red, green and blue to three decimals and ignores alpha.
        /// </summary>
        private static void AssertColour(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        private static OppressorRiderRig SpawnWith(int skin, int livery)
        {
            // The null third argument leaves the special selection out of this call.
            GameHost.SetLoadout(skin, livery, null);
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            // The short wait lets the rig create and pose the rider before the test reads it.
            GameHost.Wait(0.1f);
            return Rig(GameHost.Player);
        }

        [Fact]
        public void LoadoutSkinAndLiveryMountRiderAndPaintBike()
        {
            try
            {
                var rig = SpawnWith(3, 6);
                var rider = Rider(rig);
                Assert.Equal("ActiveRider_captain", rider.name);
                // Skin 3 gives the "captain" rider, scaled to 0.89.
                Assert.Equal(0.89f, rider.transform.localScale.x, 3);
                var renderers = rider.GetComponentsInChildren<Renderer>(true);
                Assert.True(renderers.Single(r => r.name == "BodyMesh").enabled);
                Assert.Equal("matmdlCaptain", renderers.Single(r => r.name == "BodyMesh").sharedMaterial.name);
                // The rider's own "Tazer" renderer is kept hidden, while BodyMesh stays visible.
                Assert.False(renderers.Single(r => r.name == "Tazer").enabled);
                // Standing level, the stomach leans once by 55% of the profile's 31 degrees from its unposed rest.
                var stomach = rider.GetComponentsInChildren<Transform>(true).Single(t => t.name == "stomach");
                // 31 × 0.55 = 17.05 degrees, checked to within half a degree.
                Assert.Equal(31f * 0.55f, Vector3.Angle(Vector3.up, stomach.localRotation * Vector3.up), 0.5f);
                AssertColour(new Color(0.13f, 0.14f, 0.16f), Primary(rig));
                // The rider's body mesh is added to the owning character model's base renderer
                // infos, so the model treats it as one of its own renderers.
                Assert.Contains(rig.OwnerCharacterModel.baseRendererInfos, i => i.renderer == renderers.Single(r => r.name == "BodyMesh"));
                // Spawning with skin 3 and livery 6 stores both choices in the plugin's saved
                // settings.
                Assert.Equal(3, OppressorPlugin.LastRiderSkin.Value);
                Assert.Equal(6, OppressorPlugin.LastLiveryIndex.Value);
            }
            finally
            {
                GameHost.SetLoadout(0, 0, null);
            }
        }

        [Fact]
        public void LobbySyncFillsOnlyDefaultSlotsOncePerSession()
        {
            try
            {
                OppressorPlugin.LastRiderSkin.Value = 3;
                OppressorPlugin.LastLiveryIndex.Value = 6;
                // Clearing the flag makes the next lobby act like the first one of the session.
                OppressorPlugin.HasSyncedProfileThisSession = false;

                // The skin was chosen, the livery left at default: only the livery is filled.
                GameHost.SetLoadout(1, 0, null);
                var rig = Rig(GameHost.ShowLobby());
                Assert.Equal(1, rig.ActiveSkinIndex);
                // Livery 6 comes from the saved setting, but the chosen skin 1 is kept instead of
                // the saved skin 3.
                Assert.Equal(6, rig.ActiveLiveryIndex);
                Assert.Equal("ActiveRider_huntress", Rider(rig).name);

                // A second lobby in the same session leaves a default loadout alone.
                GameHost.SetLoadout(0, 0, null);
                rig = Rig(GameHost.ShowLobby());
                // With the sync flag now set, a second lobby leaves both 0 slots unchanged.
                Assert.Equal(0, rig.ActiveSkinIndex);
                Assert.Equal(0, rig.ActiveLiveryIndex);
            }
            finally
            {
                Object.Destroy(GameHost.LobbyDisplay);
                GameHost.SetLoadout(0, 0, null);
                // Object.Destroy only takes effect at the end of the frame, so a short wait lets
                // the lobby display go before the next test.
                GameHost.Wait(0.02f);
            }
        }

        [Fact]
        public void RiderAccentLiveryPaintsInTheRidersAccent()
        {
            try
            {
                // With livery 7, the primary paint follows the rider: roster entry 6's accent for
                // skin 6 and entry 3's accent for skin 3.
                AssertColour(OppressorRiderRoster.All[6].AccentColor, Primary(SpawnWith(6, 7)));
                AssertColour(OppressorRiderRoster.All[3].AccentColor, Primary(SpawnWith(3, 7)));
                // Any other livery, such as 1, uses its own primary colour whatever the rider.
                AssertColour(OppressorLiveries.All[1].PrimaryColor, Primary(SpawnWith(3, 1)));
            }
            finally
            {
                GameHost.SetLoadout(0, 0, null);
            }
        }

        [Fact]
        public void BodyNameWithoutPrefabFallsBackToCommando()
        {
            // Roster profiles are shared and can be changed, so the original BodyName is kept and
            // put back in finally.
            var profile = OppressorRiderRoster.All[2];
            string bodyName = profile.BodyName;
            try
            {
                profile.BodyName = "NoSuchBody";
                var rider = Rider(SpawnWith(2, 0));
                Assert.NotNull(rider);
                var shown = rider.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
                // With an unknown body name, the rider is still built, showing exactly one enabled
                // renderer with the Commando material.
                Assert.Equal("matmdlCommando", Assert.Single(shown).sharedMaterial.name);
            }
            finally
            {
                profile.BodyName = bodyName;
                GameHost.SetLoadout(0, 0, null);
            }
        }
    }
}
