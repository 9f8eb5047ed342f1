// Stand-in for the game's Assembly-CSharp (simulation core, players and abilities), written for
// this project from the plug-in's calls: a fixed-step updater, fixed transforms and the player
// and ability types with the state that the plug-in reads and writes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>A component that the Updater ticks on the fixed simulation step.</summary>
public abstract class MonoUpdatable : MonoBehaviour
{
    public int HierarchyNumber;
    internal bool initialised;
    public bool IsDestroyed { get; internal set; }
    public virtual void Init() { }
    public virtual void UpdateSim(Fix simDeltaTime) { }
    public virtual void OnDestroyUpdatable() { }
}

/// <summary>Runs the deterministic simulation: registered updatables, seeded random numbers and level time.</summary>
public class Updater : MonoBehaviour
{
    public static readonly Fix SimDeltaTime = Fix.One / 60;
    static readonly List<MonoUpdatable> updatables = new List<MonoUpdatable>();
    static uint randomState = 1;
    static int prefabDepth;

    public static Fix SimTimeSinceLevelLoaded { get; private set; }

    public static void RegisterUpdatable(MonoUpdatable m) { if (!updatables.Contains(m)) updatables.Add(m); }
    public static void BeginRegisterPrefab() => prefabDepth++;
    public static void EndRegisterPrefab() => prefabDepth--;

    /// <summary>Takes every updatable of the object and its children out of the simulation, then destroys it.</summary>
    public static void DestroyFix(GameObject go)
    {
        if (go == null) return;
        foreach (var m in updatables.ToArray())
            if (m == null || m.IsDestroyed || IsUnder(m.transform, go.transform))
            {
                updatables.Remove(m);
                if (m is null || m.IsDestroyed) continue;
                m.IsDestroyed = true;
                m.OnDestroyUpdatable();
            }
        Destroy(go);
    }

    static bool IsUnder(Transform t, Transform root)
    {
        for (; t != null; t = t.parent) if (t == root) return true;
        return false;
    }

    /// <summary>One fixed step: Init on new updatables, then UpdateSim on all of them in order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix dt)
    {
        SimTimeSinceLevelLoaded += dt;
        foreach (var m in updatables.ToArray())
        {
            if (m == null || m.IsDestroyed || !m.gameObject.activeInHierarchy) continue;
            if (!m.initialised) { m.initialised = true; m.Init(); }
            m.UpdateSim(dt);
        }
        updatables.RemoveAll(m => m == null || m.IsDestroyed);
    }

    /// <summary>A deterministic number in [min, max).</summary>
    public static int RandomInt(int min, int max)
    {
        randomState ^= randomState << 13; randomState ^= randomState >> 17; randomState ^= randomState << 5;
        return max <= min ? min : min + (int)(randomState % (uint)(max - min));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitSeed(uint seed) => randomState = seed == 0 ? 1u : seed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad()
    {
        foreach (var m in updatables.ToArray()) if (m != null && !m.IsDestroyed) { m.IsDestroyed = true; m.OnDestroyUpdatable(); }
        updatables.Clear();
    }

    public static void PostLevelLoad() => SimTimeSinceLevelLoaded = Fix.Zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReInit() => SimTimeSinceLevelLoaded = Fix.Zero;

    /// <summary>Hashes the positions and velocities of every live body and player in tick order.</summary>
    public static long ComputeChecksum()
    {
        long h = 17;
        foreach (var m in updatables)
        {
            if (m == null || m.IsDestroyed) continue;
            if (m is BoplBody b) h = Mix(Mix(h, b.position), b.velocity);
            else if (m is PlayerBody p) h = Mix(Mix(h, p.position), p.Velocity);
        }
        return h;
    }

    static long Mix(long h, Vec2 v) => ((h * 31 + v.x.m_rawValue) * 31) + v.y.m_rawValue;

    float pending;

    /// <summary>Runs as many fixed steps as the frame's scaled time holds.</summary>
    private void FixedUpdate()
    {
        for (pending += Time.deltaTime; pending >= 1f / 60f - 1e-4f && this; pending -= 1f / 60f)
            TickSimulation(SimDeltaTime);
    }
}

/// <summary>The fixed-point position and rotation of an object, copied to its Unity transform each frame.</summary>
public class FixTransform : MonoUpdatable
{
    public Vec2 position;
    public Fix rotation;
    public Vector3 startScale = Vector3.one;
    public Vec2 right => new Vec2(rotation);

    /// <summary>Clones a prefab at a position and rotation; the clone's fixed transform takes them.</summary>
    public static T InstantiateFixed<T>(T prefab, Vec2 position, Fix rotation = default) where T : UnityEngine.Object
    {
        var copy = Instantiate(prefab);
        var go = copy as GameObject ?? (copy as Component).gameObject;
        var ft = go.GetComponent<FixTransform>();
        if (ft != null) { ft.position = position; ft.rotation = rotation; }
        go.transform.position = (Vector3)position;
        return copy;
    }

    private void LateUpdate()
    {
        transform.position = (Vector3)position;
        transform.localRotation = Quaternion.Euler(0, 0, (float)rotation * Mathf.Rad2Deg);
    }
}

public class AbilityMonoBehaviour : MonoUpdatable
{
    protected Fix cooldown = 2;
    public Fix GetCooldown() => cooldown;
}

/// <summary>An ability that acts once when cast.</summary>
public class InstantAbility : AbilityMonoBehaviour
{
    public string AudioOnCast;
    /// <summary>When set, the next cast leaves the slot's cooldown timer alone.</summary>
    public bool ignoreNextCooldown;

    public void SetCoolDown(Fix value) => cooldown = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(PlayerInfo playerInfo)
    {
        if (!string.IsNullOrEmpty(AudioOnCast)) AudioManager.Get()?.Play(AudioOnCast);
    }
}

/// <summary>What a cast knows of its caster.</summary>
public class PlayerInfo
{
    public int playerId;
    public SlimeController slimeController;
    public int AbilityButtonUsedIndex012;
    public bool isFacingRight, isGrounded;
    public Vec2 position, upVector, externalVelocity, selfImposedVelocity;
    public Material playerMaterial;
}

public interface IPlayerIdHolder
{
    int GetPlayerId();
    void SetPlayerId(int id);
}

public class Player
{
    public Player(int id, int team) { Id = id; Team = team; }

    public int Id;
    public int Team;
    public Material Color;
    public bool UsesKeyboardAndMouse, CanUseAbilities, stillAliveThisRound = true;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public List<Vec2> RespawnPositions = new List<Vec2>();
    public Vec2 Position;
    public Fix Scale = Fix.One;
    public bool IsAlive => stillAliveThisRound;

    readonly InputProfile input = new InputProfile();
    public Vec2 AimVector() => input.Aim;
    /// <summary>The held direction keys.</summary>
    public Vec2 InputVector() => input.Move;
    public bool JumpIsDown() => input.Jump;
    public bool AbilityButtonIsDown(int slot) => input.AbilityDown[slot];

    /// <summary>Sets this frame's input as a controller would report it.</summary>
    public void ForceSetInputProfile(bool startDown, bool selectDown, bool jumpDown,
        bool ability0Down, bool ability1Down, bool ability2Down, byte joystickAngle,
        bool emote, bool emoteLeft, bool emoteDown, bool emoteRight)
    {
        input.AbilityDown[0] = ability0Down; input.AbilityDown[1] = ability1Down; input.AbilityDown[2] = ability2Down;
        input.Aim = InputProfile.VectorFromJoyStickAngleByte(joystickAngle);
        input.Jump = jumpDown;
        input.Move = new Vec2((emoteRight ? 1 : 0) - (emoteLeft ? 1 : 0), (emote ? 1 : 0) - (emoteDown ? 1 : 0));
    }

    public class InputProfile
    {
        internal readonly bool[] AbilityDown = new bool[3];
        internal Vec2 Aim, Move;
        internal bool Jump;

        /// <summary>0 means no direction; 1..255 spread a full turn counter-clockwise from the right.</summary>
        public static byte JoyStickAngleByteFromVector(Vec2 v)
        {
            if (v == Vec2.zero) return 0;
            double a = Math.Atan2((double)v.y, (double)v.x);
            if (a < 0) a += 2 * Math.PI;
            return (byte)(1 + (int)Math.Round(a / (2 * Math.PI) * 255) % 255);
        }

        internal static Vec2 VectorFromJoyStickAngleByte(byte b) =>
            b == 0 ? Vec2.zero : new Vec2((Fix)((b - 1) / 255.0 * 2 * Math.PI));
    }
}

public class PlayerHandler
{
    static readonly PlayerHandler instance = new PlayerHandler();
    readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() => instance;
    public List<Player> PlayerList() => players;
    public Player GetPlayer(int id) => players.Find(p => p.Id == id);
}

/// <summary>The ability ready icon of one slot.</summary>
public class AbilityReadyIndicator : MonoBehaviour
{
    Sprite primary;
    public Sprite GetPrimarySprite() => primary;
    public void SetSprite(Sprite sprite, bool primarySprite) { if (primarySprite) primary = sprite; }
    public void ResetAnimation() { }
}

/// <summary>Controls one player's slime: its ability slots, their cooldown timers and casting.</summary>
public class SlimeController : MonoUpdatable, IPlayerIdHolder
{
    public int playerNumber;
    public PlayerBody body;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public Fix[] abilityCooldownTimers = new Fix[3];
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[3];
    public bool isInAbility, suppressInput;
    public bool HasSpawned { get; private set; }
    // Starts held, so a button already down when the slime spawns needs a release first.
    readonly bool[] wasDown = { true, true, true };

    public int GetPlayerId() => playerNumber;
    public void SetPlayerId(int id) => playerNumber = id;
    public PlayerCollision GetPlayerCollision() => GetComponent<PlayerCollision>();
    public string getCurrentState() => isInAbility ? "ability" : "idle";

    public bool isAbilityCastable(int slot) =>
        slot < abilities.Count && abilities[slot] != null && (abilityCooldownTimers[slot] >= abilities[slot].GetCooldown()
            || (abilities[slot] as InstantAbility)?.ignoreNextCooldown == true);

    public override void Init() => HasSpawned = true;

    public override void UpdateSim(Fix dt)
    {
        for (int i = 0; i < abilityCooldownTimers.Length; i++) abilityCooldownTimers[i] += dt;
        var player = PlayerHandler.Get().GetPlayer(playerNumber);
        if (player == null) return;
        var pos = body != null ? body.position : player.Position;
        player.Position = pos;
        // Leaving the arena kills.
        if (pos.y < -20 || pos.y > 60 || Fix.Abs(pos.x) > 40)
        {
            GetPlayerCollision()?.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true);
            if (IsDestroyed) return;
        }
        if (suppressInput || !player.CanUseAbilities) return;
        // A cast starts on a press: the button down now and up on the tick before.
        int pressedSlot = -1;
        for (int i = 0; i < 3; i++)
        {
            bool down = player.AbilityButtonIsDown(i);
            if (down && !wasDown[i] && pressedSlot < 0 && isAbilityCastable(i)) pressedSlot = i;
            wasDown[i] = down;
        }
        if (pressedSlot >= 0) EnterAbility(pressedSlot);
    }

    /// <summary>Casts the ability in a slot and restarts its cooldown unless the ability skips it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(int abilityIndex)
    {
        var ability = abilities[abilityIndex];
        var instant = ability as InstantAbility;
        if (instant != null && instant.ignoreNextCooldown) instant.ignoreNextCooldown = false;
        else abilityCooldownTimers[abilityIndex] = Fix.Zero;
        if (instant == null) return;
        ability.gameObject.SetActive(true);
        var player = PlayerHandler.Get().GetPlayer(playerNumber);
        var phys = GetComponent<PlayerPhysics>();
        isInAbility = true;
        try
        {
            instant.EnterAbility(new PlayerInfo
            {
                playerId = playerNumber,
                slimeController = this,
                AbilityButtonUsedIndex012 = abilityIndex,
                isFacingRight = player == null || player.AimVector().x >= Fix.Zero,
                isGrounded = phys != null && phys.IsGrounded(),
                position = body != null ? body.position : GetComponent<FixTransform>()?.position ?? Vec2.zero,
                upVector = Vec2.up,
                externalVelocity = body != null ? body.externalVelocity : Vec2.zero,
                selfImposedVelocity = body != null ? body.selfImposedVelocity : Vec2.zero,
                playerMaterial = player?.Color,
            });
        }
        finally { isInAbility = false; }
    }
}
