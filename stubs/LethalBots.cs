// Stand-in for the bot mod LethalBots (LethalBots.AI, LethalBots.AI.AIStates, LethalBots.Managers),
// not the real mod: bots with a state, a body that teleports, a chat line, groups kept for real,
// and the words a bot hears. Each change a player would see is printed as one line.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LethalBots.AI;
using Unity.Netcode;
using UnityEngine;

namespace LethalBots.AI
{
    public class NpcController
    {
        public PlayerControllerB Npc;
        public NpcController(PlayerControllerB npc) { Npc = npc; }
    }

    public class LethalBotIdentity
    {
        public string Name;
        public LethalBotIdentity(string name) { Name = name; }
    }

    public class LethalBotAI : EnemyAI
    {
        AIState _state;
        public NpcController NpcController;
        public LethalBotIdentity LethalBotIdentity;
        /// <summary>
        /// A plain settable field in this stub, so tests can assign any owner; in Unity Netcode,
        /// OwnerClientId on a NetworkBehaviour is a read-only property taken from the owning
        /// NetworkObject.
        /// </summary>
        public ulong OwnerClientId;
        public readonly List<string> chat = new List<string>();

        string Who { get { return LethalBotIdentity != null ? LethalBotIdentity.Name : name; } }

        public AIState State
        {
            get { return _state; }
            set
            {
                Console.WriteLine("[state] " + Who + ": " + (_state == null ? "none" : _state.GetType().Name) + " -> " + (value == null ? "none" : value.GetType().Name));
                _state = value;
            }
        }

        public void SendChatMessage(string message, bool isVoice = false)
        {
            chat.Add(message);
            Console.WriteLine("[chat] " + Who + ": " + message);
        }

        public void SyncTeleportLethalBot(Vector3 pos, bool? isOutside = null, EntranceTeleport exit = null, bool allowInteractTrigger = false, float rot = 0f, bool skipNavMesh = false, bool enableController = true)
        {
            if (isOutside.HasValue) this.isOutside = isOutside.Value;
            transform.position = pos;
            if (NpcController != null && NpcController.Npc != null)
            {
                NpcController.Npc.isInsideFactory = !this.isOutside;
                NpcController.Npc.TeleportPlayer(pos);
            }
        }

        /// <summary>
        /// In this stub the suit changes at once on this machine, and idLethalBot and playAudio are
        /// ignored; a Netcode ServerRpc called on a client is sent to the server and runs there
        /// instead.
        /// </summary>
        public void ChangeSuitLethalBotServerRpc(ulong idLethalBot, int suitID, bool playAudio)
        {
            NpcController.Npc.currentSuitID = suitID;
            Console.WriteLine("[suit] " + Who + " wears suit " + suitID);
        }

        public bool IsUsingTerminal() { return NpcController != null && NpcController.Npc.inTerminalMenu; }
        public bool IsInSpecialAnimation() { return NpcController != null && NpcController.Npc.inSpecialInteractAnimation; }

        /// <summary>
        /// Clears both flags at once on this machine, ignoring both arguments and sending no RPC.
        /// </summary>
        public void LeaveTerminalRpc(bool a, bool b)
        {
            NpcController.Npc.inTerminalMenu = false;
            NpcController.Npc.inSpecialInteractAnimation = false;
            Console.WriteLine("[terminal] " + Who + " leaves the terminal");
        }

        public void SyncAssignTargetAndSetMovingTo(PlayerControllerB player)
        {
            targetPlayer = player;
            State = new AIStates.GetCloseToPlayerState(State);
        }

        /// <summary>The target player when its body is within range of the bot's body, else null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerControllerB CheckLOSForTarget(float width, int range, int proximityAwareness)
        {
            if (targetPlayer == null || NpcController == null || NpcController.Npc == null) return null;
            return (targetPlayer.transform.position - NpcController.Npc.transform.position).sqrMagnitude <= (float)range * range ? targetPlayer : null;
        }
    }

    public class AIState
    {
        public LethalBotAI ai;
        public AIState(AIState oldState, LethalBotAI ai = null) { this.ai = ai ?? oldState?.ai; }

        /// <summary>Base behaviour: teleport the bot to the closest AI node on its side.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBotStuck()
        {
            var rm = RoundManager.Instance;
            if (rm == null || ai == null) return;
            Vector3 pos = ai.NpcController.Npc.transform.position;
            GameObject best = null;
            foreach (var n in ai.isOutside ? rm.outsideAINodes : rm.insideAINodes)
                if (n != null && (best == null || (n.transform.position - pos).sqrMagnitude < (best.transform.position - pos).sqrMagnitude)) best = n;
            if (best == null) return;
            Console.WriteLine("[stuck] " + ai.LethalBotIdentity?.Name + ": base rescue to the closest node");
            ai.SyncTeleportLethalBot(best.transform.position, ai.isOutside);
        }
    }
}

namespace LethalBots.AI.AIStates
{
    public class GetCloseToPlayerState : AIState { public GetCloseToPlayerState(AIState oldState, LethalBotAI ai = null) : base(oldState, ai) { } }
    public class SearchingForScrapState : AIState { public SearchingForScrapState(AIState oldState, LethalBotAI ai = null) : base(oldState, ai) { } }
    public class TransferLootState : AIState { public TransferLootState(AIState oldState, LethalBotAI ai = null) : base(oldState, ai) { } }
    public class GrabLoadoutState : AIState { public GrabLoadoutState(AIState oldState, LethalBotAI ai = null) : base(oldState, ai) { } }
    public class MissionControlState : AIState { public MissionControlState(AIState oldState, LethalBotAI ai = null) : base(oldState, ai) { } }

    public class HoldPositionState : AIState
    {
        public Vector3 position;
        public HoldPositionState(AIState oldState, Vector3 position, LethalBotAI ai = null) : base(oldState, ai) { this.position = position; }
    }

    public class CollectPurchasedItemsState : AIState
    {
        /// <summary>While set, bots in this state collect what the drop ship delivered.</summary>
        public static bool CollectDeliveredItems { get; private set; }
        public CollectPurchasedItemsState(AIState oldState, LethalBotAI ai = null) : base(oldState, ai) { }
    }
}

namespace LethalBots.Managers
{
    public class LethalBotManager : NetworkBehaviour
    {
        public static LethalBotManager Instance { get; internal set; }
        public readonly List<PlayerControllerB> lootTransferPlayers = new List<PlayerControllerB>();
        PlayerControllerB _missionControl;
        void Awake() { Instance = this; }

        public PlayerControllerB MissionControlPlayer
        {
            get { return _missionControl; }
            set { _missionControl = value; Console.WriteLine("[mission control] " + (value != null ? value.playerUsername : "none")); }
        }

        static ulong LocalId()
        {
            var gnm = GameNetworkManager.Instance;
            return gnm != null && gnm.localPlayerController != null ? gnm.localPlayerController.playerClientId : 0UL;
        }

        public LethalBotAI[] GetLethalBotsAIOwnedByLocal()
        {
            var owned = new List<LethalBotAI>();
            foreach (var b in FindObjectsOfType<LethalBotAI>()) if (b.OwnerClientId == LocalId()) owned.Add(b);
            return owned.ToArray();
        }

        public LethalBotAI GetLethalBotAIIfLocalIsOwner(PlayerControllerB player)
        {
            foreach (var b in GetLethalBotsAIOwnedByLocal())
                if (b.NpcController != null && b.NpcController.Npc == player) return b;
            return null;
        }

        public void AddPlayerToLootTransferListAndSync(NetworkBehaviourReference playerReference)
        {
            if (!playerReference.TryGet(out PlayerControllerB p) || lootTransferPlayers.Contains(p)) return;
            lootTransferPlayers.Add(p);
            Console.WriteLine("[loot transfer] " + p.playerUsername + " added");
        }

        /// <summary>Sum of the scrap lying in the ship.</summary>
        public static int GetValueOfAllScrapOnShip(LethalBotAI bot, bool includeHeld)
        {
            int sum = 0;
            foreach (var g in FindObjectsOfType<GrabbableObject>()) if (g.isInShipRoom) sum += g.scrapValue;
            return sum;
        }
    }

    /// <summary>Groups of players; the first member of each is its leader.</summary>
    public class GroupManager : NetworkBehaviour
    {
        public static GroupManager Instance { get; internal set; }
        readonly List<List<PlayerControllerB>> _groups = new List<List<PlayerControllerB>>();
        void Awake() { Instance = this; }

        List<PlayerControllerB> GroupOf(PlayerControllerB p) { return _groups.Find(g => g.Contains(p)); }
        public PlayerControllerB LeaderOf(PlayerControllerB p) { var g = GroupOf(p); return g != null ? g[0] : null; }

        public bool ArePlayersInSameGroup(PlayerControllerB a, PlayerControllerB b)
        {
            var g = GroupOf(a);
            return g != null && g.Contains(b);
        }

        public void RemoveFromCurrentGroupAndSync(PlayerControllerB p)
        {
            var g = GroupOf(p);
            if (g == null) return;
            g.Remove(p);
            Console.WriteLine("[group] " + p.playerUsername + " leaves the group");
            if (g.Count < 2) _groups.Remove(g);
        }

        public void CreateOrJoinGroupWithMembersAndSync(PlayerControllerB leader, PlayerControllerB[] members, bool sync)
        {
            var g = GroupOf(leader);
            if (g == null) _groups.Add(g = new List<PlayerControllerB> { leader });
            foreach (var m in members)
            {
                if (m == null || g.Contains(m)) continue;
                RemoveFromCurrentGroupAndSync(m);
                g.Add(m);
                Console.WriteLine("[group] " + m.playerUsername + " joins " + g[0].playerUsername + "'s group");
            }
        }
    }

    public static class ChatCommandsManager
    {
        /// <summary>Each bot and the words it heard.</summary>
        public static readonly List<string> Heard = new List<string>();
        public static void OnPlayerChatMessageReceived(AIState state, string message, PlayerControllerB sender, bool isVoice)
        {
            string who = state.ai != null && state.ai.LethalBotIdentity != null ? state.ai.LethalBotIdentity.Name : "bot";
            Heard.Add(who + ": " + message);
            Console.WriteLine("[heard] " + who + " hears \"" + message + "\" from " + sender.playerUsername);
        }
    }

    static class BotReset
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Engine.ResetHook += () => { LethalBotManager.Instance = null; GroupManager.Instance = null; ChatCommandsManager.Heard.Clear(); };
        }
    }
}
