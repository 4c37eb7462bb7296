/*
 * Kills a spawned player and checks what the death leaves behind. A normal death disables flight,
 * logs the explosion and crash sounds, and stops and mutes every loop. It also spawns exactly one
 * wreck, with one mesh per bike part and the bike's forward speed, and hands the camera to a
 * detached ragdoll rider; both wreck and rider are gone within 20 s. A void death must do none of
 * this.
 */
using System.Collections.Generic;
using System.Linq;
using OppressorExample;
using OppressorMk2.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class DeathTests
    {
        /// <summary>The wreckage roots in the scene: loose rigid bodies whose name marks them as wrecks.</summary>
        private static List<Rigidbody> Wrecks() =>
            Object.FindObjectsOfType<Rigidbody>().Where(rb => !rb.transform.parent && rb.name.Contains("Wreck")).ToList();

        [Fact]
        public void DeathSpawnsWreckageAndDetachesTheRider()
        {
            var player = GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.SetMove(0f, 1f);
            GameHost.Wait(1f);
            var before = Wrecks();
            // Clearing the log means only sounds played from the kill onward are checked.
            Util.SoundLog.Clear();

            Assert.True(GameHost.Kill());
            GameHost.Wait(0.5f);

            Assert.False(GameHost.PlayerBody.healthComponent.alive);
            Assert.False(player.GetComponent<OppressorFlightController>().enabled);
            Assert.Contains("Play_Oppressor_c4_explode", Util.SoundLog);
            Assert.Contains("Play_Oppressor_crash_metal", Util.SoundLog);
            var loops = player.GetComponentsInChildren<AudioSource>(true);
            Assert.NotEmpty(loops);
            foreach (var source in loops)
            {
                Assert.False(source.isPlaying);
                Assert.Equal(0f, source.volume);
            }

            // Assert.Single fails if the kill made no new wreck or more than one.
            var wreck = Assert.Single(Wrecks().Except(before));
            var rig = player.GetComponentInChildren<OppressorRiderRig>(true);
            Assert.Equal(rig.BikePartRenderers.Length, wreck.GetComponentsInChildren<MeshFilter>(true).Length);
            // The second of forward input before the kill gives the bike the speed the wreck
            // should inherit.
            Assert.True(wreck.velocity.z > 3f, "the wreck carries the bike's forward speed");

            var camera = player.GetComponent<CameraTargetParams>();
            var pivot = camera.cameraPivotTransform;
            Assert.NotNull(pivot);
            Assert.False(pivot.IsChildOf(player.transform), "the camera follows the detached rider");
            var riderRoot = pivot;
            while (riderRoot.parent) riderRoot = riderRoot.parent;
            Assert.True(riderRoot.GetComponentsInChildren<Rigidbody>(true).Length > 1, "the rider is a ragdoll");
            Assert.True(camera.dontRaycastToPivot);

            // Killing a player who is already dead must return false.
            Assert.False(GameHost.Kill());
            GameHost.Wait(20f);
            // A destroyed Unity object converts to false, so these two asserts check that wreck
            // and rider were destroyed within 20 s.
            Assert.False(wreck);
            Assert.False(riderRoot);
        }

        [Fact]
        public void VoidDeathLeavesNoWreckageOrExplosion()
        {
            var player = GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.Wait(0.5f);
            var before = Wrecks();
            Util.SoundLog.Clear();

            Assert.True(GameHost.Kill(voidDeath: true));
            GameHost.Wait(0.5f);

            Assert.False(player.GetComponent<OppressorFlightController>().enabled);
            Assert.Empty(Wrecks().Except(before));
            Assert.DoesNotContain("Play_Oppressor_c4_explode", Util.SoundLog);
            Assert.DoesNotContain("Play_Oppressor_crash_metal", Util.SoundLog);
            var pivot = player.GetComponent<CameraTargetParams>().cameraPivotTransform;
            // The pivot may be missing, or it may still sit under the player. Either way, the
            // rider never left the bike.
            Assert.True(!pivot || pivot.IsChildOf(player.transform), "the rider stays on the bike");
        }
    }
}
