/*
 * Tests the sticky bomb special: a tap throws a brick that sticks to what it hits, a hold
 * detonates all bricks, and a tap with no stock detonates instead of throwing. It also checks the
 * cap on live bricks and their removal after about ninety seconds. Spawn selects special variant 0
 * and turns off crits. Special presses and releases the button and then lets time run. The checks
 * read the player's StickyBombController, the static GlobalActiveBricks list, special stock, enemy
 * health and the sound log.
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
    public class StickyBombTests
    {
        /// <summary>
        /// The controller that tracks this player's live bricks.
        /// </summary>
        private static StickyBombController Bombs => GameHost.Player.GetComponent<StickyBombController>();

        /// <summary>
        /// Stock starts at 2, since two quick throws bring it to 0 in the empty-stock test.
        /// </summary>
        private static int Stock => GameHost.PlayerBody.GetComponent<SkillLocator>().special.stock;

        /// <summary>A fresh player with the sticky bombs, no crit rolls, aiming ahead.</summary>
        private static void Spawn()
        {
            GameHost.ClearWorld();
            GameHost.SetLoadout(null, null, 0);
            GameHost.SpawnPlayer(new Vector3(0f, 1f, 0f));
            GameHost.PlayerBody.baseCrit = 0f;
            GameHost.SetAim(Vector3.forward);
        }

        /// <summary>Presses the special for that long, then lets go and runs on a little.</summary>
        private static void Special(float hold, float after = 0.5f)
        {
            // A 0.05 s press is a tap. The 0.4 s press in the first test counts as a hold.
            GameHost.SetButton("special", true);
            GameHost.Wait(hold);
            GameHost.SetButton("special", false);
            GameHost.Wait(after);
        }

        [Fact]
        public void TapThrowsBrickThatSticksAndHoldDetonatesIt()
        {
            Spawn();
            var enemy = GameHost.SpawnEnemy(new Vector3(0f, 1f, 12f), 1000f);
            var health = enemy.GetComponent<HealthComponent>();
            Special(0.05f, 1f);
            Assert.Equal(1, Bombs.ActiveBrickCount);
            Assert.Equal(1, Stock);
            Assert.Contains("Play_Oppressor_c4_stick", Util.SoundLog);
            // GlobalActiveBricks holds every player's bricks, so the owner filter picks out this
            // player's single brick.
            var brick = StickyBombController.GlobalActiveBricks.Single(b => b.Owner == GameHost.Player);

            // Stuck to the enemy, it rides along when the enemy moves.
            Vector3 offset = brick.transform.position - enemy.transform.position;
            // Moving the enemy by 3 units along x must carry the brick with it, keeping the same
            // offset to within 0.1.
            enemy.transform.position += new Vector3(3f, 0f, 0f);
            GameHost.Wait(0.1f);
            Assert.True((brick.transform.position - enemy.transform.position - offset).magnitude < 0.1f);

            Special(0.4f, 0.1f);
            // The destroyed brick compares as false under Unity's object equality.
            Assert.False(brick);
            Assert.Equal(0, Bombs.ActiveBrickCount);
            // Detonating uses no stock: it stays at 1 after the hold.
            Assert.Equal(1, Stock);
            // The blast takes off 360 with crits off, so 1000 − 360 = 640.
            Assert.Equal(640f, health.health, 1);
            GameHost.ClearWorld();
        }

        [Fact]
        public void TapAtEmptyStockDetonatesInsteadOfThrowing()
        {
            Spawn();
            Special(0.05f);
            Special(0.05f);
            Assert.Equal(0, Stock);
            Assert.Equal(2, Bombs.ActiveBrickCount);
            Util.SoundLog.Clear();

            // At 0 stock, a tap sets off both live bricks. That gives two explode sounds and no
            // throw sound.
            Special(0.05f, 0.1f);
            Assert.Equal(0, Bombs.ActiveBrickCount);
            Assert.Equal(2, Util.SoundLog.Count(s => s == "Play_Oppressor_c4_explode"));
            Assert.DoesNotContain("Play_Oppressor_c4_throw", Util.SoundLog);
            GameHost.ClearWorld();
        }

        [Fact]
        public void CapWithOneItemStackIsSevenAndEvictsTheOldest()
        {
            Spawn();
            // One stack of this item makes the cap seven, as the test name says.
            GameHost.GiveItem("EquipmentMagazineVoid", 1);
            Special(0.05f);
            var first = StickyBombController.GlobalActiveBricks.Single(b => b.Owner == GameHost.Player);
            // Seven more throws after the first make eight in all. Each waits in 0.5 s steps until
            // stock refills.
            for (int i = 1; i < 8; i++)
            {
                while (Stock == 0) GameHost.Wait(0.5f);
                Special(0.05f);
            }
            Assert.Equal(7, Bombs.ActiveBrickCount);
            // The b && check skips bricks that were destroyed but are still in the global list.
            Assert.Equal(7, StickyBombController.GlobalActiveBricks.Count(b => b && b.Owner == GameHost.Player));
            // The eighth throw went over the cap of seven and removed the first brick, the oldest.
            Assert.False(first);
            GameHost.ClearWorld();
        }

        [Fact]
        public void BrickIsRemovedUnexplodedAfterNinetySeconds()
        {
            Spawn();
            // The brick is still there about 89.05 s after the throw.
            Special(0.05f, 89f);
            Assert.Equal(1, Bombs.ActiveBrickCount);
            Util.SoundLog.Clear();
            // By about 90.55 s it is gone from both the controller and the global list, and no
            // explode sound played, so it timed out rather than blowing up.
            GameHost.Wait(1.5f);
            Assert.Equal(0, Bombs.ActiveBrickCount);
            Assert.DoesNotContain(StickyBombController.GlobalActiveBricks, b => b && b.Owner == GameHost.Player);
            Assert.DoesNotContain("Play_Oppressor_c4_explode", Util.SoundLog);
            GameHost.ClearWorld();
        }
    }
}
