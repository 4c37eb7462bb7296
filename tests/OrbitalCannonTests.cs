/*
 * Drives the orbital cannon special through the shared game host and checks the beacon's flight,
 * its countdown, the single column strike and the skill's recharge. Each test calls SpawnAndLaunch
 * to build a fresh world and fire one beacon, then advances simulated time with Wait and reads the
 * beacon, enemy health and special stock. Done must run at the end so the next test sees an empty
 * world and special variant 0 again. The shared "game" collection keeps xUnit from running these
 * tests in parallel with the other game-host tests.
 */
using System.Linq;
using OppressorExample;
using OppressorMk2.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class OrbitalCannonTests
    {
        /// <summary>
        /// Charges left on the special slot. It reads 0 while a beacon is out and until the
        /// cooldown refills it.
        /// </summary>
        private static int Stock => GameHost.PlayerBody.GetComponent<SkillLocator>().special.stock;

        /// <summary>
        /// FindObjectsOfType skips destroyed objects, so this is null once the beacon has fired. It
        /// throws if two beacons exist at once.
        /// </summary>
        private static OrbitalTrackerBeacon Beacon => Object.FindObjectsOfType<OrbitalTrackerBeacon>().SingleOrDefault();

        /// <summary>A fresh player with the orbital cannon and no crit rolls, launching a beacon along aim.</summary>
        private static void SpawnAndLaunch(Vector3 aim, params Vector3[] enemies)
        {
            GameHost.ClearWorld();
            // The third argument picks special variant 1, the cannon. Done sets it back to 0, the
            // variant the sticky bomb tests use.
            GameHost.SetLoadout(null, null, 1);
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            // With crit chance at zero, a column hit takes off exactly 1440 health, which the
            // assertions compare to one decimal.
            GameHost.PlayerBody.baseCrit = 0f;
            // Each enemy gets 5000 health, so one 1440 hit leaves 3560 and a second hit would show
            // as 2120.
            foreach (var at in enemies) GameHost.SpawnEnemy(at, 5000f);
            GameHost.SetAim(aim);
            GameHost.SetButton("special", true);
            // The press is held for 0.1 s, so every later time in these tests counts from about
            // 0.1 s after launch.
            GameHost.Wait(0.1f);
            GameHost.SetButton("special", false);
        }

        private static float Health(int enemy) => GameHost.Enemies[enemy].GetComponent<HealthComponent>().health;

        private static void Done()
        {
            GameHost.ClearWorld();
            GameHost.SetLoadout(null, null, 0);
        }

        [Fact]
        public void BeaconSticksChargesAndColumnHitsEnemyOnce()
        {
            // Aimed slightly below level, the beacon comes down around the enemy standing 30 units
            // ahead.
            SpawnAndLaunch(new Vector3(0f, -0.05f, 1f), new Vector3(0f, 1f, 30f));
            GameHost.Wait(5f);
            Assert.True(Beacon.IsStuck);
            // Five seconds after sticking, about five seconds remain, so the column fires roughly
            // ten seconds after launch.
            Assert.InRange(Beacon.RemainingSeconds, 4.5f, 5.5f);
            Assert.Equal(0, Stock);

            GameHost.Wait(6f);
            Assert.Null(Beacon);
            Assert.Equal(5000f - 1440f, Health(0), 1);
            Assert.Contains("Play_Oppressor_orbital_blast", Util.SoundLog);
            // Another 23 s without further damage shows that one column hits a body only once.
            GameHost.Wait(23f);
            Assert.Equal(5000f - 1440f, Health(0), 1);
            Assert.Equal(0, Stock);
            // Stock is still 0 at about 34.1 s after launch and back to 1 by 35.3 s, which pins
            // down the refill.
            GameHost.Wait(1.2f);
            Assert.Equal(1, Stock);
            Done();
        }

        [Fact]
        public void ColumnSparesBodiesOutsideItsRadiusAndOwnTeam()
        {
            SpawnAndLaunch(new Vector3(0f, -0.05f, 1f),
                new Vector3(0f, 1f, 30f), new Vector3(20f, 1f, 30f), new Vector3(6f, 1f, 24f));
            GameHost.Enemies[2].GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            GameHost.Wait(11f);
            Assert.Null(Beacon);
            Assert.Equal(5000f - 1440f, Health(0), 1);
            Assert.Equal(5000f, Health(1));
            Assert.Equal(5000f, Health(2));
            Done();
        }

        [Fact]
        public void BeaconWithNothingToHitStopsAfterItsFlightTimeAndStillFires()
        {
            // Fired straight up, the beacon has nothing to hit. The enemy stands about 8.5 units
            // off the launch point, to the side.
            SpawnAndLaunch(Vector3.up, new Vector3(3f, 1f, 8f));
            GameHost.Wait(1.15f);
            Assert.False(Beacon.IsStuck);
            // The beacon stops between 1.25 s and 1.45 s after launch, between 140 and 150 units
            // up.
            GameHost.Wait(0.2f);
            Assert.True(Beacon.IsStuck);
            float height = Beacon.transform.position.y;
            Assert.InRange(height, 140f, 150f);
            GameHost.Wait(1f);
            // Exact equality shows that a beacon stopped in midair doesn't fall or drift.
            Assert.Equal(height, Beacon.transform.position.y);

            GameHost.Wait(9.2f);
            Assert.Null(Beacon);
            // The enemy on the ground still takes the full hit, so the column reaches from the
            // stopped beacon down to ground level.
            Assert.Equal(5000f - 1440f, Health(0), 1);
            Done();
        }
    }
}
