/*
 * Checks each wheel command from start to finish. The tests call Order to open the wheel, pick a
 * target and a page, tap a slot number and release, then check bot states, group leaders,
 * positions and what each bot said. Said pairs every command label with its five Persona replies.
 * It requires each addressed bot to have spoken exactly one of them and every other bot to have
 * stayed silent. Each test calls Load before it gives any orders.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using LethalBotsWheel.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalBotsWheel.Tests
{
    public class CommandTests : WheelDriver
    {
        /// <summary>
        /// Keys must match the cmd strings passed to Said exactly, or the dictionary indexer throws
        /// KeyNotFoundException. Any of a command's five lines is accepted, so the tests never
        /// depend on which line a given bot picks, only that it keeps to the same one.
        /// </summary>
        static readonly Dictionary<string, string[]> Persona = new Dictionary<string, string[]>
        {
            { "Follow", new[] { "On your six!", "Fine, moving.", "Coming along!", "Following. Acknowledged.", "Try to keep up." } },
            { "Lead Way", new[] { "Scrap hunt, let's go!", "Off to dig.", "Loot time!", "Scavenging. Proceeding.", "I'll grab the good stuff." } },
            { "Wait Here", new[] { "Posted up!", "Not moving.", "Happy to wait!", "Holding. Standing by.", "I'll hold it down." } },
            { "Regroup", new[] { "On my way to you!", "Regrouping, hang on.", "Coming to you!", "Regrouping. Acknowledged.", "Miss me? Coming." } },
            { "To Ship", new[] { "Back to the ship!", "Heading in.", "Shipward bound!", "Returning to ship.", "Ship's calling, on it." } },
            { "Grab Loadout", new[] { "Grabbing my kit!", "Getting my gear.", "Gearing up!", "Retrieving equipment.", "Suiting up, obviously." } },
            { "Man Ship", new[] { "I've got the terminal!", "Manning the terminal.", "On terminal duty!", "Terminal. Acknowledged.", "Terminal's mine." } },
            { "Go To Bot", new[] { "Over here!", "This way.", "Right here!", "My position. Here.", "Found me. Nice." } },
            { "Transfer", new[] { "Hauling loot in!", "Moving the loot.", "Loot delivery!", "Transferring scrap.", "I'll haul it, watch." } },
            { "Change Suit", new[] { "Matching you!", "Suit swapped.", "New look!", "Suit changed.", "Looking good now." } },
        };

        /// <summary>
        /// Reaches the player controller behind a named bot, so tests can set or read player-side
        /// fields such as inTerminalMenu, ItemSlots, position and currentSuitID.
        /// </summary>
        PlayerControllerB Npc(string bot) { return W.Bot(bot).NpcController.Npc; }

        /// <summary>Each named bot said exactly one line, one of the command's persona lines; the others said nothing.</summary>
        void Said(string cmd, params string[] bots)
        {
            // For a listed bot, Assert.Single demands exactly one chat line and returns it, and
            // Contains checks that line is one of the command's replies. An unlisted bot must have
            // an empty chat. Calling Said with no names therefore asserts that nobody spoke.
            foreach (var b in W.Bots)
                if (System.Array.IndexOf(bots, b.LethalBotIdentity.Name) >= 0) Assert.Contains(Assert.Single(b.chat), Persona[cmd]);
                else Assert.Empty(b.chat);
        }
        /// <summary>
        /// Bots appear in this order in W.Bots, as the States assertions elsewhere show, and every
        /// list compared against a per-bot result relies on that order.
        /// </summary>
        static readonly string[] All = { "Alice", "Bob", "Carol" };

        [Fact]
        public void Follow_GroupsEveryBotOnPlayer_PullsOneOffTheTerminal()
        {
            Load();
            // Alice is put into the terminal first so the test can show that Follow takes her off
            // it.
            Npc("Alice").inTerminalMenu = true;
            Order(1);
            Assert.False(Npc("Alice").inTerminalMenu);
            foreach (var b in W.Bots)
            {
                // The group leader must be the very player object, not an equal copy.
                Assert.Same(W.Player, W.Groups.LeaderOf(b.NpcController.Npc));
                Assert.Same(W.Player, b.targetPlayer);
                Assert.IsType<GetCloseToPlayerState>(b.State);
            }
            Said("Follow", All);
        }

        [Fact]
        public void FollowAndLeadWay_GreyOnFarBot_UntilWalkieLink()
        {
            Load();
            // Carol is out of radio range, so both Follow (slot 1) and Lead Way (slot 2) are
            // refused, each adding the same tip, and nobody speaks.
            Order(1, "Carol"); Order(2, "Carol");
            string why = "Bot Command: Carol is too far. Turn your walkie ON, and give Carol a walkie, to reach it by radio.";
            Assert.Equal(new[] { why, why }, Tips);
            Said("Follow");
            // The player's walkie counts only while it is both in use and held by the player.
            // Carol's just has to sit in an item slot.
            var mine = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            mine.isBeingUsed = true; mine.playerHeldBy = W.Player;
            Npc("Carol").ItemSlots[0] = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            Order(1, "Carol");
            Assert.IsType<GetCloseToPlayerState>(W.Bot("Carol").State);
            Said("Follow", "Carol");
        }

        [Fact]
        public void LeadWay_AfterFollow_LeavesGroupToScavenge()
        {
            Load();
            // Follow first puts every bot into the player's group, so Lead Way's removal from it
            // can be seen. chat[1] is the Lead Way reply, after the Follow reply at chat[0].
            Order(1); Order(2);
            foreach (var b in W.Bots)
            {
                Assert.Null(W.Groups.LeaderOf(b.NpcController.Npc));
                Assert.IsType<SearchingForScrapState>(b.State);
                Assert.Contains(b.chat[1], Persona["Lead Way"]);
            }
        }

        [Fact]
        public void WaitHere_HoldsEachBotWhereItStands()
        {
            Load();
            Order(3);
            foreach (var b in W.Bots)
                Assert.Equal(b.NpcController.Npc.transform.position, Assert.IsType<HoldPositionState>(b.State).position);
            Said("Wait Here", All);
        }

        [Fact]
        public void Regroup_TeleportsBotsToPlayer_OnPlayersFloor()
        {
            Load();
            // The player is put at (3, -40, 7) inside the factory, so Regroup has to copy both the
            // position and the indoor flag to each bot.
            W.Player.transform.position = new Vector3(3f, -40f, 7f); W.Player.isInsideFactory = true;
            Order(4);
            foreach (var b in W.Bots)
            {
                Assert.Equal(new Vector3(3f, -40f, 7f), b.NpcController.Npc.transform.position);
                Assert.True(b.NpcController.Npc.isInsideFactory);
            }
            Said("Regroup", All);
        }

        [Fact]
        public void ToShip_TeleportsBotsToMiddleOfShip_Outside()
        {
            Load();
            W.Round.middleOfShipNode.position = new Vector3(1f, 2f, 3f);
            // Bob is marked as being inside so the test can show that To Ship clears the indoor
            // flag as well as moving him onto middleOfShipNode.
            W.Bot("Bob").isOutside = false; Npc("Bob").isInsideFactory = true;
            Order(5);
            foreach (var b in W.Bots)
            {
                Assert.Equal(new Vector3(1f, 2f, 3f), b.NpcController.Npc.transform.position);
                Assert.False(b.NpcController.Npc.isInsideFactory);
            }
            Said("To Ship", All);
        }

        [Fact]
        public void GrabLoadout_SendsEveryBotForGear()
        {
            Load();
            Order(6);
            Assert.All(W.Bots, b => Assert.IsType<GrabLoadoutState>(b.State));
            Said("Grab Loadout", All);
        }

        [Fact]
        public void ManShip_OnNearest_OnlyAliceTakesTheTerminal()
        {
            Load();
            // Scrolling stops at the first label that starts with "Nearest", here "Nearest
            // (Alice)". Only Alice takes the terminal, and the other two keep scavenging.
            Order(7, "Nearest");
            Assert.Same(Npc("Alice"), W.Manager.MissionControlPlayer);
            Assert.Equal(new[] { "MissionControlState", "SearchingForScrapState", "SearchingForScrapState" }, States);
            Said("Man Ship", "Alice");
        }

        [Fact]
        public void GoToBot_MovesPlayerToBot_OnItsFloor()
        {
            Load();
            // The player starts in the elevator and Bob starts indoors. Go To Bot has to move the
            // player onto Bob, take on Bob's floor, clear both ship flags and log a culling reset.
            W.Player.isInElevator = true; Npc("Bob").isInsideFactory = true;
            Order(8, "Bob");
            Assert.Equal(Npc("Bob").transform.position, W.Player.transform.position);
            Assert.True(W.Player.isInsideFactory);
            Assert.False(W.Player.isInElevator || W.Player.isInHangarShipRoom);
            Assert.Contains("[culling] reset to the start tile", Out.ToString());
            Said("Go To Bot", "Bob");
        }

        [Fact]
        public void Transfer_ListsBotsForLootTransfer()
        {
            Load();
            // One right-click reaches page 2, where slot 1 is Transfer. The loot-transfer list
            // must come out in bot order.
            Order(1, page: 2);
            Assert.All(W.Bots, b => Assert.IsType<TransferLootState>(b.State));
            Assert.Equal(new[] { Npc("Alice"), Npc("Bob"), Npc("Carol") }, W.Manager.lootTransferPlayers);
            Said("Transfer", All);
        }

        [Fact]
        public void ChangeSuit_BotsWearPlayersSuit()
        {
            Load();
            W.Player.currentSuitID = 4;
            Order(3, page: 2);
            Assert.All(W.Bots, b => Assert.Equal(4, b.NpcController.Npc.currentSuitID));
            Said("Change Suit", All);
        }

        [Fact]
        public void VoiceCommands_AreHeardByEveryBot_WithoutChat()
        {
            Load();
            var expected = new List<string>();
            // Page 2 slots 2, 4, 5 and 6 are voice commands. Each order is recorded once per bot
            // as "Name: words", in the order of All, and no bot chats.
            foreach (var (slot, words) in new[] { (2, "drop your held item"), (4, "request monitoring"), (5, "request teleport"), (6, "clear monitoring") })
            {
                Order(slot, page: 2);
                foreach (var n in All) expected.Add(n + ": " + words);
            }
            Assert.Equal(expected, ChatCommandsManager.Heard);
            Assert.All(W.Bots, b => Assert.Empty(b.chat));
        }

        [Fact]
        public void TakeOffAndReport_GoToOneBot()
        {
            Load();
            // Page 2 slot 7 goes to Nearest (Alice) and is heard as "start the ship". Slot 8 goes
            // to Bob, who reports figures in chat and hears nothing.
            Order(7, "Nearest", 2);
            Order(8, "Bob", 2);
            Assert.Equal(new[] { "Alice: start the ship" }, ChatCommandsManager.Heard);
            Assert.Equal(new[] { "Ship scrap: $125. Quota: $120/$300." }, W.Bot("Bob").chat);
            Assert.Empty(W.Bot("Alice").chat);
        }

        [Fact]
        public void Persona_SameBotSaysSameLineEveryTime()
        {
            Load();
            // Lead Way is given twice, and each bot's two replies must match. This shows a bot's
            // line is fixed per bot rather than drawn anew on every order.
            Order(2); Order(2);
            Assert.All(W.Bots, b => { Assert.Equal(2, b.chat.Count); Assert.Equal(b.chat[0], b.chat[1]); });
        }

        [Theory]
        [InlineData("Christopher Robin", "Christop.")]
        [InlineData("Alexander", "Alexander")]
        [InlineData("Mary Ann", "Mary")]
        public void NearestLabel_ShowsAbbreviatedFirstName(string name, string shown)
        {
            // Builds a fresh world with the given name and Bob. The expected labels show only the
            // first word, kept whole at nine letters ("Alexander") and cut to eight letters plus a
            // dot at eleven ("Christopher" becomes "Christop.").
            W = World.Create(name, "Bob");
            Load();
            Press(Key.V);
            // One notch down from All Bots lands on the Nearest entry.
            Scroll(-1f);
            Assert.Equal("Nearest (" + shown + ")", Target);
        }
    }
}
