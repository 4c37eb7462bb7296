/*
 * Drives the player's flight controller through GameHost inputs and small time steps. It checks
 * fuel drain and refill, stalls, wall crashes, ramming, running as a client with authority, and
 * teleport refuelling against numbers the controller must meet. Every test starts from Spawn,
 * which clears the world, and tests that add walls or enemies clear it again at the end. Jet mode
 * comes from the sprint tap in JetForward, after which the forward stick stays held.
 */
using System;
using OppressorExample;
using OppressorMk2.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class FlightTests
    {
        /// <summary>A fresh player on the floor and its flight controller.</summary>
        private static OppressorFlightController Spawn()
        {
            GameHost.ClearWorld();
            return GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f)).GetComponent<OppressorFlightController>();
        }

        /// <summary>Steps the game until the condition holds, failing after the given seconds.</summary>
        private static void WaitUntil(Func<bool> done, float seconds)
        {
            // The condition is checked before each 0.02 s step, so one that already holds returns
            // without stepping. The timeout is asserted before every wait.
            for (float t = 0f; !done(); t += 0.02f)
            {
                Assert.True(t < seconds, "timed out");
                GameHost.Wait(0.02f);
            }
        }

        /// <summary>Sprint toggles jet mode on the press edge; then full forward stick.</summary>
        private static void JetForward()
        {
            GameHost.SetButton("sprint", true);
            // The press is held for two steps so the controller sees the press edge before the
            // release.
            GameHost.Wait(0.04f);
            GameHost.SetButton("sprint", false);
            GameHost.SetMove(0f, 1f);
        }

        [Fact]
        public void HoverClimbBurnsFuelThenLandsAndRefills()
        {
            var flight = Spawn();
            var motor = GameHost.PlayerBody.characterMotor;
            float startY = GameHost.Player.transform.position.y;

            GameHost.SetButton("jump", true);
            GameHost.Wait(2f);
            // Two seconds of climbing from a full 200 must cost 48 ± 1, about 24 per second. The
            // climb must also gain 14 to 17 units of height.
            Assert.InRange(flight.CurrentFuel, 200f - 48f - 1f, 200f - 48f + 1f);
            Assert.InRange(GameHost.Player.transform.position.y - startY, 14f, 17f);

            GameHost.SetButton("jump", false);
            WaitUntil(() => motor.isGrounded, 8f);
            GameHost.Wait(0.1f);
            // A tenth of a second after landing, fuel must refill at 72 per second. A second later
            // the tank must read exactly MaxFuel, so the refill stops at the maximum.
            Assert.Equal(72f, flight.FuelChangeRate, 1f);
            GameHost.Wait(1f);
            Assert.Equal(flight.MaxFuel, flight.CurrentFuel);
        }

        [Fact]
        public void StallHoldsUntilTwentyPercentFuelOnTheGround()
        {
            var flight = Spawn();
            var motor = GameHost.PlayerBody.characterMotor;
            GameHost.SetButton("jump", true);
            WaitUntil(() => flight.IsFuelStalled, 10f);
            GameHost.Wait(0.5f);
            Assert.True(motor.velocity.y < -3f, "a stalled bike sinks even with jump held");

            GameHost.SetButton("jump", false);
            WaitUntil(() => motor.isGrounded, 20f);
            // While fuel is below StallUnlockFraction, the stall must hold at every step. One step
            // after the fraction crosses it, the stall must clear.
            while (flight.FuelFraction < OppressorFlightController.StallUnlockFraction)
            {
                Assert.True(flight.IsFuelStalled);
                GameHost.Wait(0.02f);
            }
            GameHost.Wait(0.02f);
            Assert.False(flight.IsFuelStalled);
        }

        [Fact]
        public void WallCrashCostsTenToThirtyFivePercentButNeverKills()
        {
            Spawn();
            var health = GameHost.PlayerBody.healthComponent;
            float full = health.fullCombinedHealth;
            GameHost.AddWall(new Vector3(0f, 5f, 40f), new Vector3(20f, 10f, 1f));
            JetForward();

            WaitUntil(() => health.combinedHealth < full, 5f);
            // A single crash must cost between 10% and 35% of full combined health.
            Assert.InRange((full - health.combinedHealth) / full, 0.10f, 0.35f);
            Assert.True(GameHost.PlayerBody.characterMotor.velocity.z < 0f, "the bike bounces off the wall");

            // Driving on into the wall crashes again and again: the rider is left with 1 health.
            GameHost.Wait(15f);
            // Repeated crashes must bottom out at exactly 1 health and never kill.
            Assert.Equal(1f, health.combinedHealth);
            Assert.True(health.alive);
            GameHost.ClearWorld();
        }

        [Fact]
        public void RammingDamagesByDamageAndSpeedOncePerTargetCooldown()
        {
            var flight = Spawn();
            var enemy = GameHost.SpawnEnemy(new Vector3(0f, 0f, 40f), 1000f).GetComponent<HealthComponent>();
            JetForward();

            WaitUntil(() => enemy.combinedHealth < 1000f, 5f);
            // Expected damage is damage * 1.5 * clamp(speed / BaseJetSpeed, 0.75, 2.2). At twice
            // the base speed the factor is 2, giving 3 × damage, and a critical hit doubles that
            // again.
            float expected = GameHost.PlayerBody.damage * 1.5f * Mathf.Clamp(flight.CurrentSpeed / OppressorFlightController.BaseJetSpeed, 0.75f, 2.2f);
            Assert.Equal(expected * (enemy.lastHit.crit ? 2f : 1f), 1000f - enemy.combinedHealth, 0.01f);
            float afterFirst = enemy.combinedHealth;

            // The target stays in the bike's path, but is not hit again inside its 0.5 s cooldown.
            GameHost.Wait(0.4f);
            Assert.Equal(afterFirst, enemy.combinedHealth);
            // The enemy started at z = 40, so being past 40.5 shows it was pushed.
            Assert.True(enemy.transform.position.z > 40.5f, "the rammed enemy is pushed");
            GameHost.ClearWorld();
        }

        [Fact]
        public void RiderOnAClientWithAuthorityRamsCrashesAndSlams()
        {
            // Flight runs only where the body has authority; here that is a client, not the server.
            NetworkServer.active = false;
            try
            {
                Spawn();
                var health = GameHost.PlayerBody.healthComponent;
                var rammed = GameHost.SpawnEnemy(new Vector3(0f, 0f, 30f), 1000f).GetComponent<HealthComponent>();
                GameHost.AddWall(new Vector3(0f, 5f, 60f), new Vector3(20f, 10f, 1f));
                JetForward();
                WaitUntil(() => health.combinedHealth < health.fullCombinedHealth, 8f);
                Assert.True(rammed.combinedHealth < 1000f, "the rammed enemy takes damage");

                // A jet dive with fall boots onto the floor slams the enemy beside the landing point.
                Spawn();
                GameHost.GiveItem("FallBoots", 1);
                var slammed = GameHost.SpawnEnemy(new Vector3(3f, 1f, 0f), 1000f).GetComponent<HealthComponent>();
                GameHost.SetButton("jump", true);
                // The rider climbs for 3 s, aims steeply down with a slight forward lean, and jets
                // into the floor beside the enemy placed 3 units to the side.
                GameHost.Wait(3f);
                GameHost.SetButton("jump", false);
                GameHost.SetAim(new Vector3(0f, -1f, 0.05f));
                JetForward();
                WaitUntil(() => slammed.combinedHealth < 1000f, 4f);
            }
            finally
            {
                NetworkServer.active = true;
                GameHost.ClearWorld();
            }
        }

        [Fact]
        public void TeleportRaisesFuelToThirtyFivePercentAndNeverLowersIt()
        {
            var flight = Spawn();
            GameHost.SetButton("jump", true);
            // Drains fuel below 30 (15% of the 200 tank) so the teleport has something to raise.
            WaitUntil(() => flight.CurrentFuel < 30f, 10f);
            GameHost.SetButton("jump", false);

            GameHost.Teleport(new Vector3(0f, 5f, 300f));
            // A teleport with low fuel must lift it to exactly MaxFuel * VoidRespawnMinFraction
            // and clear any stall.
            Assert.Equal(flight.MaxFuel * OppressorFlightController.VoidRespawnMinFraction, flight.CurrentFuel, 0.01f);
            Assert.False(flight.IsFuelStalled);

            WaitUntil(() => flight.CurrentFuel >= flight.MaxFuel, 10f);
            GameHost.Teleport(new Vector3(0f, 5f, 0f));
            // A teleport with a full tank must leave fuel unchanged, since it only ever raises
            // fuel.
            Assert.Equal(flight.MaxFuel, flight.CurrentFuel);
            GameHost.ClearWorld();
        }
    }
}
