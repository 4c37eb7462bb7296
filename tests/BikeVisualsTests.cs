/*
 * Tests visual and audio effects on a spawned player. The two turbine loops, found by clip name,
 * must crossfade from hover to jet after sprinting forward into jet mode. The generated flare
 * glare texture must be opaque at its centre and clear at its edge.
 */
using System.Linq;
using OppressorExample;
using OppressorMk2.Components;
using OppressorMk2.Content;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class BikeVisualsTests
    {
        private static AudioSource Loop(GameObject player, string clip) =>
            player.GetComponentsInChildren<AudioSource>(true).Single(s => s.clip && s.clip.name == clip);

        [Fact]
        public void TurbineAudioFollowsHoverAndJet()
        {
            var player = GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.Wait(1f);
            var hover = Loop(player, "loop_turbine_hover");
            var jet = Loop(player, "loop_turbine_jet");
            Assert.True(hover.isPlaying);
            Assert.True(hover.volume > 0.1f, $"hover loop audible, was {hover.volume}");
            Assert.True(jet.volume < 0.02f, $"jet loop near silent, was {jet.volume}");

            // Holding sprint with full forward stick for a second has to leave the controller in
            // jet mode before the volumes are compared.
            GameHost.SetButton("sprint", true);
            GameHost.SetMove(0f, 1f);
            GameHost.Wait(1f);
            GameHost.SetButton("sprint", false);
            Assert.True(player.GetComponent<OppressorFlightController>().IsJetMode);
            Assert.True(jet.isPlaying);
            Assert.True(jet.volume > hover.volume, $"jet {jet.volume} louder than hover {hover.volume}");
        }

        [Fact]
        public void FlareGlareIsOpaqueInsideItsEdgeFade()
        {
            var glare = (Texture2D)OppressorVFX.GetFlareGlareMaterial().mainTexture;
            // Reads the private _pixels array, which is indexed row * 128 + column. So 64 * 128 +
            // 127 is the last column of row 64.
            var pixels = GameHost.Field<Color[]>(glare, "_pixels");
            // The centre of the 128-pixel texture is fully opaque; the middle of its right edge (r = 1) is clear.
            Assert.Equal(1f, pixels[64 * 128 + 64].a, 3);
            Assert.Equal(0f, pixels[64 * 128 + 127].a, 3);
        }
    }
}
