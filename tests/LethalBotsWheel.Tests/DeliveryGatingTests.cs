/*
 * Checks the gates that grey out wheel commands and post a "Bot Command:" tip: radio range, the
 * long-range walkie option, targeting All Bots, a dead player, and having no live bots. It also
 * checks two behaviours driven by time: Collect Delivery waiting for the drop ship and staying on
 * while the ship is landed, and bots resuming remembered tasks when the player is dead. Input is
 * driven directly with Press, Tap, Click and Release, and time is advanced with W.Wait. Greyed
 * reads the drawn labels whose text colour has a red value of 0.45, the disabled shade.
 */
using System.Linq;
using LethalBots.AI.AIStates;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalBotsWheel.Tests
{
    public class DeliveryGatingTests : WheelTest
    {
        /// <summary>Scrolls the open wheel's target up n times: All Bots, Carol, Bob, ...</summary>
        void ScrollUp(int n) { for (int i = 0; i < n; i++) { W.Frames(8); W.Mouse.scroll.Add(new Vector2(0f, 1f)); W.Frames(1); } }
        /// <summary>
        /// Compares the float exactly against 0.45f, so a disabled shade set to any other value
        /// would not be found.
        /// </summary>
        static string[] Greyed() { return Engine.Drawn.Where(d => d.Text != null && d.TextColor.r == 0.45f).Select(d => d.Text).ToArray(); }

        [Fact]
        public void CollectDelivery_WaitsForDropShip_LatchesWhileLanded_ThenRestoresStates()
        {
            var bob = W.Bot("Bob"); var carol = W.Bot("Carol");
            // Bob and Carol are given tasks other than scavenging before Load, so the test can
            // show those exact states come back once the delivery run ends.
            bob.State = new TransferLootState(bob.State);
            carol.State = new MissionControlState(carol.State);
            W.Manager.MissionControlPlayer = carol.NpcController.Npc;
            var before = W.Bots.Select(b => b.State).ToList();
            Load();
            var ship = new GameObject("ItemDropship").AddComponent<ItemDropship>();
            // Two right-clicks move to page 3, where slot 1 is Collect Delivery.
            Press(Key.V); Click(W.Mouse.rightButton); Click(W.Mouse.rightButton); Tap(Key.Digit1); Release(Key.V);

            W.Wait(2f);   // the drop ship hasn't landed yet: nobody moves
            Assert.Equal(before, W.Bots.Select(b => b.State));
            ship.shipLanded = true;
            // Within 5 s of landing, every bot has switched and the static latch is on.
            W.Wait(5f);
            Assert.All(W.Bots, b => Assert.IsType<CollectPurchasedItemsState>(b.State));
            Assert.True(CollectPurchasedItemsState.CollectDeliveredItems);
            Press(Key.V); Tap(Key.Digit1); Release(Key.V);   // pressed again: the run restarts, saved states kept
            Assert.All(W.Bots, b => Assert.IsType<CollectPurchasedItemsState>(b.State));
            W.Manager.MissionControlPlayer = null;   // the terminal is let go while Carol collects

            ship.shipLanded = false;
            W.Wait(1.2f);   // latch off at the next poll; the bots get 1.5 s to finish
            Assert.False(CollectPurchasedItemsState.CollectDeliveredItems);
            Assert.IsType<CollectPurchasedItemsState>(bob.State);
            // About 2.8 s have passed since the ship left, well past the 1.5 s grace. Each bot's
            // saved state is back, and Carol is on the terminal again.
            W.Wait(1.6f);
            Assert.Equal(before, W.Bots.Select(b => b.State));
            Assert.Same(carol.NpcController.Npc, W.Manager.MissionControlPlayer);
        }

        [Fact]
        public void Range_GreysFollowOnFarCarol_WithReason_WalkiesOnBothEnds_LetItThrough()
        {
            Load();
            Press(Key.V); ScrollUp(1);   // Carol, 78 m away
            // By default only Follow and Lead Way are limited by range.
            Assert.Equal(new[] { "Follow", "Lead Way" }, Greyed());
            Tap(Key.Digit1); Release(Key.V);
            Assert.Equal("Bot Command: Carol is too far. Turn your walkie ON, and give Carol a walkie, to reach it by radio.", Tips.Single());
            var carol = W.Bot("Carol");
            Assert.IsType<SearchingForScrapState>(carol.State);

            var mine = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            mine.playerHeldBy = W.Player; mine.isBeingUsed = true;
            carol.NpcController.Npc.ItemSlots[1] = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            Press(Key.V); Tap(Key.Digit1); Release(Key.V);   // Carol is still the target
            // Still one tip, so the second order went through without a refusal.
            Assert.Single(Tips);
            Assert.IsType<GetCloseToPlayerState>(carol.State);
            Assert.Same(W.Player, W.Groups.LeaderOf(carol.NpcController.Npc));
        }

        [Fact]
        public void LongRangeNeedsWalkie_GatesEveryCommandButGoToBot()
        {
            Load();
            // With this option on, every page 1 command except Go To Bot (slot 8) needs a radio
            // link to a distant bot.
            P.cLongRangeWalkie.Value = true;
            Press(Key.V); ScrollUp(1);
            Assert.Equal(new[] { "Follow", "Lead Way", "Wait Here", "Regroup", "To Ship", "Grab Loadout", "Man Ship" }, Greyed());
            Tap(Key.Digit3);
            Assert.StartsWith("Bot Command: Carol is too far.", Tips.Single());
            // Go To Bot still works on far Carol: the player is moved to her spot at (60, 0, 50),
            // and she keeps scavenging.
            Tap(Key.Digit8);
            Release(Key.V);
            Assert.IsType<SearchingForScrapState>(W.Bot("Carol").State);
            Assert.Equal(new Vector3(60f, 0f, 50f), W.Player.transform.position);
        }

        [Fact]
        public void Reasons_AllBots_DeadPlayer_NoBots()
        {
            Load();
            P.cControlWhileDead.Value = true;
            Press(Key.V);
            // While the player is still alive, only the All Bots rule refuses Man Ship, so the
            // tips arrive in the order the three gates are hit.
            Tap(Key.Digit7);   // Man Ship on All Bots
            W.Player.isPlayerDead = true; W.Player.isPlayerControlled = false;
            Tap(Key.Digit1);
            // Once the player is dead, Follow and Regroup are greyed along with Man Ship and Go To
            // Bot.
            Assert.Equal(new[] { "Follow", "Regroup", "Man Ship", "Go To Bot" }, Greyed());
            foreach (var b in W.Bots) b.isEnemyDead = true;
            Tap(Key.Digit3);   // Wait Here, no live bot left
            Release(Key.V);
            Assert.Equal(new[] {
                "Bot Command: Man Ship can't target All Bots. Pick one bot.",
                "Bot Command: Follow needs you alive.",
                "Bot Command: Wait Here: you have no bots to command." }, Tips);
            Assert.All(W.Bots, b => Assert.IsType<SearchingForScrapState>(b.State));
        }

        [Fact]
        public void AutoScavengeWhenDead_ResumesRememberedTask_OnlyWhenOnDeadAndLanded()
        {
            var alice = W.Bot("Alice"); var bob = W.Bot("Bob"); var carol = W.Bot("Carol");
            // Bob's hauling is given before the player dies so it can be remembered. The later
            // state overrides check that nothing resumes while the player is in orbit, or when the
            // ship has landed with the option off.
            bob.State = new TransferLootState(bob.State);
            Load();
            P.cAutoScavengeDead.Value = true;
            W.Wait(2.1f);   // alive: Bob is seen hauling
            alice.State = new GetCloseToPlayerState(alice.State);
            bob.State = new GetCloseToPlayerState(bob.State);
            carol.State = new MissionControlState(carol.State);
            W.Player.isPlayerDead = true; W.Player.isPlayerControlled = false;
            W.Wait(6f);   // dead but still in orbit
            P.cAutoScavengeDead.Value = false;
            W.Round.shipHasLanded = true; W.Round.inShipPhase = false;
            W.Wait(2.1f);   // landed, option off
            Assert.All(new[] { alice, bob }, b => Assert.IsType<GetCloseToPlayerState>(b.State));

            P.cAutoScavengeDead.Value = true;
            W.Wait(2.1f);
            // With the option back on, Bob returns to his remembered hauling and rejoins the
            // transfer list, and Alice falls back to scavenging. Carol on the terminal is left
            // alone.
            Assert.IsType<TransferLootState>(bob.State);
            Assert.Contains(bob.NpcController.Npc, W.Manager.lootTransferPlayers);
            Assert.IsType<SearchingForScrapState>(alice.State);
            Assert.IsType<MissionControlState>(carol.State);
        }
    }
}
