/*
 * Tests the utility dodge: its flares remove hostile projectiles nearby and clear enemy AI
 * targets, and the dash follows move input or, with none, the aim. Each test clears the world,
 * spawns the player, places projectiles or enemies, and presses utility through the Dodge helper.
 * It then reads projectile state, the AI's current enemy, the motor's velocity, utility stock and
 * the sound log.
 */
using OppressorExample;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class UtilityTests
    {
        private static int UtilityStock => GameHost.Player.GetComponent<SkillLocator>().utility.stock;

        /// <summary>Presses and releases utility, running the given time with it held.</summary>
        private static void Dodge(float seconds)
        {
            GameHost.SetButton("utility", true);
            GameHost.Wait(seconds);
            GameHost.SetButton("utility", false);
        }

        [Fact]
        public void FlaresDeleteNearProjectilesAndDivertEnemyAI()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            // The projectile 4 units away is in flare range, while the one 60 units away is not.
            var near = GameHost.SpawnProjectile(new Vector3(4f, 1f, 0f));
            var far = GameHost.SpawnProjectile(new Vector3(60f, 1f, 0f));
            var enemy = GameHost.SpawnEnemy(new Vector3(10f, 1f, 0f), 1000f);
            GameHost.SetMove(1f, 0f);
            Dodge(0.3f);

            // Either a destroyed or a deactivated projectile counts as removed.
            Assert.False(near && near.activeSelf);
            Assert.True(far && far.activeSelf);
            Assert.Contains("Play_Oppressor_flare_intercept", Util.SoundLog);
            // The flares clear the enemy AI's current target.
            Assert.Null(enemy.GetComponent<BaseAI>().currentEnemy.gameObject);
            var velocity = GameHost.PlayerBody.characterMotor.velocity;
            // With move input along +x, the dash speed lies between 43 and 46 along x, with almost
            // no sideways speed.
            Assert.InRange(velocity.x, 43f, 46f);
            Assert.InRange(Mathf.Abs(velocity.z), 0f, 0.5f);
            Assert.Equal(0, UtilityStock);

            Util.SoundLog.Clear();
            // At zero stock, a second press plays no flare sound, so nothing fires.
            Dodge(0.1f);
            Assert.DoesNotContain("Play_Oppressor_flare_pop", Util.SoundLog);
            GameHost.Wait(6.5f);
            // Stock is back to 1 about 6.9 s after the first dodge.
            Assert.Equal(1, UtilityStock);
            GameHost.SetMove(0f, 0f);
            GameHost.ClearWorld();
        }

        [Fact]
        public void OwnTeamProjectilesAreKept()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            var own = GameHost.SpawnProjectile(new Vector3(3f, 1f, 0f));
            // Only this projectile is moved to the player's team, so the other one stays hostile.
            own.GetComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            var hostile = GameHost.SpawnProjectile(new Vector3(-3f, 1f, 0f));
            Dodge(0.3f);

            Assert.True(own && own.activeSelf);
            Assert.False(hostile && hostile.activeSelf);
            GameHost.ClearWorld();
        }

        [Fact]
        public void DodgeFollowsTheAimWithoutMoveInput()
        {
            GameHost.ClearWorld();
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.SetMove(0f, 0f);
            // With no move input, the dash should follow this aim, halfway between −x and +z.
            GameHost.SetAim(new Vector3(-1f, 0f, 1f));
            Dodge(0.1f);

            var velocity = GameHost.PlayerBody.characterMotor.velocity;
            var flat = new Vector3(velocity.x, 0f, velocity.z);
            Assert.InRange(flat.magnitude, 40f, 46f);
            // The flat velocity is within 3 degrees of the aim direction, at a speed of 40 to 46.
            Assert.InRange(Vector3.Angle(flat, new Vector3(-1f, 0f, 1f)), 0f, 3f);
            GameHost.ClearWorld();
        }
    }
}
