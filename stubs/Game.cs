// Stand-in for the game's own classes (GameNetcodeStuff and the global namespace), not the real
// game: bodies that move, flags the host sets, the ship, the round's AI nodes, the HUD's tips and
// the items. What a player would see is kept on the object and written as one line to stdout.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public bool isPlayerControlled = true, isPlayerDead;
        public bool inTerminalMenu, isTypingChat, inSpecialInteractAnimation;
        public bool isInsideFactory, isInElevator, isInHangarShipRoom;
        public int currentSuitID;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Camera gameplayCamera;
        public PlayerControllerB spectatedPlayerScript;
        public PlayerActions playerActions = new PlayerActions();

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // Only the position is set and the rotation arguments are ignored, unlike the game,
            // which also turns the player when withRotation is true.
            transform.position = pos;
            Console.WriteLine("[teleport] " + playerUsername + " -> " + pos);
        }
    }
}

public class PlayerActions
{
    public InputActionAsset asset;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; internal set; }
    public PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }
}

public class SelectableLevel
{
    public int levelID;
}

/// <summary>The camera's room culling; the stand-in only tells when it is reset.</summary>
public class OcclusionCuller : Behaviour
{
    public void SetToStartTile() { Console.WriteLine("[culling] reset to the start tile"); }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; internal set; }
    public Transform middleOfShipNode, elevatorTransform;
    public Transform[] playerSpawnPositions;
    public SelectableLevel currentLevel = new SelectableLevel();
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving;
    public int playersMask = 1 << 3;
    public OcclusionCuller occlusionCuller;
    void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; internal set; }
    public GameObject[] insideAINodes = new GameObject[0], outsideAINodes = new GameObject[0];
    void Awake() { Instance = this; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; internal set; }
    public readonly List<string> tips = new List<string>();
    void Awake() { Instance = this; }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        tips.Add(headerText + ": " + bodyText);
        Console.WriteLine("[tip] " + headerText + ": " + bodyText);
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed, isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    void Awake() { allWalkieTalkies.Add(this); }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead, isOutside;
    public PlayerControllerB targetPlayer;
}

public class EntranceTeleport : NetworkBehaviour { }

public class ItemDropship : NetworkBehaviour
{
    public bool shipLanded;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; internal set; }
    public int quotaFulfilled, profitQuota = 130;
    void Awake() { Instance = this; }
}

static class GameReset
{
    // A new scene starts with none of the game's singletons.
    [ModuleInitializer]
    internal static void Register()
    {
        Engine.ResetHook += () =>
        {
            GameNetworkManager.Instance = null; StartOfRound.Instance = null; RoundManager.Instance = null;
            HUDManager.Instance = null; TimeOfDay.Instance = null; WalkieTalkie.allWalkieTalkies.Clear();
        };
    }
}
