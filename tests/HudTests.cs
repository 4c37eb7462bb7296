/*
 * Reads the HUD component's private fields by name and checks that the fuel bar's fill and colour,
 * the C4 badge text, and the drain and regen chevron rows follow the player's flight controller.
 * Each test clears the world and spawns a fresh player first, so the HUD starts from a full tank
 * with no bricks.
 */
using System.Linq;
using OppressorExample;
using OppressorMk2.Components;
using OppressorMk2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class HudTests
    {
        private static T Part<T>(string name) =>
            GameHost.Field<T>(GameHost.Hud.GetComponentInChildren<OppressorHud>(true), name);

        /// <summary>
        /// The fill width is the fill rect's anchorMax.x, a fraction from 0 to 1.
        /// </summary>
        private static float Fill => Part<RectTransform>("_fuelFillRt").anchorMax.x;

        private static Color FillColour => Part<Image>("_fuelFill").color;

        /// <summary>
        /// Counts only chevrons whose own GameObject is active, whatever their parents' state.
        /// </summary>
        private static int Shown(string chevrons) => Part<Image[]>(chevrons).Count(i => i.gameObject.activeSelf);

        private static OppressorFlightController Flight => GameHost.Player.GetComponent<OppressorFlightController>();

        private static void Tap(string button)
        {
            GameHost.SetButton(button, true);
            GameHost.Wait(0.04f);
            GameHost.SetButton(button, false);
        }

        [Fact]
        public void FillFollowsFuelAndBadgeCountsBricks()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.Wait(0.1f);
            Assert.True(Part<GameObject>("_root").activeSelf);
            Assert.Equal(1f, Fill);
            // With no bricks the whole badge is grey. After one special tap, only "C4" turns red
            // and the count 1/5 sits outside the colour tag.
            Assert.Equal("<color=#99A4B2>C4 0/5</color>", Part<TextMeshProUGUI>("_c4BadgeText").text);

            Tap("special");
            GameHost.Wait(0.5f);
            Assert.Equal("<color=#FF4540>C4</color> 1/5", Part<TextMeshProUGUI>("_c4BadgeText").text);

            GameHost.SetButton("jump", true);
            GameHost.Wait(4f);
            GameHost.SetButton("jump", false);
            // Four seconds of hovering from full leaves the fill between 0.5 and 0.6, and it must
            // match FuelFraction to 3 decimals.
            Assert.InRange(Fill, 0.5f, 0.6f);
            Assert.Equal(Flight.FuelFraction, Fill, 3);
            GameHost.ClearWorld();
        }

        [Fact]
        public void FillColourStates()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.Wait(0.1f);
            // At full fuel the colour is animated, so two samples 0.2 s apart must differ, and it
            // is mostly green.
            var fullA = FillColour;
            GameHost.Wait(0.2f);
            Assert.NotEqual(fullA, FillColour);
            Assert.True(FillColour.g > 0.7f && FillColour.b < 0.35f);

            GameHost.SetButton("jump", true);
            GameHost.Wait(2f);
            // Mid-tank while climbing, the colour is one fixed amber value.
            Assert.Equal(new Color(0.95f, 0.78f, 0.16f, 0.96f), FillColour);

            GameHost.Wait(5f);
            GameHost.SetButton("jump", false);
            // Below 20% fuel the colour pulses again, now mostly red.
            Assert.True(Flight.FuelFraction < 0.2f);
            var lowA = FillColour;
            GameHost.Wait(0.1f);
            Assert.NotEqual(lowA, FillColour);
            Assert.True(FillColour.r > 0.6f && FillColour.g < 0.25f);
            GameHost.ClearWorld();
        }

        [Fact]
        public void ChevronTiersFollowTheFuelRate()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.SetButton("jump", true);
            GameHost.Wait(2f);
            // Expected chevron tiers: climbing shows 2 drain, landed shows 2 regen, landed in jet
            // mode shows 1 regen, and climbing in jet mode shows 3 drain.
            Assert.Equal((2, 0), (Shown("_drainChevrons"), Shown("_regenChevrons")));

            GameHost.SetButton("jump", false);
            // Polls for landing for at most 10 s. The extra step afterwards lets the regen state
            // show on the HUD.
            for (int i = 0; i < 100 && !GameHost.PlayerBody.characterMotor.isGrounded; i++) GameHost.Wait(0.1f);
            GameHost.Wait(0.1f);
            Assert.Equal((0, 2), (Shown("_drainChevrons"), Shown("_regenChevrons")));

            Tap("sprint");
            GameHost.Wait(0.1f);
            Assert.Equal((0, 1), (Shown("_drainChevrons"), Shown("_regenChevrons")));

            GameHost.SetButton("jump", true);
            GameHost.Wait(1f);
            GameHost.SetButton("jump", false);
            Assert.Equal((3, 0), (Shown("_drainChevrons"), Shown("_regenChevrons")));
            GameHost.ClearWorld();
        }
    }
}
