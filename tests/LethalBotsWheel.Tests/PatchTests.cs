using System.IO;
using System.Linq;
using Lanbevik.SharedUnstuck;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LethalBotsWheel.Tests
{
    /// <summary>The two Harmony patches. Unstuck keeps per-bot records and area memory for the
    /// whole process, so each test uses its own positions and waits 10 s before the first event
    /// (Time.time restarts at 0).</summary>
    public class PatchTests : WheelTest
    {
        LethalBotAI Put(string name, float x, float z)
        {
            var b = W.Bot(name);
            b.transform.position = b.NpcController.Npc.transform.position = V(x, z);
            return b;
        }
        static Vector3 Stuck(LethalBotAI b) { b.State.OnBotStuck(); return b.NpcController.Npc.transform.position; }
        static Vector3 V(float x, float z) { return new Vector3(x, 0f, z); }
        /// <summary>A changed unstuck setting rewrites its file in the folder of the test that loaded
        /// first, deleted by now unless it is this one: removes it again.</summary>
        void Tidy()
        {
            string d = Path.GetDirectoryName(SharedUnstuck.Enabled.ConfigFile.ConfigFilePath);
            if (d != Dir && d.StartsWith(Path.Combine(Path.GetTempPath(), "lbw-"))) Directory.Delete(d, true);
        }

        [Fact]
        public void FollowFix_FarFollowerKeepsPlayerAsTarget_OnlyWhenOptionOn()
        {
            Load();
            var bob = W.Bot("Bob");   // 28 m: in follow range, past the 25 m sight range
            W.LookAt(bob.transform.position);
            Press(Key.V); Tap(Key.Digit1); Release(Key.V);
            Assert.IsType<GetCloseToPlayerState>(bob.State);
            Assert.Same(W.Player, bob.CheckLOSForTarget(60f, 25, 10));
            P.cFollowKeepsUp.Value = false;
            Assert.Null(bob.CheckLOSForTarget(60f, 25, 10));
            P.cFollowKeepsUp.Value = true;
            W.Groups.RemoveFromCurrentGroupAndSync(bob.NpcController.Npc);
            Assert.Null(bob.CheckLOSForTarget(60f, 25, 10));   // no longer in the player's group
        }

        [Fact]
        public void Unstuck_NodePastClearance_ReStickClimbsARungSkippingTheFailedNode()
        {
            Load(); W.Wait(10f);
            var alice = Put("Alice", 10f, 16f);   // (12,0,12) is 4.5 m off: inside the 7 m clearance
            Assert.Equal(V(-16f, 6f), Stuck(alice));
            W.Wait(2f);
            Put("Alice", 0f, 10f);   // stuck again within 8 s: rung 1 needs 14 m, (-16,0,6) failed
            Assert.Equal(V(24f, -10f), Stuck(alice));
            Assert.DoesNotContain("[stuck]", Out.ToString());
        }

        [Fact]
        public void Unstuck_ShipAfterLastResortRungs_BacksOffWhenAlreadyAtShip()
        {
            Load(); W.Wait(10f);
            var bob = Put("Bob", -20f, -20f);
            int rungs = SharedUnstuck.LastResortRungs.Value;
            try
            {
                SharedUnstuck.LastResortRungs.Value = 1;
                Assert.Equal(V(-16f, 6f), Stuck(bob));
                W.Wait(2f);
                Assert.Equal(Vector3.zero, Stuck(bob));   // rung 1: the ship
                W.Wait(2f);
                Stuck(bob);   // at the ship already: back off
            }
            finally { SharedUnstuck.LastResortRungs.Value = rungs; Tidy(); }
            W.Wait(2f);
            Assert.Equal(Vector3.zero, Stuck(bob));   // swallowed, though rung 3 would now pick a node
            W.Wait(9f);
            Assert.Equal(V(12f, 12f), Stuck(bob));
        }

        [Fact]
        public void Unstuck_OwnConfigFile_EnabledOffLeavesBaseRescue()
        {
            Load();
            var cfg = SharedUnstuck.Enabled.ConfigFile;
            Assert.Equal("Lanbevik.LethalBotsUnstuck.cfg", Path.GetFileName(cfg.ConfigFilePath));
            Assert.Equal("Enabled=True VerboseLogging=False MaxNodesChecked=8 StepTowardShip=True LastResortShipRungs=15 NavSampleRadius=3 MinClearanceMeters=7",
                string.Join(" ", cfg.Entries.Select(e => e.Key + "=" + e.GetSerializedValue())));
            Assert.DoesNotContain("MinClearance", ConfigText());
            try { SharedUnstuck.Enabled.Value = false; Stuck(W.Bot("Carol")); }
            finally { SharedUnstuck.Enabled.Value = true; Tidy(); }
            Assert.Contains("[stuck] Carol: base rescue to the closest node", Out.ToString());
        }

        [Fact]
        public void Unstuck_GoodSpotThatHeld_IsReusedFirstInSameArea()
        {
            Load(); W.Wait(10f);
            Assert.Equal(V(-16f, 6f), Stuck(Put("Alice", -20f, 13f)));   // nothing remembered yet
            var bob = Put("Bob", -20f, 10f);   // same 6 m area; (-16,0,6) is inside his clearance
            Assert.Equal(V(12f, 12f), Stuck(bob));
            W.Wait(9f);
            Stuck(bob);   // Bob's next event is a fresh one: (12,0,12) held
            Assert.Equal(V(12f, 12f), Stuck(Put("Carol", -20f, 13f)));
        }

        [Fact]
        public void Unstuck_PrefersShipwardNodes_FallsBackBelowMinClearance()
        {
            Load(); W.Wait(10f);
            float clear = SharedUnstuck.MinClearance.Value;
            try
            {
                // (40,0,40) is nearer but farther from the ship
                Assert.Equal(V(12f, 12f), Stuck(Put("Alice", 34f, 34f)));
                SharedUnstuck.StepTowardShip.Value = false;
                Assert.Equal(V(40f, 40f), Stuck(Put("Bob", 34f, 34f)));
                SharedUnstuck.StepTowardShip.Value = true;
                SharedUnstuck.MinClearance.Value = 500f;   // no node that far: the nearest shipward one,
                Assert.Equal(V(12f, 12f), Stuck(Put("Carol", 34f, 34f)));
                // else the nearest of any, not the ship
                Assert.Equal(V(12f, 12f), Stuck(W.AddBot("Dave", V(3f, -4f))));
            }
            finally { SharedUnstuck.StepTowardShip.Value = true; SharedUnstuck.MinClearance.Value = clear; Tidy(); }
        }
    }
}
