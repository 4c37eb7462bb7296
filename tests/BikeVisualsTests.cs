using System.Linq;
using OppressorExample;
using OppressorMk2.Components;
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

            GameHost.SetButton("sprint", true);
            GameHost.SetMove(0f, 1f);
            GameHost.Wait(1f);
            GameHost.SetButton("sprint", false);
            Assert.True(player.GetComponent<OppressorFlightController>().IsJetMode);
            Assert.True(jet.isPlaying);
            Assert.True(jet.volume > hover.volume, $"jet {jet.volume} louder than hover {hover.volume}");
        }
    }
}
