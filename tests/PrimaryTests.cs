/*
 * Tests the primary twin nose guns: their damage per shot, the alternating shot sounds, how a shot
 * aimed behind the bike is clamped, and spread bloom. Spawn builds a fresh player with no crit
 * chance, aims it forward and lets bloom drain. Each test then drives the fire button or the
 * weapon state machine, reading enemy health, the sound log and the body's spreadBloom. Every test
 * clears the world at the end.
 */
using System.Linq;
using OppressorExample;
using OppressorMk2.SkillStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    /// <summary>The twin nose guns.</summary>
    [Collection("game")]
    public class PrimaryTests
    {
        /// <summary>A fresh player with no crit chance, so every hit deals exactly its damage.</summary>
        private static CharacterBody Spawn()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.PlayerBody.baseCrit = 0f;
            GameHost.SetAim(Vector3.forward);
            // Lets the static bloom of earlier shots drain away.
            GameHost.Wait(1.5f);
            return GameHost.PlayerBody;
        }

        /// <summary>
        /// A prefix match counts every variant of the gun sound, so both guns' shots are included.
        /// </summary>
        private static string[] GunSounds() => Util.SoundLog.Where(s => s.StartsWith("Play_Oppressor_mg_shot")).ToArray();

        [Fact]
        public void HeldPrimaryDamagesEnemyAhead()
        {
            Spawn();
            var health = GameHost.SpawnEnemy(new Vector3(0f, 1f, 15f), 1000f).GetComponent<HealthComponent>();
            Util.SoundLog.Clear();
            GameHost.SetButton("primary", true);
            GameHost.Wait(1f);
            GameHost.SetButton("primary", false);

            var sounds = GunSounds();
            int shots = sounds.Length;
            // Holding fire for one second gives between 6 and 8 shots.
            Assert.InRange(shots, 6, 8);
            for (int i = 1; i < shots; i++)
            {
                // No two shots in a row play the same sound, so the two guns take turns.
                Assert.NotEqual(sounds[i - 1], sounds[i]);
            }
            // Each shot deals 12 with crits off, so for example 7 shots leave 1000 − 84 = 916
            // health.
            Assert.Equal(1000f - 12f * shots, health.health, 3);
            GameHost.ClearWorld();
        }

        [Fact]
        public void ShotAimedBehindIsClampedToGimbalLimit()
        {
            Spawn();
            // One enemy where the crosshair is (135 degrees right of the bike's nose), one at the 45-degree limit.
            var behind = GameHost.SpawnEnemy(new Vector3(12f, 1f, -11f), 1000f).GetComponent<HealthComponent>();
            // This enemy sits in front of the nose, about 43 degrees to the right of forward.
            var atLimit = GameHost.SpawnEnemy(new Vector3(12f, 1f, 13f), 1000f).GetComponent<HealthComponent>();
            GameHost.SetAim(new Vector3(1f, 0f, -1f));
            // Yaw 0 points the bike's nose along +z while the aim points 135 degrees away from it.
            GameHost.Player.GetComponent<CharacterDirection>().yaw = 0f;
            // Putting NoseMachineGun straight into the "Weapon" state machine fires a shot with no
            // button press. The asserts right after it see only that first shot.
            GameHost.Player.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").SetNextState(new NoseMachineGun());

            Assert.Equal(1000f, behind.health);
            // 988 is one 12-damage shot. The enemy behind keeps full health, so the shot went to
            // the clamped direction and not to the crosshair.
            Assert.Equal(988f, atLimit.health, 3);
            GameHost.ClearWorld();
        }

        [Fact]
        public void BloomGrowsWithSustainedFireAndResetsAfterPause()
        {
            var body = Spawn();
            // Fast enough for each shot to add more bloom than the pause between shots drains.
            body.baseAttackSpeed = 2f;
            // Samples spreadBloom after every physics tick and keeps the highest value, so the
            // peak between two shots is caught.
            float PeakBloomOver(float seconds)
            {
                float peak = 0f;
                for (float t = 0f; t < seconds; t += Time.fixedDeltaTime)
                {
                    GameHost.Wait(Time.fixedDeltaTime);
                    peak = Mathf.Max(peak, body.spreadBloom);
                }
                return peak;
            }

            GameHost.SetButton("primary", true);
            // 0.06 s covers only the opening shot or shots, which sets the bloom baseline.
            float first = PeakBloomOver(0.06f);
            GameHost.Wait(2f);
            float sustained = PeakBloomOver(0.3f);
            GameHost.SetButton("primary", false);
            // After 1.5 s without firing, bloom has drained, so the next burst should match the
            // first one.
            GameHost.Wait(1.5f);
            GameHost.SetButton("primary", true);
            float afterPause = PeakBloomOver(0.06f);
            GameHost.SetButton("primary", false);

            // The 0.05 margin makes sure sustained fire really built up bloom and didn't just add
            // noise.
            Assert.True(sustained > first + 0.05f, $"sustained {sustained} first {first}");
            Assert.Equal(first, afterPause, 3);
            GameHost.ClearWorld();
        }
    }
}
