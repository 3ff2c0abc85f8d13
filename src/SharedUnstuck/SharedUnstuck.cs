using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Lanbevik.SharedUnstuck
{
    /// <summary>
    /// Shared replacement for LethalBots' stuck-bot handling.
    ///
    /// A Harmony prefix on AIState.OnBotStuck, installed by a static Init() the host mod calls
    /// once at startup. If another copy has already patched it under the same id, this copy
    /// stands down. The winning copy reads its own config file.
    ///
    /// The rescue cascade (each re-stick within a short window climbs one rung):
    ///   A. On a fresh event, a remembered "good spot" for this general area (a node a bot
    ///      was last sent to and that held).
    ///   B. The nearest AI nodes (own side's nodes first), snapped onto the navmesh and checked
    ///      for a complete navmesh path from the bot. Nodes already tried in this event are
    ///      skipped, nodes must be at least a clearance distance away (growing with each rung),
    ///      and with StepTowardShip nodes not farther from the ship are preferred. Falls back
    ///      to no clearance if nothing qualifies.
    ///   C. After LastResortShipRungs re-sticks, or if no node works, teleport to the ship.
    ///      If the bot is already at the ship, or the ship fallback keeps failing, stop
    ///      rescuing this bot for a while.
    /// </summary>
    public static class SharedUnstuck
    {
        /// <summary>
        /// Copies detect one another by this Harmony owner id, so every copy must use the same
        /// string.
        /// </summary>
        private const string SharedId = "Lanbevik.SharedUnstuck";
        internal const string VERSION = "1.5.0";
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled, Verbose;
        internal static ConfigEntry<int> MaxNodes;
        internal static ConfigEntry<bool> StepTowardShip;
        internal static ConfigEntry<int> LastResortRungs;
        internal static ConfigEntry<float> SampleRadius;
        internal static ConfigEntry<float> MinClearance;

        /// <summary>
        /// Set only after the patch succeeds, so a failed Init can be retried and a second call in
        /// the same copy does nothing.
        /// </summary>
        private static bool _claimedHere;

        // Per-bot rescue record. Keyed by bot instance id rather than the bot object so a
        // dying/recycling LethalBotAI instance never pins stale state; time-pruned below.
        private class Rec
        {
            /// <summary>
            /// Starts at 0, so a bot's very first event is never treated as a repeat or a loop
            /// unless Time.time is still under the gap and window.
            /// </summary>
            public float lastTime;            // last rescue, drives "re-stuck within window" + throttle
            public float quietUntil;          // back-off: stuck events are swallowed until this time
            public int rung;                  // consecutive un-resolved rescues, resets on resolve
            public int shipHits;               // times the ship fallback was chosen in this event
            public Vector3 lastTarget;
            public bool lastWasNode;             // last rung used a node (vs. the ship teleport itself)
            public string lastStuckKey;              // area the bot was stuck in at the last rescue, for good-spot memory
            public readonly List<Vector3> failed = new List<Vector3>(16);   // nodes this burst already tried
        }
        /// <summary>
        /// Entries are pruned in PruneRec only once more than 256 exist, and then only those idle
        /// for over 60 seconds.
        /// </summary>
        private static readonly Dictionary<int, Rec> _rec = new Dictionary<int, Rec>();

        // Good-spot memory: general wedge area -> last node a bot was sent to that held.
        private static readonly Dictionary<string, Vector3> _goodSpot = new Dictionary<string, Vector3>();

        // Reused per-call to keep the cascade allocation-light.
        private static readonly List<Vector3> _cand = new List<Vector3>(256);
        /// <summary>
        /// One shared path object means these calls must stay on a single thread; CalculatePath
        /// overwrites it each time.
        /// </summary>
        private static readonly NavMeshPath _path = new NavMeshPath();

        // Re-stuck within this of the last rescue = the last destination didn't hold.
        private const float LoopWindow = 8f;
        /// <summary>
        /// Squared before use: 4 units of slack becomes 16 in squared distance.
        /// </summary>
        private const float ShipwardSlack = 4f;   // a candidate may be this much farther from the ship
                                                  // and still count as "step back up" on a re-stick

        // Ignore a second OnBotStuck arriving almost immediately after a rescue.
        private const float MinRescueGap = 1.5f;

        // How long to stop rescuing a bot that can't be freed by teleport.
        private const float BackoffSeconds = 8f;

        // Back off once the ship fallback has been chosen more than this many times in one event.
        private const int MaxShipHits = 2;

        // Within this distance of the ship counts as "already at the ship".
        private const float AtShipDist = 3f;
        #region Init / patch

        /// <summary>Host mods call this once. The first copy (by SharedId) wins; the rest
        /// see the claim and do nothing. The winning copy reads its config from
        /// BepInEx/config/Lanbevik.LethalBotsUnstuck.cfg.</summary>
        public static void Init(ManualLogSource hostLog)
        {
            try
            {
                if (_claimedHere) return;

                MethodInfo target = AccessTools.Method(typeof(LethalBots.AI.AIState), "OnBotStuck");
                if (target == null)
                {
                    hostLog.LogWarning("[unstuck] Couldn't find AIState.OnBotStuck (LethalBots version differ?). Not applied.");
                    return;
                }
                // A prefix owned by SharedId means another copy already claimed the method, so
                // this one must not patch it a second time.
                Patches pi = Harmony.GetPatchInfo(target);
                if (pi != null && pi.Prefixes != null)
                {
                    foreach (Patch p in pi.Prefixes)
                        if (p.owner == SharedId)
                        {
                            hostLog.LogInfo("[unstuck] already handled by another Lanbevik mod; standing down.");
                            return;
                        }
                }

                Log = hostLog;
                // The second argument saves the file as soon as entries are bound, so defaults are
                // written on first run.
                ConfigFile cfg = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "Lanbevik.LethalBotsUnstuck.cfg"), true);
                Enabled = cfg.Bind("General", "Enabled", true, "Master toggle. When off, base LethalBots' original 'teleport to closest node' stuck behaviour is used instead.");
                Verbose = cfg.Bind("General", "VerboseLogging", false, "Log each rescue (which bot, which rung, how it resolved).");
                MaxNodes = cfg.Bind("General", "MaxNodesChecked", 8, "How many of the nearest AI nodes to path-test per rescue. Low keeps a stuck event cheap on huge moons. 4-12 is sensible.");
                StepTowardShip = cfg.Bind("General", "StepTowardShip", true, "When laddering to a farther node on a re-stick, prefer nodes that don't move the bot further from the ship.");
                LastResortRungs = cfg.Bind("General", "LastResortShipRungs", 15, "Genuine last resort: only after a bot re-sticks THIS many times in one event do we teleport it to the ship. High on purpose so the bot normally walks back on its own.");
                SampleRadius = cfg.Bind("General", "NavSampleRadius", 3f, "How far (studs) from an AI node we'll accept a navmesh point when validating it.");
                MinClearance = cfg.Bind("General", "MinClearanceMeters", 7f, "How far (studs) the first rescue node must be from where the bot is wedged, so the very first jump lands clear of the wedge instead of the adjacent dead node. Each re-stick multiplies this. Falls back to any reachable node if nothing that far is reachable.");

                new Harmony(SharedId).Patch(target,
                    prefix: new HarmonyMethod(typeof(SharedUnstuck).GetMethod("OnBotStuck_Prefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                // Set only after Patch returns, so an exception during patching leaves this copy
                // unclaimed.
                _claimedHere = true;
                hostLog.LogInfo("[unstuck] v" + VERSION + " active (claimed AIState.OnBotStuck).");
            }
            catch (System.Exception ex)
            {
                hostLog.LogError("[unstuck] setup failed, not applied: " + ex);
            }
        }
        #endregion

        #region OnBotStuck

        /// <summary>Prefix on LethalBots.AI.AIState.OnBotStuck. Returns false to skip the
        /// original method when this cascade handles (or deliberately swallows) the event, and
        /// true to let the original run when the feature is off, the bot is missing, or an
        /// exception occurs.</summary>
        private static bool OnBotStuck_Prefix(LethalBots.AI.AIState __instance)
        {
            try
            {
                // Enabled is null when this copy never finished Init, which also defers to the
                // original.
                if (Enabled == null || !Enabled.Value) return true;     // off: run original

                LethalBots.AI.LethalBotAI bot = __instance.ai;
                if (bot == null) return true;

                GameNetcodeStuff.PlayerControllerB npc = bot.NpcController != null ? bot.NpcController.Npc : null;
                // The NPC's transform is preferred since it is the body that actually gets wedged;
                // the AI transform is the fallback.
                Vector3 pos = npc != null ? npc.transform.position : bot.transform.position;
                string area = RegionKey(pos);
                int id = bot.GetInstanceID();
                float now = Time.time;

                Rec r;
                if (!_rec.TryGetValue(id, out r)) { r = new Rec(); _rec[id] = r; }

                // Backing off, or a repeat right after a rescue: swallow the event rather than
                // re-rescuing into the same hole.
                if (now < r.quietUntil) { r.lastTime = now; return false; }
                // Updating lastTime on swallowed events keeps pushing the gap forward, so a steady
                // stream of stuck events never triggers another rescue.
                if (now - r.lastTime < MinRescueGap) { r.lastTime = now; return false; }

                // Example: a rescue at t=10 and a new event at t=14 is a loop (under 8); at t=20
                // it starts a fresh event.
                bool loop = (now - r.lastTime) < LoopWindow;
                if (loop)
                {
                    // The last destination didn't hold: mark it failed and climb a rung.
                    r.failed.Add(r.lastTarget);
                    r.rung++;
                }
                else
                {
                    // The last destination held long enough: remember it as a good spot for
                    // that area and start a fresh event.
                    if (r.lastWasNode && r.lastStuckKey != null) _goodSpot[r.lastStuckKey] = r.lastTarget;
                    // The failed list and counters reset only here, so tried nodes build up
                    // through one event and are forgotten afterwards.
                    r.rung = 0;
                    r.shipHits = 0;
                    r.failed.Clear();
                }

                Vector3 ship = ShipPos();
                // Compared as squared distances to avoid a square root: 3 units becomes 9.
                bool nearShip = (pos - ship).sqrMagnitude < AtShipDist * AtShipDist;
                bool shipHit = false;
                Vector3 target;

                // Clamped to at least 1 so a config of 0 or less can't send every rung 0 straight
                // to the ship.
                if (r.rung >= Mathf.Max(1, LastResortRungs.Value))
                { target = ship; shipHit = true; }
                else
                {
                    Vector3 g, snapped;
                    // A. good-spot memory on a fresh event, unless the bot stands on that spot.
                    if (r.rung == 0 && _goodSpot.TryGetValue(area, out g) && SampleNav(g, out snapped) && (snapped - pos).sqrMagnitude >= 4f) target = snapped;
                    // B. nearest reachable node for this rung.
                    else if (TryFindNode(bot, pos, ship, r.failed, r.rung, out target)) { }
                    else { target = ship; shipHit = true; /* no rung worked: ship as last resort */ }
                }

                // shipHits counts ship choices across the event; the third within one event (more
                // than MaxShipHits = 2) triggers the back-off.
                if (shipHit)
                {
                    r.shipHits++;
                    // Teleporting a bot that is already at the ship is pointless, and repeated
                    // ship teleports that don't hold won't start holding either.
                    if (nearShip || r.shipHits > MaxShipHits)
                    {
                        // This spot can't be escaped by teleport: stop rescuing this bot for a
                        // while (stuck events are swallowed until the back-off ends).
                        r.quietUntil = now + BackoffSeconds;
                        r.lastTime = now;
                        r.lastWasNode = false;
                        r.lastStuckKey = area;
                        if (Verbose.Value) Log.LogInfo("[unstuck] " + SafeName(bot) + " wedged at " + (nearShip ? "ship" : "a dead end") + " (can't be freed by teleport); backing off " + BackoffSeconds + "s");
                        return false;
                    }
                }

                // Only teleport when the destination is actually different from where the bot stands.
                if ((target - pos).sqrMagnitude < 4f) { r.quietUntil = now + BackoffSeconds; r.lastTime = now; return false; }

                // A ship teleport counts as outside; a node keeps the bot's current side.
                bot.SyncTeleportLethalBot(target, shipHit || bot.isOutside, null, false, 0f, false, false);

                r.lastTime = now;
                r.lastTarget = target;
                r.lastWasNode = !shipHit;
                r.lastStuckKey = area;

                // Pruning runs only on the success path, after this bot's record is already
                // updated.
                if (_rec.Count > 256) PruneRec(now);
                if (Verbose.Value)
                    Log.LogInfo("[unstuck] " + SafeName(bot) + " rung " + r.rung + (shipHit ? " -> ship (last resort)" : " -> node (" + target.x.ToString("F0") + "," + target.y.ToString("F0") + "," + target.z.ToString("F0") + ")"));
                return false;
            }
            catch (System.Exception ex)
            {
                if (Verbose != null && Verbose.Value) Log.LogWarning("[unstuck] error, deferring to base: " + ex.Message);
                return true;   // on any error, fall back to base behaviour
            }
        }

        /// <summary>Finds a rescue node for this rung: first with the rung's clearance distance
        /// (shipward first if StepTowardShip), then without any clearance. Returns false if no
        /// node qualifies.</summary>
        private static bool TryFindNode(LethalBots.AI.LethalBotAI bot, Vector3 from, Vector3 ship, List<Vector3> failed, int rung, out Vector3 result)
        {
            // The clearance grows linearly with the rung: with 7 as the base, rung 0 needs 7
            // units, rung 2 needs 21. A negative config counts as 0.
            float clear = Mathf.Max(0f, MinClearance.Value) * (rung + 1);
            bool step = StepTowardShip.Value;
            // Order matters: shipward with clearance, any direction with clearance, then the same
            // two without clearance, so nearness to the ship outranks distance from the wedge.
            if (step && TryNearestGoodNode(bot, from, ship, failed, true, clear, out result)) return true;
            if (TryNearestGoodNode(bot, from, ship, failed, false, clear, out result)) return true;
            if (step && TryNearestGoodNode(bot, from, ship, failed, true, 0f, out result)) return true;
            if (TryNearestGoodNode(bot, from, ship, failed, false, 0f, out result)) return true;
            // Callers must check the return value; on failure result is just the start point.
            result = from;
            return false;
        }

        /// <summary>Scans AI nodes nearest-first that are at least minClear from `from`, not
        /// already tried, not right where the bot stands, (if `shipward`) not farther from the
        /// ship, and that snap onto the navmesh. Up to MaxNodes candidates are path-tested; the
        /// first with a complete navmesh path from the bot is returned.</summary>
        private static bool TryNearestGoodNode(LethalBots.AI.LethalBotAI bot, Vector3 from, Vector3 ship, List<Vector3> failed, bool shipward, float minClear, out Vector3 result)
        {
            float minClear2 = minClear * minClear;
            result = from;
            // _cand is shared state; its contents are rebuilt on every call and only valid until
            // the next one.
            _cand.Clear();
            RoundManager rm = RoundManager.Instance;
            if (rm != null)
            {
                // Nodes on the bot's own side (outside/inside) come first.
                if (bot.isOutside) { AddNodes(rm.outsideAINodes); AddNodes(rm.insideAINodes); }
                else { AddNodes(rm.insideAINodes); AddNodes(rm.outsideAINodes); }
            }
            if (_cand.Count == 0) return false;
            Vector3 fromSnapped;
            // If the bot itself is off the navmesh, the raw position is used and path tests may
            // all fail.
            if (!SampleNav(from, out fromSnapped)) fromSnapped = from;
            float shipDist2 = (from - ship).sqrMagnitude;
            float drift = ShipwardSlack * ShipwardSlack;
            // A stable order is not guaranteed among equally distant nodes, so the own-side-first
            // order only survives where distances differ.
            _cand.Sort((a, b) => (a - from).sqrMagnitude.CompareTo((b - from).sqrMagnitude));
            int cap = Mathf.Max(1, MaxNodes.Value);
            int tried = 0;
            foreach (Vector3 v in _cand)
            {
                if (IsSameAny(v, failed)) continue;
                // Never a node it is already standing on or nearly on.
                if ((v - from).sqrMagnitude < 4f) continue;
                // Too close to the wedge: most likely the adjacent dead node.
                if (minClear2 > 0f)
                {
                    if ((v - from).sqrMagnitude < minClear2) continue;
                }
                if (shipward && (v - ship).sqrMagnitude > shipDist2 + drift) continue;
                Vector3 snapped;
                if (!SampleNav(v, out snapped)) continue;
                // Only nodes that pass every filter and snap onto the navmesh count toward the
                // MaxNodes cap, so skipped nodes cost no path test.
                tried++;
                if (PathComplete(fromSnapped, snapped)) { result = snapped; return true; }
                if (tried >= cap) break;
            }
            return false;
        }


        private static bool IsSameAny(Vector3 v, List<Vector3> list)
        {
            // Two points within 2 units (squared 4) count as the same node, matching the snap
            // tolerance elsewhere.
            for (int i = 0; i < list.Count; i++) if ((v - list[i]).sqrMagnitude < 4f) return true;
            return false;
        }

        private static void AddNodes(GameObject[] nodes)
        {
            if (nodes == null) return;
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i] != null) _cand.Add(nodes[i].transform.position);
        }

        /// <summary>Snaps a point onto the navmesh within NavSampleRadius (at least 0.5).
        /// Returns false (and the point unchanged) if no navmesh point is that close.</summary>
        private static bool SampleNav(Vector3 p, out Vector3 snapped)
        {
            NavMeshHit hit;
            // Clamped to at least 0.5 so a zero or negative config can't make every sample fail.
            if (NavMesh.SamplePosition(p, out hit, Mathf.Max(0.5f, SampleRadius.Value), NavMesh.AllAreas))
            { snapped = hit.position; return true; }
            snapped = p;
            return false;
        }

        /// <summary>True if the navmesh has a complete path between the two points.</summary>
        private static bool PathComplete(Vector3 fromSnapped, Vector3 toSnapped)
        {
            // CalculatePath can return true with only a partial path, so the status check is what
            // ensures the target is actually reachable.
            if (NavMesh.CalculatePath(fromSnapped, toSnapped, NavMesh.AllAreas, _path))
                return _path.status == NavMeshPathStatus.PathComplete;
            return false;
        }

        /// <summary>The ship position: StartOfRound's middleOfShipNode, else the first player
        /// spawn position, else the elevator transform, else the origin.</summary>
        private static Vector3 ShipPos()
        {
            StartOfRound sr = StartOfRound.Instance;
            if (sr != null)
            {
                if (sr.middleOfShipNode != null) return sr.middleOfShipNode.position;
                if (sr.playerSpawnPositions != null && sr.playerSpawnPositions.Length > 0 && sr.playerSpawnPositions[0] != null)
                    return sr.playerSpawnPositions[0].position;
                if (sr.elevatorTransform != null) return sr.elevatorTransform.position;
            }
            // Without a round, the origin stands in for the ship; distance checks then use the
            // origin.
            return Vector3.zero;
        }

        /// <summary>Coarse "general wedge area" key for the good-spot memory: the current
        /// level id plus the position rounded to a 6-unit grid, so a spot that held for one
        /// bot can be reused by any bot stuck in the same area later.</summary>
        private static string RegionKey(Vector3 p)
        {
            int lvl = 0;
            StartOfRound sr = StartOfRound.Instance;
            if (sr != null && sr.currentLevel != null) lvl = sr.currentLevel.levelID;
            // Example: x=14 gives 14/6 ≈ 2.33, which rounds to 2, so x from 9 to 15 shares a key;
            // Mathf.Round rounds halves to even.
            return lvl + ":" + Mathf.Round(p.x / 6f) + ":" + Mathf.Round(p.y / 6f) + ":" + Mathf.Round(p.z / 6f);
        }

        private static void PruneRec(float now)
        {
            // Keys are collected first because the dictionary can't be changed while it is being
            // enumerated.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Rec> kv in _rec)
                if (now - kv.Value.lastTime > 60f) stale.Add(kv.Key);
            foreach (int k in stale) _rec.Remove(k);
        }

        private static string SafeName(LethalBots.AI.LethalBotAI bot)
        {
            try
            {
                GameNetcodeStuff.PlayerControllerB npc = bot.NpcController != null ? bot.NpcController.Npc : null;
                if (npc != null && !string.IsNullOrEmpty(npc.playerUsername)) return npc.playerUsername;
            }
            catch { }
            return "bot";
        }
        #endregion
    }
}
