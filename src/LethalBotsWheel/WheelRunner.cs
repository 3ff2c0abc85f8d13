/*
 * Shows a radial command wheel that sends orders to the bots owned by the local player, and
 * separately re-tasks those bots in the background while the player is dead. Update polls the open
 * key; OpenWheel suspends game input, records the view rotation and rebuilds the target list.
 * While the wheel is open, mouse motion moves a virtual cursor whose angle RecomputeSelection maps
 * to a wedge, and closing the wheel or pressing a number key calls Fire. Fire applies the
 * per-command gates, turns the selected target into concrete bots through ResolveTargets, runs the
 * command and has each bot say a line. OnGUI draws from the same _page, _selIndex and _targets
 * state with the same angle formula, so drawing and hit-testing stay aligned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Lanbevik.LethalBotsWheel
{
    /// <summary>Radial command wheel for the local player's bots.</summary>
    public class WheelRunner : MonoBehaviour
    {
        // ------------------------------------------------------------------ commands
        private struct Cmd
        {
            /// <summary>
            /// Display label, and also the key into _persona and the string that Fire and
            /// RangeGatedNow compare against, so renaming a command changes its behaviour as well
            /// as its text.
            /// </summary>
            public string Name;
            /// <summary>
            /// Receives the bots that Fire resolved, already cut down to at most one bot for Single
            /// commands. Fire never passes null, but it can pass an empty array when a Single
            /// command finds no nearest bot.
            /// </summary>
            public Action<LethalBotAI[]> Run;
            /// <summary>Fallback speech line spoken after firing; the persona lines
            /// (see SayLineFor) win when the command has them.</summary>
            public string Say;
            /// <summary>Target the nearest eligible bot instead of the whole eligible group
            /// (eg. Man Ship — only one bot can manage the terminal at a time).</summary>
            public bool Single;
            /// <summary>Needs the LOCAL PLAYER alive (eg. Go To Bot) — greyed out when dead.</summary>
            public bool PlayerBound;
            /// <summary>Disabled while the selected target is farther away than FollowRange.</summary>
            public bool RangeGated;
            /// <summary>Disabled while 'All Bots' is selected — the command needs one specific
            /// bot (eg. Man Ship controls a single bot's terminal interaction).</summary>
            public bool NoAllBots;

            /// <summary>
            /// Every flag defaults to false and Say to null, so a command built with only a name
            /// and action goes to every selected bot, has no gates and speaks no line.
            /// </summary>
            public Cmd(string n, Action<LethalBotAI[]> r, string say = null,
                       bool single = false, bool playerBound = false, bool rangeGated = false,
                       bool noAllBots = false)
            { Name = n; Run = r; Say = say; Single = single; PlayerBound = playerBound; RangeGated = rangeGated; NoAllBots = noAllBots; }
        }

        /// <summary>
        /// One list per page, with wedges drawn in list order. NumberPressed maps only digits 1 to
        /// 8, so entries past the eighth on a page can be reached only with the cursor.
        /// </summary>
        private readonly List<List<Cmd>> _pages = new List<List<Cmd>>();
        /// <summary>
        /// Kept across opens; OpenWheel resets it only when it falls out of range.
        /// </summary>
        private int _page;

        // ------------------------------------------------------------------ targets
        private enum TargetKind { All, Nearest, Named }
        /// <summary>
        /// One entry in the target cycle. Named entries are matched back to live bots by name
        /// alone, not by object reference.
        /// </summary>
        private struct Target
        {
            public TargetKind Kind;
            public string Name;   // owner-set name for Named (whose bot), else null
            public string Label;  // display
        }
        /// <summary>
        /// Rebuilt on every OpenWheel. Index 0 is always All Bots, Nearest follows only while the
        /// player is alive, and then one Named entry for each owned living bot.
        /// </summary>
        private readonly List<Target> _targets = new List<Target>();
        /// <summary>
        /// Index into _targets. It can point past the end after a rebuild, which is why several
        /// readers check its bounds first.
        /// </summary>
        private int _targetIndex;
        /// <summary>
        /// The last target chosen with scroll or keys, written by RememberTarget and matched again
        /// by OpenWheel, so the choice carries over to the next open.
        /// </summary>
        private TargetKind _savedKind = TargetKind.All;
        private string _savedName;

        // ------------------------------------------------------------------ state
        private bool _open;
        /// <summary>
        /// Offset of the virtual cursor from the wheel centre, in accumulated mouse-delta units
        /// with y pointing up. RecomputeSelection and OnGUI both negate y for screen space.
        /// </summary>
        private Vector2 _cursor;
        /// <summary>
        /// Index of the highlighted wedge on the current page; -1 means Cancel, and Fire treats it
        /// as a no-op.
        /// </summary>
        private int _selIndex = -1;
        /// <summary>
        /// Unscaled time of the last scroll step. Update ignores further scroll input for 0.12 s
        /// after it, so one wheel flick moves the target one step.
        /// </summary>
        private float _lastScroll;
        /// <summary>
        /// Action maps this component disabled itself. Only these are re-enabled later, so maps
        /// that were already off stay off.
        /// </summary>
        private readonly List<InputActionMap> _suspended = new List<InputActionMap>();

        /// <summary>
        /// Shared zero-length result, returned in place of a new empty array.
        /// </summary>
        private static readonly LethalBotAI[] Empty = new LethalBotAI[0];

        // ---------------- range check ----------------
        private int _tooFarFrame = -1;
        /// <summary>
        /// Result of ComputeTargetTooFar, valid only for the frame stored in _tooFarFrame; -1
        /// forces a compute on first use.
        /// </summary>
        private bool _tooFarCache;

        // ---------------- auto-task (dead player) ------------------------------
        private const int TASK_SCAVENGE = 1, TASK_HAUL = 2;
        /// <summary>
        /// Last known task for each bot, recorded while the player is alive. A missing entry reads
        /// as 0, which the resume logic treats like scavenging.
        /// </summary>
        private readonly Dictionary<LethalBotAI, int> _lastTask = new Dictionary<LethalBotAI, int>();
        /// <summary>
        /// Time.time of each bot's last auto-resume. A missing entry reads as 0, so the first
        /// resume can happen once the game clock passes ResumeCooldown.
        /// </summary>
        private readonly Dictionary<LethalBotAI, float> _lastResume = new Dictionary<LethalBotAI, float>();
        // state names that count as hauling (remembered while the player is alive)
        private static readonly HashSet<string> _haulStates = new HashSet<string>
        {
            "TransferLootState", "ReturnToShipState", "SellScrapState", "CollectScrapToSellState"
        };
        // state names that count as scavenging (remembered while the player is alive)
        private static readonly HashSet<string> _scavengeStates = new HashSet<string>
        {
            "SearchingForScrapState", "FetchingObjectState"
        };
        // states the auto-resume never interrupts while the player is dead:
        // the haul and scavenge states themselves, plus busy states
        private static readonly HashSet<string> _leaveAloneStates = new HashSet<string>
        {
            "TransferLootState", "ReturnToShipState", "SellScrapState", "CollectScrapToSellState",
            "SearchingForScrapState", "FetchingObjectState",
            "BrainDeadState", "FightEnemyState", "HealPlayerState", "RescueAndReviveState",
            "MissionControlState", "PanikState", "GrabLoadoutState", "ChargeHeldItemState",
            "CollectPurchasedItemsState", "UseInverseTeleporterState", "UseKeyOnLockedDoorState",
            "UseTZPInhalantState"
        };
        /// <summary>
        /// Minimum seconds between two auto-resumes of the same bot. Ticks run every 2 s, so in
        /// practice a bot is re-tasked at most every 6 to 8 s.
        /// </summary>
        private const float ResumeCooldown = 6f;
        /// <summary>
        /// Time.time at which Update next runs AutoScavengeTick.
        /// </summary>
        private float _nextScavengeTick;

        // ---------------- persona lines (per command, 5 lines each) ----
        private static readonly Dictionary<string, string[]> _persona = new Dictionary<string, string[]>
        {
            { "Follow",          new[] { "On your six!", "Fine, moving.", "Coming along!", "Following. Acknowledged.", "Try to keep up." } },
            { "Lead Way",        new[] { "Scrap hunt, let's go!", "Off to dig.", "Loot time!", "Scavenging. Proceeding.", "I'll grab the good stuff." } },
            { "Wait Here",       new[] { "Posted up!", "Not moving.", "Happy to wait!", "Holding. Standing by.", "I'll hold it down." } },
            { "Regroup",         new[] { "On my way to you!", "Regrouping, hang on.", "Coming to you!", "Regrouping. Acknowledged.", "Miss me? Coming." } },
            { "To Ship",         new[] { "Back to the ship!", "Heading in.", "Shipward bound!", "Returning to ship.", "Ship's calling, on it." } },
            { "Grab Loadout",    new[] { "Grabbing my kit!", "Getting my gear.", "Gearing up!", "Retrieving equipment.", "Suiting up, obviously." } },
            { "Man Ship",        new[] { "I've got the terminal!", "Manning the terminal.", "On terminal duty!", "Terminal. Acknowledged.", "Terminal's mine." } },
            { "Go To Bot",       new[] { "Over here!", "This way.", "Right here!", "My position. Here.", "Found me. Nice." } },
            { "Transfer",        new[] { "Hauling loot in!", "Moving the loot.", "Loot delivery!", "Transferring scrap.", "I'll haul it, watch." } },
            { "Change Suit",     new[] { "Matching you!", "Suit swapped.", "New look!", "Suit changed.", "Looking good now." } },
            { "Collect Delivery",new[] { "Grabbing the delivery!", "Getting the crate.", "Delivery run!", "Collecting delivery.", "That's mine now." } },
        };
        /// <summary>
        /// Hash that depends only on the characters of the string: each character is XORed in and
        /// the result multiplied, with overflow wrapping. The same bot name therefore picks the
        /// same persona line every time.
        /// </summary>
        private static int StableHash(string s)
        {
            // Null and empty names both hash to 0, so unnamed bots share one line.
            if (string.IsNullOrEmpty(s)) return 0;
            // unchecked lets both the cast of the large constant and each multiplication wrap
            // around instead of throwing when the project checks overflow.
            unchecked { int h = (int)2166136261; for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619; return h; }
        }

        /// <summary>
        /// Builds the three command pages. List order is wedge order: entry 0 sits at the top of
        /// the wheel, later entries go clockwise, and entry k is fired by number key k+1.
        /// </summary>
        private void Awake()
        {
            // Clearing first keeps the pages from doubling if Awake runs a second time.
            _pages.Clear();
            // Page 1: the Lethal Bots command set (LethalBotsCommands replacements + ours)
            _pages.Add(new List<Cmd>
            {
                new Cmd("Follow",        CmdFollow,    say: "Right behind you!",  playerBound: true, rangeGated: true),
                new Cmd("Lead Way",      CmdLeadWay,   say: "Going for scrap!",   rangeGated: true),
                new Cmd("Wait Here",     CmdWait,      say: "Holding here."),
                new Cmd("Regroup",       CmdRegroup,   say: "Regrouping on you!", playerBound: true),
                new Cmd("To Ship",       CmdToShip,    say: "Heading to the ship."),
                new Cmd("Grab Loadout",  CmdGearUp,    say: "Grabbing my gear."),
                new Cmd("Man Ship",      CmdManShip,   say: "Manning the terminal.", single: true, noAllBots: true),
                new Cmd("Go To Bot",     CmdGoToBot,   say: "Over here!",           single: true, playerBound: true, noAllBots: true),
            });
            // Page 2: the rest of the Voice Commands set, as buttons
            _pages.Add(new List<Cmd>
            {
                new Cmd("Transfer",      CmdTransfer,  say: "Hauling loot to the ship."),
                new Cmd("Drop Item",     t => ChatCmd(t, "drop your held item")),
                new Cmd("Change Suit",   CmdChangeSuit, say: "Matching your suit."),
                new Cmd("Monitor Me",    t => ChatCmd(t, "request monitoring")),
                new Cmd("Teleport Me",   t => ChatCmd(t, "request teleport"), playerBound: true),
                new Cmd("Stop Monitor",  t => ChatCmd(t, "clear monitoring")),
                new Cmd("Take Off",      t => ChatCmd(t, "start the ship"), single: true, noAllBots: true),
                new Cmd("Report",        CmdReport,       single: true, noAllBots: true),
            });
            // Page 3: deliveries
            _pages.Add(new List<Cmd>
            {
                new Cmd("Collect Delivery", CmdCollectDelivery),
            });
        }

        /// <summary>
        /// Clamps _page, so a stale page index still yields a real page instead of throwing.
        /// </summary>
        private List<Cmd> CurrentPage() { return _pages[Mathf.Clamp(_page, 0, _pages.Count - 1)]; }

        // ------------------------------------------------------------------ helpers
        private PlayerControllerB LocalPlayer()
        {
            // Null-safe lookup; null means there is no local player yet, and every caller treats
            // that as "do nothing".
            var gnm = GameNetworkManager.Instance;
            return gnm != null ? gnm.localPlayerController : null;
        }

        /// <summary>
        /// Used both before opening and on every open frame, so entering the terminal, starting to
        /// type in chat or losing control closes the wheel without firing.
        /// </summary>
        private bool CanOpen(PlayerControllerB lp)
        {
            if (lp == null || lp.inTerminalMenu || lp.isTypingChat) return false;
            // Dead is treated as not playing: suppress the wheel unless the config says
            // we may keep commanding from beyond the grave.
            if (lp.isPlayerDead)
            {
                // With the config entry missing this returns false, so dead players get the wheel
                // only after opting in.
                return Plugin.Instance.cControlWhileDead != null && Plugin.Instance.cControlWhileDead.Value;
            }
            // A living player must also be controlled, which keeps the wheel shut while the local
            // player object exists but is not in play.
            return lp.isPlayerControlled;
        }

        /// <summary>True when the local player is dead (but still allowed to open the wheel).</summary>
        private bool LocalDead()
        {
            // False when there is no local player, so gates keyed on death stay open in that case.
            var lp = LocalPlayer();
            return lp != null && lp.isPlayerDead;
        }

        // ---------------- button gating ----------------
        /// <summary>True when this command looks at the selected target's distance — either
        /// explicitly marked (Follow, Lead Way) or because long-range walkie mode is on
        /// (every button except Go To Bot).</summary>
        private bool RangeGatedNow(Cmd c)
        {
            // Follow and Lead Way are always range gated.
            if (c.RangeGated) return true;
            // Long-range walkie mode gates every command except Go To Bot, because only commands a
            // bot must hear need radio reach; teleporting yourself to a bot does not.
            if (Plugin.Instance.cLongRangeWalkie != null && Plugin.Instance.cLongRangeWalkie.Value
                && c.Name != "Go To Bot")
                return true;
            return false;
        }

        /// <summary>
        /// Checks the same conditions as SlotDisabled but in a fixed priority: player dead, then
        /// All Bots selected, then range. A command failing several gates therefore reports only
        /// the first. The last line is a catch-all when none of them match.
        /// </summary>
        private string DisabledReason(Cmd c)
        {
            if (c.PlayerBound && LocalDead())
                return c.Name + " needs you alive.";
            // The bounds check guards _targetIndex when the targets list is empty or has been rebuilt
            // since.
            if (c.NoAllBots && _targetIndex >= 0 && _targetIndex < _targets.Count
                && _targets[_targetIndex].Kind == TargetKind.All)
                return c.Name + " can't target All Bots. Pick one bot.";
            // This check comes after the All Bots one, so a Single command with All Bots selected
            // explains the targeting problem rather than distance.
            if (RangeGatedNow(c) && TargetTooFar())
                return RangeReason(c);
            // Reached only if a gate changed between SlotDisabled and this call.
            return c.Name + " can't be used right now.";
        }

        /// <summary>Reason text for a range-gated command, tailored to WHY it's far:
        /// no walkie at all vs. walkies exist but the link can't be established.</summary>
        private string RangeReason(Cmd c)
        {
            // Tailored wording is produced only when exactly one bot is resolved. Any exception
            // drops through to the generic message below.
            try
            {
                var lp = LocalPlayer();
                // A missing cWalkieRange entry counts as radio control being on.
                bool wanted = Plugin.Instance.cWalkieRange == null || Plugin.Instance.cWalkieRange.Value;
                // The player's walkie only counts when radio control is wanted.
                bool hasWk = wanted && lp != null && HasActiveWalkie(lp);
                var all = ResolveTargets();
                // Only a single-bot target gets a personal message, because for a group it is
                // unclear which bot lacks a walkie.
                if (all != null && all.Length == 1 && all[0] != null
                    && all[0].NpcController != null && all[0].NpcController.Npc != null)
                {
                    var npc = all[0].NpcController.Npc;
                    string nm = npc.playerUsername;
                    bool botWk = HasWalkieInSlots(npc);
                    // Reasons are tested from most to least basic: radio off in config, neither
                    // side has a walkie, only the player lacks one, only the bot lacks one.
                    if (!wanted) return nm + " is too far away (radio control is off in config).";
                    if (!hasWk && !botWk)
                        return nm + " is too far. Turn your walkie ON, and give " + nm
                             + " a walkie, to reach it by radio.";
                    if (!hasWk)
                        return nm + " is too far. Turn your walkie ON to reach it by radio (" + nm + " has a walkie).";
                    if (!botWk)
                        return nm + " is too far and has no walkie, so radio can't reach it (your walkie is on).";
                    // Both sides are radio-ready here, so distance is the only reason left.
                    return nm + " is too far away.";
                }
            }
            catch { }
            // Shown for groups and for any failure above; it names both walkie conditions because
            // either one can block radio reach.
            return c.Name + ": that bot is too far away. Hold an active walkie (and the bot needs one) to reach it.";
        }

        /// <summary>On-screen feedback when a disabled button is clicked — a button
        /// that does nothing with no explanation is a dead end in practice.</summary>
        private void Notify(string text)
        {
            // Tip failures are swallowed, so a missing HUD cannot interrupt Fire.
            try
            {
                var hud = HUDManager.Instance;
                // Uses a fixed tip key for every command notice.
                if (hud != null) hud.DisplayTip("Bot Command", text, false, false, "LBW_botcmd");
            }
            catch { }
        }

        /// <summary>True when firing this command would do nothing right now — used
        /// for rendering and for cursor-snap exclusion.</summary>
        private bool SlotDisabled(Cmd c)
        {
            // Checked first and cheapest: a dead player cannot use commands that move or involve
            // the player.
            if (c.PlayerBound && LocalDead()) return true;
            // TargetTooFar is cached per frame, so calling this for every wedge in OnGUI and
            // RecomputeSelection costs one distance scan per frame.
            if (RangeGatedNow(c) && TargetTooFar()) return true;
            // The bounds check keeps a stale _targetIndex from throwing; out of range counts as
            // not All Bots.
            if (c.NoAllBots && _targetIndex >= 0 && _targetIndex < _targets.Count
                && _targets[_targetIndex].Kind == TargetKind.All)
                return true;
            return false;
        }

        /// <summary>True when every selected bot is beyond <c>FollowRange</c> and none can be
        /// reached by walkie. Cached per frame; used to gate range-gated commands.</summary>
        private bool TargetTooFar()
        {
            // Keyed on Time.frameCount, so repeated calls in the same frame, including OnGUI's
            // layout and repaint passes, reuse one result.
            if (Time.frameCount == _tooFarFrame) return _tooFarCache;
            _tooFarFrame = Time.frameCount;
            _tooFarCache = ComputeTargetTooFar();
            return _tooFarCache;
        }

        private bool ComputeTargetTooFar()
        {
            // A missing entry reads as range 0, and range 0 or less turns range gating off
            // entirely.
            float range = Plugin.Instance.cFollowRange != null ? Plugin.Instance.cFollowRange.Value : 0f;
            if (range <= 0f) return false;
            var lp = LocalPlayer();
            if (lp == null) return false;
            var all = ResolveTargets();
            // With no living bots a range-gated command counts as too far, so it greys out instead
            // of firing at nothing.
            if (all == null || all.Length == 0) return true;
            // Squared distances avoid a square root: range 30 gives limitSqr 900, so a bot 29
            // units away (841) is in range.
            float limitSqr = range * range;
            var pos = lp.transform.position;
            // Worked out once before the loop because it depends only on the player.
            bool wkOn = (Plugin.Instance.cWalkieRange == null || Plugin.Instance.cWalkieRange.Value)
                        && HasActiveWalkie(lp);
            foreach (var bot in all)
            {
                if (bot == null || bot.NpcController == null || bot.NpcController.Npc == null) continue;
                var npc = bot.NpcController.Npc;
                // A single bot in range is enough to clear the gate for the whole group.
                if ((npc.transform.position - pos).sqrMagnitude <= limitSqr) return false;
                // A distant bot still counts as reachable when the player's walkie is on and the
                // bot carries one, whether or not the bot's own walkie is switched on.
                if (wkOn && HasWalkieInSlots(npc)) return false;   // walkie reaches them
            }
            // Reached only when every resolved bot is both out of range and out of radio reach.
            return true;   // everyone is far
        }

        /// <summary>True when the player holds an ACTIVE walkie-talkie — what lets
        /// commands reach bots outside the normal follow range.</summary>
        private static bool HasActiveWalkie(PlayerControllerB p)
        {
            // Check the game's list of all walkies first, then the player's own slots.
            if (p == null) return false;
            // A failure in the global scan is ignored, and the player's own slots are checked
            // next.
            try
            {
                // A walkie counts only when it is in use and held by this player.
                var all = WalkieTalkie.allWalkieTalkies;
                if (all != null)
                    foreach (var wt in all)
                        // The walkie must be switched on and held by this exact player.
                        if (wt != null && wt.isBeingUsed && wt.playerHeldBy == p) return true;
            }
            catch { }
            // Fallback: any walkie in the player's slots that is in use.
            if (p.ItemSlots != null)
                foreach (var s in p.ItemSlots)
                    if (s != null && s is WalkieTalkie && s.isBeingUsed) return true;
            return false;
        }
        /// <summary>True when this player has a WalkieTalkie carried (regardless of on/off).
        /// A bot can only hear over radio if it holds one.</summary>
        private static bool HasWalkieInSlots(PlayerControllerB p)
        {
            // Counts any carried walkie; its on or off state does not matter.
            if (p == null || p.ItemSlots == null) return false;
            foreach (var s in p.ItemSlots)
                if (s != null && s is WalkieTalkie) return true;
            return false;
        }

        /// <summary>
        /// A bot counts as alive only when its AI is not dead and its player body exists and is not
        /// dead.
        /// </summary>
        private static bool IsAlive(LethalBotAI b)
        {
            return b != null && !b.isEnemyDead && b.NpcController != null
                   && b.NpcController.Npc != null && !b.NpcController.Npc.isPlayerDead;
        }

        /// <summary>
        /// Returns only the living bots owned by the local player, and returns Empty when the
        /// manager is missing or none are alive. Every target path starts here.
        /// </summary>
        private LethalBotAI[] OwnedBots()
        {
            var mgr = LethalBotManager.Instance;
            var all = mgr != null ? mgr.GetLethalBotsAIOwnedByLocal() : null;
            if (all == null) return Empty;
            var live = new List<LethalBotAI>(all.Length);
            // Filtering here keeps dead bots out of targets, auto-resume and Nearest.
            foreach (var b in all) if (IsAlive(b)) live.Add(b);
            // Returning Empty when nobody is alive avoids allocating a new empty array.
            return live.Count > 0 ? live.ToArray() : Empty;
        }

        /// <summary>Owner-set/configured name of a LethalBotAI, falling back to its username.</summary>
        private static string SafeName(LethalBotAI b)
        {
            // Prefers the identity name, then the player username, then "Bot". This string is the
            // key for Named targets, spectate and gaze matching and persona choice, and matching
            // ignores case, so two bots with the same name resolve to whichever comes first.
            try
            {
                if (b != null && b.LethalBotIdentity != null)
                {
                    string n = b.LethalBotIdentity.Name;
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            try
            {
                if (b != null && b.NpcController != null && b.NpcController.Npc != null)
                {
                    string n = b.NpcController.Npc.playerUsername;
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            // Several unnamed bots all get this same name, so they share one target match and one
            // persona line.
            return "Bot";
        }

        /// <summary>
        /// Runs every 2 s from Update whether or not the wheel is open. While the player is alive
        /// it only records what each bot is doing. Once the player is dead and the ship has landed,
        /// it puts idle bots back on hauling or scavenging, with a per-bot cooldown.
        /// </summary>
        private void AutoScavengeTick()
        {
            // Off unless the config entry exists and is true.
            if (Plugin.Instance.cAutoScavengeDead == null || !Plugin.Instance.cAutoScavengeDead.Value) return;
            bool dead = LocalDead();
            bool landed = false;
            var sor = StartOfRound.Instance;
            // Landed means touched down, not in ship phase and not leaving; with no StartOfRound
            // instance, bots are never resumed.
            if (sor != null) landed = sor.shipHasLanded && !sor.inShipPhase && !sor.shipIsLeaving;
            var lp = LocalPlayer();
            var gm = GroupManager.Instance;
            var mgr = LethalBotManager.Instance;
            var bots = OwnedBots();
            foreach (var b in bots)
            {
                if (b == null || b.State == null) continue;
                // Matched by exact class name, so a state subclass with a different name is not
                // recognised by any of the sets.
                string sname = b.State.GetType().Name;
                // While alive, states outside both sets leave the stored task unchanged, so a bot
                // keeps its last haul or scavenge memory through unrelated states.
                if (!dead)
                {
                    // player alive: remember what this bot is doing
                    if (_haulStates.Contains(sname)) _lastTask[b] = TASK_HAUL;
                    else if (_scavengeStates.Contains(sname)) _lastTask[b] = TASK_SCAVENGE;
                    continue;
                }
                // player dead: only act while landed, and only if the bot isn't busy
                if (!landed || _leaveAloneStates.Contains(sname)) continue;
                // A missing entry leaves lastResume at 0.
                float lastResume; _lastResume.TryGetValue(b, out lastResume);
                // Example: resumed at 100 s; a tick at 104 s gives 4 < 6 and is skipped, and a
                // tick at 106 s resumes the bot again if it is idle.
                if (Time.time - lastResume < ResumeCooldown) continue;
                // A missing entry leaves lt at 0, which goes to the scavenge branch below.
                int lt; _lastTask.TryGetValue(b, out lt);
                var npc = b.NpcController != null ? b.NpcController.Npc : null;
                try
                {
                    // Same steps as CmdTransfer: register the bot for loot transfer, then switch
                    // its state.
                    if (lt == TASK_HAUL)
                    {
                        if (mgr != null && npc != null)
                            mgr.AddPlayerToLootTransferListAndSync(new NetworkBehaviourReference(npc));
                        b.State = new TransferLootState(b.State);
                    }
                    else
                    {
                        // Same steps as CmdLeadWay: take the bot out of the player's group so it
                        // is free to search.
                        if (gm != null && lp != null && npc != null && gm.ArePlayersInSameGroup(npc, lp))
                            gm.RemoveFromCurrentGroupAndSync(npc);
                        b.State = new SearchingForScrapState(b.State);
                    }
                    // Recorded only after the state change succeeded; a throw leaves the cooldown
                    // unset, so the next tick tries again.
                    _lastResume[b] = Time.time;
                    Plugin.Log.LogInfo("[autoresume] " + SafeName(b) + " was " + sname + " -> resumed "
                        + (lt == TASK_HAUL ? "haul" : "scavenge"));
                }
                catch (Exception e) { Plugin.Log.LogWarning("[autoresume] " + e.Message); }
            }
            // Above 48 entries both maps are wiped entirely, which also forgets remembered tasks
            // and cooldowns of living bots.
            if (_lastTask.Count > 48) _lastTask.Clear();
            if (_lastResume.Count > 48) _lastResume.Clear();
        }

        // ------------------------------------------------------------------ lifecycle
        private void Update()
        {
            // Read once per frame; the same lp is passed to CanOpen and OpenWheel.
            var lp = LocalPlayer();
            bool toggle = Plugin.Instance.IsToggle;

            // The auto-resume tick runs before the open check, so it also runs while the wheel is
            // closed.
            if (Time.time >= _nextScavengeTick)
            {
                _nextScavengeTick = Time.time + 2f;   // runs whether or not the wheel is open
                AutoScavengeTick();
            }
            // Closed: toggle mode needs a fresh press, hold mode accepts the key being held, and
            // either way CanOpen must allow it.
            if (!_open)
            {
                bool pressed = toggle ? Plugin.Instance.IsOpenPressed() : Plugin.Instance.IsOpenHeld();
                if (pressed && CanOpen(lp)) OpenWheel(lp);
                return;
            }

            // open
            if (!CanOpen(lp)) { CloseWheel(false); return; }

            // Either device can be null, for example with no mouse attached, and every use below
            // is guarded.
            var mouse = Mouse.current;
            var kb = Keyboard.current;

            // virtual cursor
            if (mouse != null)
            {
                // Mouse motion accumulates into the cursor and is then pulled back onto the
                // CursorMaxR circle, keeping its direction. Example: maxR 194 and cursor (300, 0)
                // becomes (194, 0).
                _cursor += mouse.delta.ReadValue();
                float maxR = CursorMaxR();
                if (_cursor.magnitude > maxR) _cursor = _cursor * (maxR / _cursor.magnitude);
            }

            // switch target by scroll wheel
            if (mouse != null)
            {
                // Only the vertical scroll axis is used.
                float scroll = mouse.scroll.ReadValue().y;
                bool byScroll = Plugin.Instance.cScrollTarget == null || Plugin.Instance.cScrollTarget.Value;
                // A step needs scroll targeting enabled (on when the entry is missing), more than
                // 0.01 of scroll, 0.12 s since the last step and at least one target.
                if (byScroll && Mathf.Abs(scroll) > 0.01f && Time.unscaledTime - _lastScroll > 0.12f && _targets.Count > 0)
                {
                    // Scrolling up moves to the previous target; the invert option swaps the
                    // direction.
                    int step = scroll > 0f ? -1 : +1;
                    if (Plugin.Instance.cInvertScroll.Value) step = -step;
                    // Adding the count keeps the value non-negative: index 0, step -1 and 4
                    // targets gives (0 - 1 + 4) % 4 = 3.
                    _targetIndex = (_targetIndex + step + _targets.Count) % _targets.Count;
                    _lastScroll = Time.unscaledTime;
                    // Each change is saved at once, so the choice carries over even if the wheel
                    // closes without firing.
                    RememberTarget();
                }
            }

            // switch target by keys (rebindable)
            if (_targets.Count > 0)
            {
                // The key binds can be used alongside scroll; if both move in one frame, both
                // steps apply.
                if (Plugin.Instance.bindNextTarget.Pressed())
                { _targetIndex = (_targetIndex + 1) % _targets.Count; RememberTarget(); }
                if (Plugin.Instance.bindPrevTarget.Pressed())
                { _targetIndex = (_targetIndex - 1 + _targets.Count) % _targets.Count; RememberTarget(); }
            }

            // switch page (rebindable)
            if (_pages.Count > 1)
            {
                // A page change clears the selection so the old wedge index cannot fire on the new
                // page; else-if allows one page step per frame.
                if (Plugin.Instance.bindNextPage.Pressed()) { _page = (_page + 1) % _pages.Count; _selIndex = -1; }
                else if (Plugin.Instance.bindPrevPage.Pressed()) { _page = (_page - 1 + _pages.Count) % _pages.Count; _selIndex = -1; }
            }

            // Runs after page and target changes, so gating uses this frame's target.
            RecomputeSelection();

            // number keys fire immediately
            int num = NumberPressed(kb);
            // Only keys within the page fire; page 3 has one command, so keys 2 to 8 do nothing
            // there.
            if (num >= 1 && num <= CurrentPage().Count)
            {
                // Fires without closing, so several commands can be sent in one open.
                Fire(num - 1);
                // Clearing the selection stops the close below from firing the same wedge a second
                // time.
                _selIndex = -1; // don't fire again on close
            }

            // close logic: toggle = re-press key while open; hold = release the open key
            bool close = toggle ? Plugin.Instance.IsOpenPressed() : !Plugin.Instance.IsOpenHeld();
            // Closing with fire runs the wedge under the cursor; with -1, meaning Cancel, Fire
            // does nothing.
            if (close)
                CloseWheel(true); // fires whatever the virtual cursor is pointing at
        }

        /// <summary>
        /// Body and camera transforms captured by OpenWheel, restored every LateUpdate while view
        /// freezing is on.
        /// </summary>
        private Transform _bodyTf, _camTf;
        /// <summary>
        /// Rotations recorded at open: world rotation for the body, local rotation for the camera.
        /// </summary>
        private Quaternion _bodyRot, _camLocalRot;

        /// <summary>
        /// Runs after the frame's Update logic, so any aim change made this frame is overwritten by
        /// the snapshot before the frame is drawn.
        /// </summary>
        private void LateUpdate()
        {
            if (_open && Plugin.Instance.cFreezeView.Value)
            {
                // Undo any view-aim this frame while the wheel is open so the local player's
                // facing doesn't drift with the mouse the whole time.
                if (_bodyTf != null) _bodyTf.rotation = _bodyRot;
                if (_camTf != null) _camTf.localRotation = _camLocalRot;
            }
        }

        /// <summary>
        /// Order matters here. The view snapshot is taken before input is suspended, and targets
        /// are rebuilt afterwards, so the first open frame already has a valid _targetIndex for
        /// gating.
        /// </summary>
        private void OpenWheel(PlayerControllerB lp)
        {
            _open = true;
            _cursor = Vector2.zero;
            _selIndex = -1;
            // A stale page index is reset to the first page; otherwise the wheel reopens on the
            // last page used.
            if (_page < 0 || _page >= _pages.Count) _page = 0;
            _bodyTf = lp.transform;
            _camTf = lp.gameplayCamera != null ? lp.gameplayCamera.transform : null;
            // lp.transform is read without a null check, which relies on CanOpen having rejected a
            // null player.
            _bodyRot = _bodyTf.rotation;
            if (_camTf != null) _camLocalRot = _camTf.localRotation;
            // Game maps are disabled here and re-enabled only by ResumeGameInput, through
            // CloseWheel or OnDisable.
            SuspendGameInput(lp);

            // rebuild targets: All, Nearest (alive only), then every owned bot
            // (a spectated bot is auto-selected)
            _targets.Clear();
            // A dead player gets no Nearest entry and may get a spectated bot chosen for them.
            bool dead = LocalDead();
            // while dead, default to the owned bot being spectated
            LethalBotAI specBot = dead ? SpectatedOwnedBot(lp) : null;
            // The spectated bot is matched to its entry by name, the same key every Named target
            // uses.
            string specName = specBot != null ? SafeName(specBot) : null;
            // All Bots is always index 0, which is also the fallback choice below.
            _targets.Add(new Target { Kind = TargetKind.All,     Label = "All Bots" });
            if (!dead)
                _targets.Add(new Target { Kind = TargetKind.Nearest, Label = "Nearest" });
            var bots = OwnedBots();
            int specIdx = -1;
            for (int i = 0; i < bots.Length; i++)
            {
                string nm = SafeName(bots[i]);
                // Comparison ignores case, matching ResolveTargets.
                bool isSpec = specName != null && string.Equals(nm, specName, StringComparison.OrdinalIgnoreCase);
                if (isSpec) specIdx = _targets.Count;
                _targets.Add(new Target { Kind = TargetKind.Named, Name = nm,
                    Label = isSpec ? ("Spectating (" + nm + ")") : nm });
            }

            // Default: match the remembered target (the last selection)
            // to the same entry as before, so the default is remembered per-bot.
            if (specIdx >= 0)
            {
                // Watching a bot overrides both the saved target and the gaze target.
                _targetIndex = specIdx;   // spectating overrides: target the bot you're watching
                return;
            }
            // Falls back to All Bots when the saved kind or name is not present, for example when
            // the saved bot has died.
            _targetIndex = 0;
            for (int i = 0; i < _targets.Count; i++)
            {
                var t = _targets[i];
                // Nearest matches on kind alone; a Named entry must also match the saved name.
                if (t.Kind != _savedKind) continue;
                if (t.Kind == TargetKind.Named
                    && !string.Equals(t.Name, _savedName, StringComparison.OrdinalIgnoreCase))
                    continue;
                _targetIndex = i;
                break;
            }

            // While alive, prefer the bot under the crosshair.
            if (dead) return;
            // While alive, a bot under the crosshair overrides the saved target for this open
            // only, because RememberTarget is not called here.
            var gaze = GazeBot(lp);
            if (gaze == null) return;
            string gn = SafeName(gaze);
            for (int i = 0; i < _targets.Count; i++)
            {
                if (_targets[i].Kind == TargetKind.Named
                    && string.Equals(_targets[i].Name, gn, StringComparison.OrdinalIgnoreCase))
                {
                    _targetIndex = i;
                    return;
                }
            }
        }

        /// <summary>The local player's owned bot they're currently spectating, or null.</summary>
        private LethalBotAI SpectatedOwnedBot(PlayerControllerB lp)
        {
            try
            {
                // Matches the spectated player object against each owned living bot's body; a
                // failure yields null.
                var spec = lp != null ? lp.spectatedPlayerScript : null;
                if (spec == null) return null;
                var bots = OwnedBots();
                foreach (var b in bots)
                    if (b.NpcController != null && b.NpcController.Npc == spec) return b;
            }
            catch { }
            return null;
        }

        /// <summary>The nearest owned bot whose body the local player's crosshair is
        /// currently on (within 40 units), or null.</summary>
        private LethalBotAI GazeBot(PlayerControllerB lp)
        {
            try
            {
                // Casts a ray from the camera forward up to 40 units against the players layer and
                // keeps the closest hit that belongs to a bot the local player owns.
                var cam = lp != null ? lp.gameplayCamera : null;
                var mgr = LethalBotManager.Instance;
                var sor = StartOfRound.Instance;
                if (cam == null || mgr == null || sor == null) return null;
                var ray = new Ray(cam.transform.position, cam.transform.forward);
                // Only the first eight hits are examined, and the loop compares distances rather
                // than relying on hit order.
                var hits = new RaycastHit[8];
                int n = Physics.RaycastNonAlloc(ray, hits, 40f, sor.playersMask);
                float best = float.MaxValue;
                LethalBotAI found = null;
                for (int i = 0; i < n; i++)
                {
                    var c = hits[i].collider;
                    // Colliders without the Player tag or without a PlayerControllerB are skipped.
                    if (c == null || !c.CompareTag("Player")) continue;
                    var p = c.GetComponent<PlayerControllerB>();
                    if (p == null) continue;
                    // Null when the hit player is not a bot owned by the local player, which
                    // excludes humans and other people's bots.
                    var bot = mgr.GetLethalBotAIIfLocalIsOwner(p);
                    if (bot == null) continue;
                    // Strict less-than keeps the first of two equally distant hits.
                    if (hits[i].distance < best) { best = hits[i].distance; found = bot; }
                }
                return found;
            }
            catch (Exception e) { Plugin.Log.LogWarning("gaze target: " + e.Message); return null; }
        }

        /// <summary>Remember the current target (persists for next open in this session).</summary>
        private void RememberTarget()
        {
            // An out-of-range index leaves the saved choice as it was.
            if (_targetIndex < 0 || _targetIndex >= _targets.Count) return;
            var t = _targets[_targetIndex];
            _savedKind = t.Kind;
            // Name is null for All and Nearest, so those match by kind alone in OpenWheel.
            _savedName = t.Name;  // null for All/Nearest
        }

        /// <summary>
        /// Input is resumed before firing, so a command that teleports or moves the player runs
        /// with game controls already enabled. The selection is always cleared afterwards.
        /// </summary>
        private void CloseWheel(bool fire)
        {
            _open = false;
            ResumeGameInput();
            if (fire) Fire(_selIndex);
            _selIndex = -1;
        }

        /// <summary>Disable the enabled game input action maps while the wheel is open,
        /// so mouse aiming/scroll and WASD don't also drive the game. Menu-side maps are
        /// skipped so we never yank UI input.</summary>
        private void SuspendGameInput(PlayerControllerB lp)
        {
            // Starts a fresh list each open; both the global asset and the player's own asset are
            // scanned, because either can hold look and move bindings.
            _suspended.Clear();
            // (1) The global Unity InputSystem actions.
            TrySuspendAsset(InputSystem.actions);
            // (2) And the player's PlayerActions asset.
            try { TrySuspendAsset(lp != null ? lp.playerActions?.asset : null); }
            catch (Exception e) { Plugin.Log.LogWarning("suspend input (player asset): " + e.Message); }
        }

        /// <summary>
        /// Only maps that are currently enabled are taken, so maps the game had switched off are
        /// never enabled again on resume.
        /// </summary>
        private void TrySuspendAsset(InputActionAsset asset)
        {
            if (asset == null) return;
            try
            {
                foreach (var map in asset.actionMaps)
                {
                    if (map == null || !map.enabled) continue;
                    // Names containing "menu" or "ui", ignoring case, are skipped as a substring
                    // match, so any game map whose name merely contains those letters is also left
                    // running.
                    string n = map.name ?? "";
                    if (n.IndexOf("menu", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("ui", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    // A map reachable through both assets is recorded and disabled once.
                    if (_suspended.Contains(map)) continue;
                    _suspended.Add(map);
                    // Disabled only after being recorded, so a throw later in the loop still
                    // leaves it restorable.
                    map.Disable();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("suspend input: " + e.Message); }
        }

        private void ResumeGameInput()
        {
            // Each recorded map is re-enabled; an exception partway through leaves the rest
            // disabled but still clears the list.
            try { for (int i = 0; i < _suspended.Count; i++) if (_suspended[i] != null) _suspended[i].Enable(); }
            catch (Exception e) { Plugin.Log.LogWarning("resume input: " + e.Message); }
            // Cleared even after a failure, so the next open starts from a clean list.
            _suspended.Clear();
        }

        /// <summary>
        /// Disabling the component while the wheel is open would otherwise leave game input off, so
        /// it is restored here without firing.
        /// </summary>
        private void OnDisable()
        {
            if (_open) { _open = false; ResumeGameInput(); }
        }

        // persona line picked deterministically from the bot's name;
        // the fallback is used when the command has no persona lines
        private string SayLineFor(LethalBotAI bot, string cmdName, string fallback)
        {
            // Commands with persona lines use one chosen by name hash; others use the fallback,
            // and Fire never calls this with a null or empty fallback.
            string[] s;
            if (_persona.TryGetValue(cmdName, out s) && s != null && s.Length > 0)
                return s[(StableHash(SafeName(bot)) & 0x7FFFFFFF) % s.Length];
            return fallback;
        }
        /// <summary>
        /// Cached method on the LethalBotsCommands.Commands type; stays null when no loaded
        /// assembly defines it.
        /// </summary>
        private static MethodInfo _radioBridge;
        private static bool _radioBridgeResolved;

        // Asks the LethalBotsCommands mod (when loaded) to put this bot on radio.
        // The bridge method is looked up once by reflection.
        private static void RelayRadioIfFar(LethalBotAI bot)
        {
            // All failures, including ones thrown by the invoked method, are swallowed, so Follow
            // cannot fail because of the bridge.
            try
            {
                if (bot == null) return;
                // The lookup runs once; if the type is not loaded at that moment, the bridge stays
                // off until the game restarts.
                if (!_radioBridgeResolved)
                {
                    _radioBridgeResolved = true;
                    Type t = null;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        try { t = asm.GetType("LethalBotsCommands.Commands", false); if (t != null) break; } catch { }
                    // Only a public static method taking exactly one LethalBotAI is accepted.
                    _radioBridge = t?.GetMethod("RequestRadioForBot", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(LethalBotAI) }, null);
                }
                // Called for every commanded bot; the method name suggests it decides itself
                // whether radio is needed.
                if (_radioBridge != null) _radioBridge.Invoke(null, new object[] { bot });
            }
            catch { }
        }

        /// <summary>
        /// Sequence: gate check, resolve targets, narrow to one bot for Single commands, run,
        /// Follow's radio relay, then spoken lines. Each stage can end early with a notice instead
        /// of acting.
        /// </summary>
        private void Fire(int idx)
        {
            var page = CurrentPage();
            if (idx < 0 || idx >= page.Count) return;
            // Disabled slots still get a click response; the notice explains the first failing
            // gate.
            if (SlotDisabled(page[idx])) { Notify(DisabledReason(page[idx])); return; }
            var targets = ResolveTargets();
            // This notice covers both a stale named target and having no living bots.
            if (targets == null || targets.Length == 0) { Notify(page[idx].Name + ": you have no bots to command."); return; }
            // Single commands sent to several bots go only to the one nearest the player; if
            // distance cannot be found, the result is Empty and Run gets no bots.
            if (page[idx].Single && targets != null && targets.Length > 1)
            {
                // one-bot-at-a-time commands (Man Ship): only ONE bot must run it.
                // Target the nearest; the rest stay on their current tasks.
                var near = NearestBot(targets);
                targets = near != null ? new[] { near } : Empty;
            }
            // A throwing command is logged and does not stop the chat lines below.
            try { page[idx].Run(targets); }
            catch (Exception e) { Plugin.Log.LogWarning("Wheel command '" + page[idx].Name + "' failed: " + e); }

            // Follow: also ask for every commanded bot to be put on radio.
            if (page[idx].Name == "Follow" && targets != null)
                foreach (var tv in targets) RelayRadioIfFar(tv);

            // Persona line: what the commanded bot says out loud in chat.
            // Skipped when the command has no speech line.
            var say = page[idx].Say;
            // Commands built without a Say line, such as Drop Item and Report, produce no
            // confirmation speech.
            if (string.IsNullOrEmpty(say) || targets == null) return;
            foreach (var tv in targets)
            {
                if (tv == null) continue;
                // this bot's persona line, else the command's own line
                string line = SayLineFor(tv, page[idx].Name, say);
                // Each bot speaks separately, so All Bots with three bots sends three chat lines.
                try { tv.SendChatMessage(line, false); }
                catch (Exception e) { Plugin.Log.LogWarning("Wheel confirm chat failed: " + e.Message); }
            }
        }

        /// <summary>
        /// The digit row and numpad are equivalent; if several keys go down in one frame, the
        /// lowest number wins. Returns -1 for none.
        /// </summary>
        private static int NumberPressed(Keyboard kb)
        {
            if (kb == null) return -1;
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) return 1;
            if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) return 2;
            if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) return 3;
            if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) return 4;
            if (kb.digit5Key.wasPressedThisFrame || kb.numpad5Key.wasPressedThisFrame) return 5;
            if (kb.digit6Key.wasPressedThisFrame || kb.numpad6Key.wasPressedThisFrame) return 6;
            if (kb.digit7Key.wasPressedThisFrame || kb.numpad7Key.wasPressedThisFrame) return 7;
            if (kb.digit8Key.wasPressedThisFrame || kb.numpad8Key.wasPressedThisFrame) return 8;
            return -1;
        }

        // ------------------------------------------------------------------ targets
        /// <summary>Resolve the current target to concrete bot(s). Empty form allocates
        /// nothing, so this is safe to call every open / fire.</summary>
        private LethalBotAI[] ResolveTargets()
        {
            // Everything starts from living owned bots, so a dead named bot resolves to Empty.
            var all = OwnedBots();
            // A stale index falls back to every bot, like All Bots.
            if (_targetIndex < 0 || _targetIndex >= _targets.Count) return all;
            var t = _targets[_targetIndex];
            if (t.Kind == TargetKind.All) return all;
            if (t.Kind == TargetKind.Nearest)
            {
                var nearest = NearestBot(all);
                // Nearest is recomputed on each call, so it follows the player as they move.
                return nearest != null ? new LethalBotAI[] { nearest } : Empty;
            }
            foreach (var b in all)
                if (b != null && string.Equals(SafeName(b), t.Name, StringComparison.OrdinalIgnoreCase))
                    return new LethalBotAI[] { b };
            // Falls through when no living bot has the saved name.
            return Empty; // named bot lost from the ship / died
        }

        /// <summary>Owned, alive bot with the smallest squared distance to the local player.</summary>
        private LethalBotAI NearestBot(LethalBotAI[] all)
        {
            // Returns null with no local player or no usable bot; ties keep the earlier bot.
            var lp = LocalPlayer();
            if (lp == null) return null;
            var pp = lp.transform.position;
            LethalBotAI best = null;
            float bestSq = float.MaxValue;
            foreach (var b in all)
            {
                if (b == null || b.NpcController == null || b.NpcController.Npc == null) continue;
                var d = b.NpcController.Npc.transform.position - pp;
                float sq = d.sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = b; }
            }
            return best;
        }

        // ------------------------------------------------------------------ cursor / wedge
        private float CursorMaxR()
        {
            // Example: radius 160 gives 194 when confined. With free roam on a 1920x1080 screen
            // the cap is max(194, 540 - 12) = 528.
            float r = Plugin.Instance.cRadius.Value;
            if (!Plugin.Instance.cCursorFreeRoam.Value) return r + 34f;
            return Mathf.Max(r + 34f, Mathf.Min(Screen.width, Screen.height) * 0.5f - 12f);
        }

        private void RecomputeSelection()
        {
            // Finds the wedge whose centre angle is closest to the cursor's angle; inside the dead
            // zone the selection is Cancel.
            float r = Plugin.Instance.cRadius.Value;
            // Example: radius 160 and dead zone 40 give max(40, 215 × 0.46) = 98.9, so the cursor
            // must travel about 99 units before anything highlights.
            float enterR = Mathf.Max(Plugin.Instance.cDeadzone.Value, (r + 55f) * 0.46f);
            if (_cursor.magnitude < enterR) { _selIndex = -1; return; }

            // y is negated into screen orientation, so the angles below match OnGUI's layout where
            // y grows downward.
            var screenSel = new Vector2(_cursor.x, -_cursor.y);
            var cursorRad = Mathf.Atan2(screenSel.y, screenSel.x);
            int n = CurrentPage().Count;
            int best = 0; float bestD = float.MaxValue;
            // Wedge i is centred at 2πi/n minus 90°, the same formula OnGUI uses. With 8 wedges, a
            // cursor pointing straight right (0°) is closest to i = 2.
            for (int i = 0; i < n; i++)
            {
                float ang = 2f * Mathf.PI * i / n - Mathf.PI / 2f;
                float d = Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, cursorRad * Mathf.Rad2Deg));
                if (d < bestD) { bestD = d; best = i; }
            }
            // A disabled button can't be selected — skip straight to "Cancel".
            var page = CurrentPage();
            // A disabled nearest wedge yields Cancel rather than the next enabled wedge.
            if (best >= 0 && best < page.Count && SlotDisabled(page[best])) _selIndex = -1;
            else _selIndex = best;
        }

        // ---------------- delivery latch ----------------
        /// <summary>Static latch on CollectPurchasedItemsState (the backing field of its
        /// CollectDeliveredItems property), set by reflection. Resolved once.</summary>
        private static FieldInfo _collectLatchField;
        /// <summary>
        /// Set before the lookup, so a failed lookup is not retried.
        /// </summary>
        private static bool _collectLatchResolved;
        /// <summary>
        /// Writes a static bool on CollectPurchasedItemsState; when the field cannot be found, the
        /// call only logs.
        /// </summary>
        private static void SetCollectLatch(bool v)
        {
            if (!_collectLatchResolved)
            {
                _collectLatchResolved = true;
                try
                {
                    // Looks up a static non-public field by that exact name; if the bot library
                    // renames the property, it comes back null.
                    _collectLatchField = typeof(CollectPurchasedItemsState).GetField(
                        "<CollectDeliveredItems>k__BackingField",
                        BindingFlags.Static | BindingFlags.NonPublic);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[wheel] collect-latch reflect failed: " + e.Message); }
                // Logged once, since resolution runs once.
                if (_collectLatchField == null)
                    Plugin.Log.LogWarning("[wheel] collect-latch field not found; Collect Delivery won't work on moons.");
            }
            // Passing null as the target is correct for a static field.
            try { if (_collectLatchField != null) _collectLatchField.SetValue(null, v); }
            catch (Exception e) { Plugin.Log.LogWarning("[wheel] collect-latch set failed: " + e.Message); }
        }
        // ---------------- command implementations ----------------
        // Collect a delivery with all bots; CmdCollectDelivery starts this.
        // Waits for the drop ship, sets the latch and puts every bot into
        // CollectPurchasedItemsState; the latch is cleared once the drop ship leaves.
        private Coroutine _collectLatchCo;
        /// <summary>
        /// Waits up to 60 s for a landed dropship, then records each bot's state, sets the latch
        /// and switches every bot to collecting. It keeps the latch up while the ship stays landed,
        /// for at most 300 s, then clears it and restores the saved states.
        /// </summary>
        private IEnumerator CollectRoutine(LethalBotAI[] all)
        {
            // wait up to 60s for the drop ship to land
            float t = 0f;
            ItemDropship ship = null;
            // Polls every 0.25 s, so at most 240 checks; time is counted by adding steps rather
            // than read from a clock.
            while (t < 60f)
            {
                ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                if (ship != null && ship.shipLanded) break;
                ship = null;
                yield return new WaitForSeconds(0.25f);
                t += 0.25f;
            }
            // If no ship lands in time, the routine ends without touching any bot and clears its
            // handle so a new press starts fresh.
            if (ship == null) { _collectLatchCo = null; yield break; }

            // Overwrites any earlier saved states; CmdCollectDelivery restores those before
            // restarting.
            _collectResume.Clear();
            var mgr = LethalBotManager.Instance;
            // Remembered so the bot running mission control can get that role back afterwards.
            var manner = mgr != null ? mgr.MissionControlPlayer : null;
            // Set before any bot switches state, so every new collect state already sees it.
            SetCollectLatch(true);
            foreach (var b in all)
            {
                if (b == null || b.State == null) continue;
                var npc = b.NpcController != null ? b.NpcController.Npc : null;
                bool wasManning = manner != null && npc == manner;
                // The state being replaced is kept so RestoreAfterCollect can put it back.
                _collectResume.Add(new ResumeInfo { bot = b, prev = b.State, wasManning = wasManning });
                // The new collect state receives the old one as its previous state.
                b.State = new CollectPurchasedItemsState(b.State);
                try { b.SendChatMessage(SayLineFor(b, "Collect Delivery", "Grabbing the delivery!"), false); } catch (Exception e) { Plugin.Log.LogWarning("Collect chat failed: " + e.Message); }
            }

            // keep the latch set while the drop ship stays landed (up to 300 s)
            var poll = new WaitForSeconds(1f);
            t = 0f;
            // Ends when the ship is gone or no longer landed, or after 300 one-second polls.
            while (t < 300f)
            {
                var ds = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                if (ds == null || !ds.shipLanded) break;
                yield return poll;
                t += 1f;
            }
            // Cleared before the grace wait, so collecting states see the latch drop first.
            SetCollectLatch(false);
            // give each bot a moment to finish, then restore prior tasks
            yield return new WaitForSeconds(1.5f);
            // The 1.5 s wait above gives bots time to finish their current pickup before restore.
            RestoreAfterCollect();
            _collectLatchCo = null;
        }
        /// <summary>
        /// A saved state is restored when the bot is still collecting or has moved to a state of a
        /// different class than the saved one. A bot already back in a state of the same class
        /// keeps its current instance.
        /// </summary>
        private void RestoreAfterCollect()
        {
            var mgr = LethalBotManager.Instance;
            foreach (var r in _collectResume)
            {
                var b = r.bot;
                if (b == null || r.prev == null) continue;
                try
                {
                    // Comparison is by exact class, not by instance.
                    bool isStill = b.State is CollectPurchasedItemsState;
                    bool isOther = b.State == null || b.State.GetType() != r.prev.GetType();
                    if (isStill || isOther)
                    {
                        // if this bot was manning, make it the mission-control player again
                        if (r.wasManning)
                        {
                            var npc = b.NpcController != null ? b.NpcController.Npc : null;
                            if (mgr != null && npc != null) mgr.MissionControlPlayer = npc;
                        }
                        // The earlier state object itself is reinstated, not a new one.
                        b.State = r.prev;
                    }
                    // a bot that wasn't manning and is still collecting goes back to scavenging
                    if (!r.wasManning && b.State is CollectPurchasedItemsState)
                        b.State = new SearchingForScrapState(b.State);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Collect resume failed: " + e.Message); }
            }
            // Cleared so a later restore does nothing.
            _collectResume.Clear();
        }
        /// <summary>
        /// Registers each bot for loot transfer across the network and then switches it to
        /// TransferLootState; bots with no current state are skipped.
        /// </summary>
        private void CmdTransfer(LethalBotAI[] targets)
        {
            var mgr = LethalBotManager.Instance;
            if (targets == null) return;
            foreach (var b in targets)
            {
                if (b == null || b.State == null) continue;
                var npc = b.NpcController != null ? b.NpcController.Npc : null;
                if (mgr != null && npc != null)
                    mgr.AddPlayerToLootTransferListAndSync(new NetworkBehaviourReference(npc));
                b.State = new TransferLootState(b.State);
            }
        }
        /// <summary>
        /// Takes each bot out of the player's group if they share one, then sends it searching for
        /// scrap.
        /// </summary>
        private void CmdLeadWay(LethalBotAI[] targets)
        {
            var lp = LocalPlayer(); if (targets == null) return;
            var gm = GroupManager.Instance;
            foreach (var b in targets)
            {
                if (b == null || b.State == null) continue;
                var npc = b.NpcController != null ? b.NpcController.Npc : null;
                if (gm != null && lp != null && npc != null && gm.ArePlayersInSameGroup(npc, lp))
                    gm.RemoveFromCurrentGroupAndSync(npc);
                b.State = new SearchingForScrapState(b.State);
            }
        }
        /// <summary>
        /// Every targeted bot is given the local player's current suit id.
        /// </summary>
        private void CmdChangeSuit(LethalBotAI[] targets)
        {
            var lp = LocalPlayer(); if (lp == null || targets == null) return;
            int suit = lp.currentSuitID;
            foreach (var b in targets)
                if (b != null && b.NpcController != null && b.NpcController.Npc != null)
                    b.ChangeSuitLethalBotServerRpc(b.NpcController.Npc.playerClientId, suit, true);
        }
        /// <summary>
        /// For each bot: leave the terminal or special animation if busy, join the local player's
        /// group, then set the player as the movement target.
        /// </summary>
        private void CmdFollow(LethalBotAI[] targets)
        {
            var lp = LocalPlayer();
            if (lp == null || targets == null) return;
            var gm = GroupManager.Instance;
            foreach (var b in targets)
            {
                if (b == null) continue;
                var npc = b.NpcController != null ? b.NpcController.Npc : null;
                try
                {
                    if (b.IsUsingTerminal() || b.IsInSpecialAnimation())
                        b.LeaveTerminalRpc(true, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Follow leave-terminal: " + e.Message); }
                // The bot joins the group only when the group manager and bot body exist; the move
                // target is still set either way.
                if (gm != null && npc != null) gm.CreateOrJoinGroupWithMembersAndSync(lp, new[] { npc }, false);
                // Runs even if leaving the terminal threw.
                b.SyncAssignTargetAndSetMovingTo(lp);
            }
        }
        /// <summary>
        /// Each bot holds at its own current position, not at the player's.
        /// </summary>
        private void CmdWait(LethalBotAI[] targets)
        {
            if (targets == null) return;
            foreach (var b in targets)
            {
                if (b == null) continue;
                if (b.NpcController != null && b.NpcController.Npc != null)
                    b.State = new HoldPositionState(b.State, b.NpcController.Npc.transform.position);
            }
        }
        /// <summary>
        /// Every targeted bot, whatever its current state, switches to loadout grabbing.
        /// </summary>
        private void CmdGearUp(LethalBotAI[] targets)
        {
            if (targets == null) return;
            foreach (var b in targets)
                if (b != null)
                    b.State = new GrabLoadoutState(b.State);
        }
        /// <summary>
        /// Picks the target nearest the player, makes it the mission-control player and switches it
        /// to MissionControlState. Fire has already narrowed the list to one bot.
        /// </summary>
        private void CmdManShip(LethalBotAI[] targets)
        {
            var mgr = LethalBotManager.Instance;
            if (mgr == null || targets == null || targets.Length == 0) return;
            var man = NearestBot(targets);
            if (man == null || man.State == null) return;
            var npc = man.NpcController != null ? man.NpcController.Npc : null;
            // The role and the state change only together, and only when the bot has a body.
            if (npc != null) { mgr.MissionControlPlayer = npc; man.State = new MissionControlState(man.State); }
        }
        /// <summary>
        /// Sends the phrase to each bot's chat command handler as if the local player had typed it;
        /// failures are logged for each bot.
        /// </summary>
        private void ChatCmd(LethalBotAI[] targets, string keyword)
        {
            var lp = LocalPlayer();
            if (targets == null || lp == null) return;
            foreach (var b in targets)
            {
                if (b == null || b.State == null) continue;
                try
                {
                    ChatCommandsManager.OnPlayerChatMessageReceived(b.State, keyword, lp, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning("voice cmd '" + keyword + "' failed: " + e); }
            }
        }

        /// <summary>
        /// Only the first target reports; Fire has already reduced this Single command to one bot.
        /// </summary>
        private void CmdReport(LethalBotAI[] targets)
        {
            if (targets == null || targets.Length == 0) return;
            var bot = targets[0];
            // Value of all scrap on the ship, as counted by the bot library.
            int scrapVal = LethalBotManager.GetValueOfAllScrapOnShip(bot, true);
            var ts = TimeOfDay.Instance;
            // Quota figures are appended only when TimeOfDay exists.
            string msg = ts != null
                ? string.Format("Ship scrap: ${0}. Quota: ${1}/${2}.", scrapVal, ts.quotaFulfilled, ts.profitQuota)
                : string.Format("Ship scrap: ${0}.", scrapVal);
            bot.SendChatMessage(msg, false);
        }

        /// <summary>
        /// Each bot is teleported to the local player's feet; the second argument is true only when
        /// the player is outside the facility.
        /// </summary>
        private void CmdRegroup(LethalBotAI[] targets)
        {
            var lp = LocalPlayer();
            if (lp == null || targets == null) return;
            foreach (var b in targets)
            {
                if (b == null) continue;
                b.SyncTeleportLethalBot(lp.transform.position, !lp.isInsideFactory, null, false, 0f, false, false);
            }
        }

        /// <summary>Teleport the local player next to the nearest commanded bot,
        /// matching the floor (inside/outside) the bot is on.</summary>
        private void CmdGoToBot(LethalBotAI[] targets)
        {
            // Teleports the local player to the nearest target bot and copies its inside/outside
            // flag, clearing the elevator and ship-room flags.
            var lp = LocalPlayer();
            if (lp == null || targets == null || targets.Length == 0) return;
            var bot = NearestBot(targets);
            if (bot == null || bot.NpcController == null || bot.NpcController.Npc == null) return;
            var npc = bot.NpcController.Npc;
            var pos = npc.transform.position;
            // Teleport comes first; the location flags below are then set to match where the
            // player now stands.
            lp.TeleportPlayer(pos, false, 0f, false, true);
            // match WHICH floor the bot stands on, and clear the elevator / ship-room
            // flags left over from where the player stood before
            bool botInside = npc.isInsideFactory;
            // Without this, the flags would still describe the player's old spot.
            lp.isInElevator = false;
            lp.isInHangarShipRoom = false;
            lp.isInsideFactory = botInside;
            try
            {
                // force an occlusion re-tile so the local camera sees the bot's floor right away
                var sor = StartOfRound.Instance;
                // Reset only when the culler exists and is enabled.
                if (sor != null && sor.occlusionCuller != null && sor.occlusionCuller.enabled)
                    sor.occlusionCuller.SetToStartTile();
            }
            catch (Exception e) { Plugin.Log.LogWarning("GoToBot culling refresh: " + e.Message); }
        }

        /// <summary>Middle-of-ship drop point for To Ship.</summary>
        private Vector3 ShipPos()
        {
            // Fallback order: middle-of-ship node, first spawn position, elevator, then the
            // player's own position, and finally the origin.
            var sor = StartOfRound.Instance;
            if (sor != null)
            {
                if (sor.middleOfShipNode != null) return sor.middleOfShipNode.position;
                if (sor.playerSpawnPositions != null && sor.playerSpawnPositions.Length > 0
                    && sor.playerSpawnPositions[0] != null) return sor.playerSpawnPositions[0].position;
                if (sor.elevatorTransform != null) return sor.elevatorTransform.position;
            }
            var lp = LocalPlayer();
            // Vector3.zero only when there is also no local player.
            return lp != null ? lp.transform.position : Vector3.zero;
        }

        /// <summary>
        /// All targets teleport to the same ShipPos point, flagged as outside.
        /// </summary>
        private void CmdToShip(LethalBotAI[] targets)
        {
            if (targets == null) return;
            var pos = ShipPos();
            foreach (var b in targets)
                if (b != null)
                    b.SyncTeleportLethalBot(pos, true, null, false, 0f, false, false);
        }

        /// <summary>
        /// What RestoreAfterCollect needs for each bot: the bot, the state replaced at collect
        /// start, and whether it held mission control then.
        /// </summary>
        private struct ResumeInfo
        {
            public LethalBotAI bot;
            public AIState prev;
            public bool wasManning;
        }
        /// <summary>
        /// Filled by CollectRoutine and emptied by RestoreAfterCollect.
        /// </summary>
        private readonly List<ResumeInfo> _collectResume = new List<ResumeInfo>();

        /// <summary>
        /// Ignores the selected target: every living owned bot at press time goes; bots that die or
        /// join later are not in the run.
        /// </summary>
        private void CmdCollectDelivery(LethalBotAI[] targets)
        {
            // Always sends the WHOLE crew, whatever target is selected.
            var all = OwnedBots();
            if (all == null || all.Length == 0) return;
            // A second press restarts the routine. The older run's bots get their saved states
            // back first, so the new run saves those and not the collect states.
            if (_collectLatchCo != null) { StopCoroutine(_collectLatchCo); RestoreAfterCollect(); }
            // The handle lets a second press stop this run; the routine clears it on every exit.
            _collectLatchCo = StartCoroutine(CollectRoutine(all));
        }

        // ------------------------------------------------------------------ IMGUI
        private GUIStyle _pillDark, _pillSel, _pillDisabled, _center, _sub, _hint, _status, _num;
        /// <summary>
        /// One white pixel, tinted through GUI.color to draw every solid rectangle.
        /// </summary>
        private Texture2D _solid;

        // custom wheel textures (loaded once from the DLL folder's wheel_base/wheel_hi/wheel_num)
        private Texture2D _texBase, _texHi, _texNum;
        /// <summary>
        /// Set on the first attempt, so missing PNGs are not searched for again each frame.
        /// </summary>
        private bool      _texTried;
        /// <summary>
        /// _solid being non-null marks all styles as built; the styles are shared and mutated while
        /// drawing, and DrawFit and DrawGlow restore them.
        /// </summary>
        private void EnsureAssets()
        {
            if (_solid != null) return;
            _solid = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            _solid.SetPixel(0, 0, Color.white);
            _solid.Apply();
            // Keeps the texture from being unloaded or saved with scenes.
            _solid.hideFlags = HideFlags.HideAndDontSave;

            _pillDark = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            _pillDark.normal.textColor = new Color(0.84f, 0.89f, 0.94f);
            // The selected style copies the base style and then changes size and colour.
            _pillSel = new GUIStyle(_pillDark) { fontSize = 17 };
            _pillSel.normal.textColor = new Color(0.92f, 0.99f, 1f);
            _pillDisabled = new GUIStyle(_pillDark);
            _pillDisabled.normal.textColor = new Color(0.45f, 0.50f, 0.56f, 0.85f);
            _center = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 28, fontStyle = FontStyle.Bold };
            _center.normal.textColor = new Color(0.91f, 0.95f, 1f);
            _sub = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 19, fontStyle = FontStyle.Bold };
            _sub.normal.textColor = new Color(0.55f, 0.86f, 0.62f);
            _hint = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold };
            _hint.normal.textColor = new Color(0.51f, 0.56f, 0.62f);
            _status = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold, richText = true };
            _status.normal.textColor = new Color(0.486f, 0.541f, 0.627f);
            _num = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
            _num.normal.textColor = new Color(0.86f, 0.92f, 0.98f);
        }

        /// <summary>
        /// Loads the three PNGs next to the plugin DLL once; any that fail stay null, and a null
        /// base texture switches OnGUI to plain pills.
        /// </summary>
        private void EnsureWheels()
        {
            if (_texTried) return;
            _texTried = true;
            try
            {
                // The folder of the plugin's own assembly, so the PNGs must ship beside the DLL.
                string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                _texBase = LoadPng(Path.Combine(dir, "wheel_base.png"));
                _texHi   = LoadPng(Path.Combine(dir, "wheel_hi.png"));
                _texNum  = LoadPng(Path.Combine(dir, "wheel_num.png"));
                Plugin.Log.LogInfo("Wheel textures: base=" + (_texBase != null) + " hi=" + (_texHi != null)
                    + " num=" + (_texNum != null));
            }
            catch (Exception e) { Plugin.Log.LogWarning("wheel texture load error: " + e.Message); }
        }

        /// <summary>
        /// Returns null with a log entry when the file is missing or fails to decode.
        /// </summary>
        private static Texture2D LoadPng(string path)
        {
            if (!File.Exists(path)) { Plugin.Log.LogWarning("Missing " + Path.GetFileName(path)); return null; }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
            var t = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            if (t.LoadImage(File.ReadAllBytes(path)))
            {
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                return t;
            }
            Plugin.Log.LogWarning("Failed to decode " + Path.GetFileName(path));
            return null;
        }

        /// <summary>
        /// Uses the current GUI.color as the fill colour.
        /// </summary>
        private void DrawSolid(Rect r) { GUI.DrawTexture(r, _solid); }

        /// <summary>Label that shrinks its font until the text fits maxW (no ellipsis).</summary>
        private void DrawFit(Rect rect, string text, GUIStyle style, float maxW, int baseSize, bool shadow)
        {
            // Measures at baseSize and scales the font down in proportion when too wide, never
            // below 9. Example: base 26, measured 120 px, maxW 76.4 gives floor(26 × 0.637) = 16.
            int prev = style.fontSize;
            style.fontSize = baseSize;
            float w = style.CalcSize(new GUIContent(text ?? "")).x;
            // Width over 1 guards the division against an empty measurement.
            if (w > maxW && w > 1f) style.fontSize = Mathf.Max(9, Mathf.FloorToInt(baseSize * (maxW / w)));
            // The shadow is drawn 2 px down and right in black, with the caller's alpha scaled by
            // 0.85.
            if (shadow)
            {
                Color prevText = style.normal.textColor;
                Color prevGui = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.85f * prevGui.a);
                style.normal.textColor = new Color(0f, 0f, 0f, 1f);
                var sh = rect; sh.x += 2f; sh.y += 2f;
                GUI.Label(sh, text, style);
                style.normal.textColor = prevText;
                GUI.color = prevGui;
            }
            GUI.Label(rect, text, style);
            // Restored because the style is shared between calls.
            style.fontSize = prev;
        }

        /// <summary>Four-way offset glow behind a label, shrunk to fit maxW like DrawFit.</summary>
        private void DrawGlow(Rect rect, string text, GUIStyle style, float maxW, int baseSize, Color glow)
        {
            // Draws the label four times, shifted one pixel left, right, up and down in the glow
            // colour, with alpha taken from glow.a. The caller then draws the real label on top.
            int prev = style.fontSize;
            Color prevText = style.normal.textColor;
            Color prevGui = GUI.color;
            style.fontSize = baseSize;
            float w = style.CalcSize(new GUIContent(text ?? "")).x;
            if (w > maxW && w > 1f) style.fontSize = Mathf.Max(9, Mathf.FloorToInt(baseSize * (maxW / w)));
            style.normal.textColor = new Color(glow.r, glow.g, glow.b, 1f);
            GUI.color = new Color(1f, 1f, 1f, glow.a * prevGui.a);
            // The two arrays pair up into (-1,0), (1,0), (0,-1), (0,1).
            float[] px = { -1f, 1f, 0f, 0f };
            float[] py = {  0f, 0f, -1f, 1f };
            for (int i = 0; i < 4; i++)
            {
                var sh = rect;
                sh.x += px[i];
                sh.y += py[i];
                GUI.Label(sh, text, style);
            }
            style.normal.textColor = prevText;
            style.fontSize = prev;
            GUI.color = prevGui;
        }

        /// <summary>
        /// Keeps the first word and cuts words over 9 characters to 8 plus a dot: "Christopherson
        /// Jr" becomes "Christop.".
        /// </summary>
        private static string Abbrev(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            // First word of the name, cut to 8 chars + '.' when longer than 9.
            int sp = s.IndexOf(' ');
            // No space, or a leading space, keeps the whole string.
            string first = sp <= 0 ? s : s.Substring(0, sp);
            if (first.Length > 9) first = first.Substring(0, 8) + ".";
            return first;
        }

        // ---------------- first-use glyph warm-up (sharp text, no pop-in) -------------
        /// <summary>All strings the wheel can draw: every command name, the fixed
        /// labels, and a printable-ASCII + digit superset.</summary>
        private string WarmChars()
        {
            // Built once; _pages is complete after Awake, so later calls reuse it.
            if (_warmChars != null) return _warmChars;
            var sb = new StringBuilder();
            foreach (var page in _pages)
                foreach (var c in page) sb.Append(c.Name).Append(' ');
            // Fixed words the wheel can show beyond command names.
            sb.Append("All Bots Nearest none cancel scroll target page ");
            // Punctuation and arrow glyphs used by the centre labels.
            sb.Append("◄►· /()|:-.,%'?!$");
            sb.Append("0123456789");
            sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
            _warmChars = sb.ToString();
            return _warmChars;
        }

        /// <summary>
        /// Cache for WarmChars.
        /// </summary>
        private string _warmChars;

        /// <summary>Warm the font atlas (9..30 px @ Bold) and every texture/style
        /// up-front, so the first real frame of the wheel draws sharp glyphs.</summary>
        private void WarmUp()
        {
            // Runs from OnGUI because GUI calls are only valid there; any error is logged and the
            // first real open simply draws without the warm-up.
            try
            {
                EnsureAssets();
                EnsureWheels();
                string chars = WarmChars();

                // (1) Pre-request every size the wheel uses from the default GUI font.
                var f = GUI.skin != null ? GUI.skin.font : null;
                // Requests each bold size from 9 to 30 px, covering the range DrawFit can shrink
                // to and the largest base sizes.
                if (f != null)
                    for (int px = 9; px <= 30; px++)
                        f.RequestCharactersInTexture(chars, px, FontStyle.Bold);

                // (2) Draw each style/texture invisibly off-screen with the glyphs included.
                var savedColor = GUI.color;
                // Alpha 0 makes every probe draw invisible.
                GUI.color = new Color(1f, 1f, 1f, 0f);
                // Off-screen rectangles as a second safeguard against anything showing.
                var probe = new Rect(-9999f, -9999f, 64f, 64f);
                if (_texBase != null) GUI.DrawTexture(probe, _texBase);
                if (_texHi   != null) GUI.DrawTexture(probe, _texHi);
                if (_texNum  != null) GUI.DrawTexture(probe, _texNum);
                var probe2 = new Rect(-9999f, -9999f, 420f, 30f);
                foreach (var st in new[] { _pillDark, _pillSel, _pillDisabled, _center, _sub, _hint, _status, _num })
                    if (st != null) GUI.Label(probe2, chars, st);
                GUI.color = savedColor;
            }
            catch (Exception e) { Plugin.Log.LogWarning("wheel warmup: " + e.Message); }
        }

        /// <summary>
        /// Guarantees WarmUp runs at most once.
        /// </summary>
        private bool _warmed;

        /// <summary>
        /// Draws nothing while closed except the one-time warm-up. When open it draws the tint,
        /// wheel textures or fallback pills, cursor, and centre text from the state Update
        /// prepared.
        /// </summary>
        private void OnGUI()
        {
            if (!_open)
            {
                // Warm up once while closed so the first open draws sharp text.
                if (!_warmed) { _warmed = true; WarmUp(); }
                // Returns right after, so the warm-up never overlaps an open wheel.
                return;
            }
            EnsureAssets();

            var oldColor = GUI.color;
            // Light full-screen darkening behind the wheel.
            GUI.color = new Color(0f, 0f, 0f, 0.15f); // subtle background tint
            DrawSolid(new Rect(0, 0, Screen.width, Screen.height));

            // The wheel is always centred on screen; the cursor offset is relative to this point.
            var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
            float r = Plugin.Instance.cRadius.Value;
            var page = CurrentPage();
            int max = page.Count;

            EnsureWheels();

            // wheel textures behind the text
            float wheelOuter = 2f * (r + 55f);
            // The wheel image is a square of side 2 × (r + 55): radius 160 gives 430 px.
            Rect wr = new Rect(center.x - wheelOuter / 2f, center.y - wheelOuter / 2f, wheelOuter, wheelOuter);
            GUI.color = Color.white;
            if (_texBase != null)
            {
                GUI.DrawTexture(wr, _texBase);
                if (_selIndex >= 0 && _texHi != null)
                {
                    var saved = GUI.matrix;
                    // The highlight texture is drawn for wedge 0 at the top and rotated by 360 × i
                    // / n degrees; with 8 wedges, wedge 3 turns it 135° clockwise.
                    GUIUtility.RotateAroundPivot(360f * _selIndex / max, center);
                    GUI.DrawTexture(wr, _texHi);
                    GUI.matrix = saved;
                }

                float buttonR  = r * 0.78f;                                  // button radius
                // Text width comes from the chord of a 22.5° half-slice. Example: radius 160 gives
                // buttonR = 124.8 and fitW ≈ 1.6 × 124.8 × 0.383 ≈ 76.4.
                float fitW     = 1.6f * buttonR * Mathf.Sin(Mathf.PI / 8f);  // text fit width
                // Buttons are 24 px wider than the text fit width and a fixed 42 px tall.
                float boxW     = fitW + 24f, boxH = 42f;                     // button rect
                // Number badges sit at 90 percent of the wheel's outer radius, outside the
                // buttons.
                float numLen   = (r + 55f) * 0.9f;                           // number radius
                // Badge size scales with the wheel but stays between 26 and 40 px: radius 160
                // gives 215 × 0.125 = 26.9.
                float numSize  = Mathf.Clamp((r + 55f) * (20f / 160f), 26f, 40f);
                Vector2 u, pos;

                // buttons + numbers
                Rect bRect, nr;
                GUIStyle bStyle;
                for (int i = 0; i < max; i++)
                {
                    // Same angle formula as RecomputeSelection, so the wedge drawn at an angle is
                    // the one selected there.
                    float ang = 2f * Mathf.PI * i / max - Mathf.PI / 2f;
                    u = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    pos = center + u * buttonR;
                    bRect = new Rect(pos.x - boxW / 2f, pos.y - boxH / 2f, boxW, boxH);
                    bool disabled = SlotDisabled(page[i]);
                    // Disabled wedges never render as selected, even if _selIndex points at one.
                    bool sel = i == _selIndex && !disabled;
                    bStyle = disabled ? _pillDisabled : (sel ? _pillSel : _pillDark);
                    // The glow only appears behind the selected label, at base size 28.
                    if (sel) DrawGlow(bRect, page[i].Name, bStyle, fitW, 28, new Color(0.35f, 0.85f, 1f, 0.38f));
                    DrawFit(bRect, page[i].Name, bStyle, fitW, sel ? 28 : 26, !sel && !disabled);

                    Vector2 np = center + u * numLen;
                    nr = new Rect(np.x - numSize / 2f, np.y - numSize / 2f, numSize, numSize);
                    if (_texNum != null) GUI.DrawTexture(nr, _texNum);
                    // Offsets come from config on every draw so changes apply live.
                    _num.contentOffset = new Vector2(Plugin.Instance.cNumX.Value, Plugin.Instance.cNumY.Value);
                    GUI.Label(nr, (i + 1).ToString(), _num);
                }
            }
            else
            {
                // Textures not loaded -> plain fallback pills.
                float pillW = 132f, pillH = 40f;
                // Fallback layout at radius r with fixed 132x40 pills and no disabled styling;
                // selection still skips disabled wedges.
                Rect fr;
                for (int i = 0; i < max; i++)
                {
                    float a = 2f * Mathf.PI * i / max - Mathf.PI / 2f;
                    var pos = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                    fr = new Rect(pos.x - pillW / 2f, pos.y - pillH / 2f, pillW, pillH);
                    bool sel = i == _selIndex;
                    GUI.color = sel ? new Color(0.95f, 0.68f, 0.28f, 0.97f) : new Color(0.1f, 0.08f, 0.05f, 0.92f);
                    DrawSolid(fr);
                    GUI.color = Color.white;
                    GUI.Label(fr, page[i].Name, sel ? _pillSel : _pillDark);
                }
            }

            // cursor (free roam: cap = panel edge, capped by screen half)
            float maxR = CursorMaxR();
            // The clamp is repeated in case the radius setting shrank since Update.
            var acc = _cursor;
            if (acc.magnitude > maxR) acc = acc * (maxR / acc.magnitude);
            var cur = new Vector2(center.x + acc.x, center.y - acc.y);
            // The cursor square is drawn only while nothing is highlighted; once a wedge lights
            // up, the highlight shows the choice.
            if (_selIndex < 0)
            {
                // Cursor shown while nothing is highlighted:
                // bigger black square + smaller white square.
                float bigC = Mathf.Max(6f, Plugin.Instance.cCursorSize.Value);
                // The inner white square is 60 percent of the outer black one, which is never
                // under 6 px.
                float smallC = bigC * 0.6f;
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                DrawSolid(new Rect(cur.x - bigC / 2, cur.y - bigC / 2, bigC, bigC));
                GUI.color = new Color(0.97f, 0.97f, 0.97f, 0.95f);
                DrawSolid(new Rect(cur.x - smallC / 2, cur.y - smallC / 2, smallC, smallC));
            }
            GUI.color = Color.white;

            // center label + target
            string main = _selIndex < 0 ? "Cancel" : page[_selIndex].Name;
            // At least 1, so the counter never reads "/ 0".
            int total = Mathf.Max(1, _targets.Count);
            string targetStr = "All Bots";
            if (_targetIndex >= 0 && _targetIndex < _targets.Count)
            {
                var t = _targets[_targetIndex];
                // Nearest is resolved live for display, so the label names whoever is closest this
                // frame.
                if (t.Kind == TargetKind.Nearest)
                {
                    // 'Nearest (<first name>)', or 'Nearest (none)' when no bot is alive.
                    var nb = NearestBot(OwnedBots());
                    // Shows the first word of the bot name, or "none" with no living bots.
                    targetStr = "Nearest (" + (nb != null ? Abbrev(SafeName(nb)) : "none") + ")";
                }
                else
                {
                    targetStr = t.Label;   // bot name or "Spectating (<name>)"
                }
            }
            // hint line: scroll / next-target key and, when there are pages, the next-page key
            float textScale = Plugin.Instance.cCenterScale != null ? Plugin.Instance.cCenterScale.Value : 1f;
            // The configured scale is clamped to 0.5 to 3.
            if (textScale < 0.5f) textScale = 0.5f;
            if (textScale > 3f) textScale = 3f;
            // Centre text widths follow the wheel size, so a bigger wheel allows longer labels
            // before shrinking.
            float fitTarget = (r + 55f) * 0.62f;
            float fitLabel  = (r + 55f) * 0.58f;
            // Rich text colours the counter; _status has richText on, and the counter shows the
            // one-based target and page positions.
            string counter = "<color=#7C8AA0>TARGET</color> <color=#B9E8F5>" + (_targetIndex + 1)
                           + " / " + total + "</color>";
            if (_pages.Count > 1)
                counter += "    <color=#55606E>·</color>    <color=#7C8AA0>PAGE</color> <color=#B9E8F5>"
                         + (_page + 1) + " / " + _pages.Count + "</color>";
            string tgt = null;
            // "Scroll" appears only when scroll targeting is on; the bound key label is added when
            // it has one.
            if (Plugin.Instance.cScrollTarget == null || Plugin.Instance.cScrollTarget.Value) tgt = "Scroll";
            string nxt = Plugin.Instance.bindNextTarget.Label();
            if (!string.IsNullOrEmpty(nxt))
                tgt = tgt == null ? nxt : tgt + " / " + nxt;
            string nxtp = Plugin.Instance.bindNextPage.Label();
            string hint = "";
            if (tgt != null) hint = "<color=#6A7480>" + tgt + "</color> <color=#464F5A>target</color>";
            if (_pages.Count > 1 && !string.IsNullOrEmpty(nxtp))
            { if (hint.Length > 0) hint += "   <color=#3A424D>·</color>   ";
              hint += "<color=#6A7480>" + nxtp + "</color> <color=#464F5A>page</color>"; }
            // The centre label turns green when a command is highlighted and stays pale when it
            // shows Cancel.
            _center.normal.textColor = _selIndex < 0 ? new Color(0.91f, 0.95f, 1f) : new Color(0.55f, 0.86f, 0.62f);
            // Three fixed rows below the centre: command or Cancel, the target between arrows,
            // then the counter, with the hint row under them when present.
            DrawFit(new Rect(center.x - 175f, center.y - 66f, 350f, 42f), main, _center, fitTarget, Mathf.RoundToInt(27f * textScale), true);
            DrawFit(new Rect(center.x - 175f, center.y - 26f, 350f, 30f), "◄  " + targetStr + "  ►", _sub, fitLabel, Mathf.RoundToInt(19f * textScale), true);
            DrawFit(new Rect(center.x - 175f, center.y + 8f, 350f, 22f), counter, _status, fitTarget, Mathf.RoundToInt(13f * textScale), false);
            if (hint.Length > 0)
                DrawFit(new Rect(center.x - 175f, center.y + 30f, 350f, 20f), hint, _status, fitTarget, Mathf.RoundToInt(11f * textScale), false);

            // Restores the colour that was active before drawing began.
            GUI.color = oldColor;
        }
    }
}
