using System.Linq;
using OppressorExample;
using OppressorMk2.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    /// <summary>Lock-on and homing missiles.</summary>
    [Collection("game")]
    public class SecondaryTests
    {
        /// <summary>A fresh player with no crit chance, aiming ahead, with an enemy at that point.</summary>
        private static HealthComponent SpawnWithEnemy(Vector3 enemyAt)
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.PlayerBody.baseCrit = 0f;
            GameHost.SetAim(Vector3.forward);
            return GameHost.SpawnEnemy(enemyAt, 1000f).GetComponent<HealthComponent>();
        }

        private static OppressorLockOnTracker Tracker => GameHost.Player.GetComponent<OppressorLockOnTracker>();

        private static GenericSkill Secondary => GameHost.Player.GetComponent<SkillLocator>().secondary;

        /// <summary>Aim at the given yaw (degrees right of +z).</summary>
        private static void AimYaw(float degrees) => GameHost.SetAim(Quaternion.Euler(0f, degrees, 0f) * Vector3.forward);

        /// <summary>Holds secondary for that long; returns how many missiles left the pods.</summary>
        private static int Fire(float seconds)
        {
            Util.SoundLog.Clear();
            GameHost.SetButton("secondary", true);
            GameHost.Wait(seconds);
            GameHost.SetButton("secondary", false);
            return Util.SoundLog.Count(s => s.StartsWith("Play_Oppressor_missile_launch"));
        }

        [Fact]
        public void LockedEnemyTakesTheMissileDamage()
        {
            // Inside the lock cone but 15 degrees off the aim line, over 10 m aside: only a homing missile reaches it.
            var enemy = SpawnWithEnemy(Quaternion.Euler(0f, 15f, 0f) * new Vector3(0f, 0f, 40f) + Vector3.up);
            Util.SoundLog.Clear();
            GameHost.Wait(0.6f);
            Assert.True(Tracker.IsLocked);
            Assert.Contains("Play_Oppressor_lock_solid", Util.SoundLog);

            Assert.Equal(1, Fire(0.1f));
            GameHost.Wait(1.5f);
            Assert.Empty(Object.FindObjectsOfType<OppressorMissileProjectile>());
            Assert.Equal(1000f - 12f * 6f, enemy.health, 3);
            Assert.Equal(9, Secondary.stock);
            GameHost.Wait(4f);
            Assert.Equal(10, Secondary.stock);
            GameHost.ClearWorld();
        }

        [Fact]
        public void LockAcquiresInsideLimitsAndDropsOnlyPastWiderLimits()
        {
            var enemy = SpawnWithEnemy(new Vector3(0f, 1f, 140f)).gameObject;
            bool LockedAt(Vector3 at, float yaw, float wait)
            {
                enemy.transform.position = at;
                AimYaw(yaw);
                GameHost.Wait(wait);
                return Tracker.IsLocked;
            }

            Assert.False(LockedAt(new Vector3(0f, 1f, 140f), 0f, 0.6f));
            Assert.True(LockedAt(new Vector3(0f, 1f, 130f), 0f, 0.6f));
            Assert.True(LockedAt(new Vector3(0f, 1f, 150f), 0f, 0.3f));
            Assert.False(LockedAt(new Vector3(0f, 1f, 160f), 0f, 0.1f));

            Assert.False(LockedAt(new Vector3(0f, 1f, 40f), 25f, 0.6f));
            Assert.True(LockedAt(new Vector3(0f, 1f, 40f), 18f, 0.6f));
            Assert.True(LockedAt(new Vector3(0f, 1f, 40f), 27f, 0.3f));
            Assert.False(LockedAt(new Vector3(0f, 1f, 40f), 32f, 0.1f));
            GameHost.ClearWorld();
        }

        [Fact]
        public void LockDurationShrinksWithAttackSpeed()
        {
            SpawnWithEnemy(new Vector3(0f, 1f, 40f));
            // Seconds from the search picking the target to a full lock.
            float SecondsToLock(float attackSpeed)
            {
                // Aiming far off drops the lock at once; aiming back starts a fresh one.
                AimYaw(90f);
                GameHost.Wait(0.1f);
                GameHost.PlayerBody.baseAttackSpeed = attackSpeed;
                AimYaw(0f);
                while (!Tracker.CurrentTarget)
                {
                    GameHost.Wait(Time.fixedDeltaTime);
                }
                float t = 0f;
                while (!Tracker.IsLocked && t < 2f)
                {
                    GameHost.Wait(Time.fixedDeltaTime);
                    t += Time.fixedDeltaTime;
                }
                return t;
            }

            // 0.4 s divided by attack speed, which counts from 0.5 to 4 only; the first frame's step is not timed.
            Assert.InRange(SecondsToLock(1f), 0.37f, 0.41f);
            Assert.InRange(SecondsToLock(2f), 0.17f, 0.21f);
            Assert.InRange(SecondsToLock(8f), 0.07f, 0.11f);
            Assert.InRange(SecondsToLock(0.25f), 0.77f, 0.81f);
            GameHost.ClearWorld();
        }

        [Fact]
        public void HeldSecondaryIsGatedByFireRateAndStock()
        {
            // The enemy is behind, so nothing is locked and every missile flies straight.
            SpawnWithEnemy(new Vector3(0f, 1f, -40f));
            Assert.Equal(1, Fire(0.02f));
            GameHost.Wait(0.52f);
            Assert.False(Tracker.CanFireMissileNow);
            GameHost.Wait(0.06f);
            Assert.True(Tracker.CanFireMissileNow);

            // 9 left plus one recharged after 4 s, at one per 0.6 s, then none at empty stock.
            Assert.Equal(10, Fire(7f));
            Assert.Equal(0, Secondary.stock);
            GameHost.ClearWorld();
        }

        [Fact]
        public void MoreMissileFiresSalvoOfThreeWithStackDamage()
        {
            foreach (var (stacks, perMissile) in new[] { (1, 72f), (2, 108f) })
            {
                var enemy = SpawnWithEnemy(new Vector3(0f, 1f, 40f));
                GameHost.GiveItem("MoreMissile", stacks);
                GameHost.Wait(0.6f);
                Assert.Equal(1, Fire(0.02f));
                Assert.Equal(3, Object.FindObjectsOfType<OppressorMissileProjectile>().Length);
                GameHost.Wait(1.5f);
                Assert.Equal(1000f - 3f * perMissile, enemy.health, 3);
            }
            GameHost.ClearWorld();
        }
    }
}
