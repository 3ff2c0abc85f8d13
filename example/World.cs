/*
 * Builds the test scene and keeps handles to it for the console. Create resets Engine, then makes
 * the player with a child camera, the game's singleton objects, inside and outside AI nodes, quota
 * and scrap, the input devices and action maps, and last the bots, because AddBot reads the
 * player's client id. Load sets the config path before adding the Plugin. Frames and Wait advance
 * Engine one frame at a time.
 */
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using Lanbevik.LethalBotsWheel;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalBotsWheel.Example
{
    /// <summary>The game's part: the round, the local player and their bots, the devices; and the
    /// loader's part: Plugin added to a GameObject.</summary>
    public class World
    {
        public PlayerControllerB Player;
        public readonly List<LethalBotAI> Bots = new List<LethalBotAI>();
        public StartOfRound Round;
        public RoundManager Nodes;
        public HUDManager Hud;
        public TimeOfDay Quota;
        public LethalBotManager Manager;
        public GroupManager Groups;
        public InputActionAsset Actions;
        public Mouse Mouse;
        public Keyboard Keyboard;
        public Plugin Plugin;

        static T Make<T>(string name) where T : Component, new() { return new GameObject(name).AddComponent<T>(); }

        static GameObject Node(float x, float y, float z)
        {
            var n = new GameObject("AINode");
            n.transform.position = new Vector3(x, y, z);
            return n;
        }

        /// <summary>A new scene with the given bots (three by default) at different distances
        /// from the player, who stands in the ship at the origin.</summary>
        public static World Create(params string[] botNames)
        {
            Engine.Reset();
            var w = new World();
            if (botNames == null || botNames.Length == 0) botNames = new[] { "Alice", "Bob", "Carol" };

            // The player is client 0; AddBot numbers bots by list size plus one, so the first
            // three get 1, 2 and 3.
            w.Player = Body("Player", 0UL, Vector3.zero);
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.transform.SetParent(w.Player.transform);
            // The camera is parented 1.6 units above the body's origin, so moving or turning the
            // body carries it along.
            cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            w.Player.gameplayCamera = cam;
            w.Player.isInHangarShipRoom = true;
            Make<GameNetworkManager>("GameNetworkManager").localPlayerController = w.Player;

            w.Round = Make<StartOfRound>("StartOfRound");
            w.Round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
            w.Round.occlusionCuller = new GameObject("Culler").AddComponent<OcclusionCuller>();
            w.Nodes = Make<RoundManager>("RoundManager");
            w.Nodes.insideAINodes = new[] { Node(100f, -50f, 100f), Node(112f, -50f, 100f), Node(130f, -50f, 112f) };
            w.Nodes.outsideAINodes = new[] { Node(12f, 0f, 12f), Node(-16f, 0f, 6f), Node(24f, 0f, -10f), Node(40f, 0f, 40f) };
            w.Hud = Make<HUDManager>("HUDManager");
            w.Quota = Make<TimeOfDay>("TimeOfDay");
            // Of the 300 quota, 120 is already met.
            w.Quota.profitQuota = 300; w.Quota.quotaFulfilled = 120;
            w.Manager = Make<LethalBotManager>("LethalBotManager");
            w.Groups = Make<GroupManager>("GroupManager");
            // Two scrap items in the ship, worth 45 + 80 = 125, and a third worth 33 outside it.
            foreach (var value in new[] { 45, 80 })
            {
                var scrap = Make<GrabbableObject>("Scrap");
                scrap.scrapValue = value; scrap.isInShipRoom = true;
            }
            Make<GrabbableObject>("Scrap").scrapValue = 33;   // still out on the moon

            // One asset with both maps on serves as InputSystem.actions and as the player's action
            // asset, so a map switched through either is seen by both.
            w.Actions = new InputActionAsset();
            w.Actions.AddActionMap("Gameplay").Enable();
            w.Actions.AddActionMap("UI").Enable();
            InputSystem.actions = w.Actions;
            w.Player.playerActions.asset = w.Actions;
            w.Mouse = InputSystem.AddDevice<Mouse>();
            w.Keyboard = InputSystem.AddDevice<Keyboard>();

            var spots = new[] { new Vector3(4f, 0f, 4f), new Vector3(-20f, 0f, 20f), new Vector3(60f, 0f, 50f) };
            // The first three bots take the fixed spots; later ones go farther out, e.g. the
            // fourth (i = 3) at (30, 0, -60).
            for (int i = 0; i < botNames.Length; i++)
                w.AddBot(botNames[i], i < spots.Length ? spots[i] : new Vector3(10f * i, 0f, -30f - 10f * i));
            return w;
        }

        static PlayerControllerB Body(string name, ulong id, Vector3 at)
        {
            // Layer 3 matches StartOfRound's playersMask of 1 << 3.
            var go = new GameObject(name) { tag = "Player", layer = 3 };
            go.transform.position = at;
            go.AddComponent<Collider>();
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = name; p.playerClientId = id;
            return p;
        }

        /// <summary>A bot owned by the local player, scavenging outside.</summary>
        public LethalBotAI AddBot(string name, Vector3 at)
        {
            var body = Body(name, (ulong)Bots.Count + 1, at);
            // The AI is its own GameObject, driving the body through NpcController; both start at
            // the same point and must be moved together.
            var ai = Make<LethalBotAI>(name + " AI");
            ai.transform.position = at;
            ai.NpcController = new NpcController(body);
            ai.LethalBotIdentity = new LethalBotIdentity(name);
            ai.OwnerClientId = Player.playerClientId;
            ai.isOutside = true;
            ai.State = new SearchingForScrapState(null, ai);
            Bots.Add(ai);
            return ai;
        }

        /// <summary>The loader's part: Plugin added to a new GameObject, its config under configPath.</summary>
        public Plugin Load(string configPath)
        {
            // Must precede AddComponent: the plug-in base class builds its config file path from
            // Paths.ConfigPath in its constructor.
            Paths.ConfigPath = configPath;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return Plugin;
        }

        /// <summary>
        /// Case-insensitive; null when no bot has the name, the first one when several do.
        /// </summary>
        public LethalBotAI Bot(string name) { return Bots.Find(b => string.Equals(b.LethalBotIdentity.Name, name, System.StringComparison.OrdinalIgnoreCase)); }

        public void Frames(int n) { for (int i = 0; i < n; i++) Engine.RunFrame(); }

        /// <summary>
        /// 60 frames per second, rounded, at least one: wait 0.5 runs 30 frames, and wait 0.001 or
        /// any negative time runs one.
        /// </summary>
        public void Wait(float seconds) { Frames(Mathf.Max(1, Mathf.RoundToInt(seconds * 60f))); }

        /// <summary>Turns the player to face the point (the camera looks along the body).</summary>
        public void LookAt(Vector3 point)
        {
            // The whole body turns, and pitches when the point is above or below it, so the child
            // camera faces the same way.
            Player.transform.rotation = Quaternion.LookRotation(point - Player.transform.position);
        }
    }
}
