// Stand-in for the game's session, settings, menu and asset types (GameSession, Settings,
// SteamManager, AbilityGrid, NamedSpriteList, printText, LocalizationTable and the prefab
// holders), written for this project from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public static class Constants
{
    public static string version = "2.4.3";
    public static int effectLayer = LayerMask.NameToLayer("effect");
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
    public static bool isSpaceLevel;
}

public static class GameTime
{
    public static Fix PlayerTimeScale = Fix.One;
    public static bool IsTimeStopped() => PlayerTimeScale == Fix.Zero;
}

public static class GameLobby
{
    public static bool isOnlineGame, isPlayingAReplay;
}

public static class GameSession
{
    static byte level;
    public static void Init() => level = 0;
    public static void SetCurrentLevel(byte l) => level = l;
    public static int CurrentLevel() => level;
}

public class GameSessionHandler : MonoBehaviour
{
    public static GameSessionHandler selfRef;
    public static bool SuddenDeathInProgress;
    public static Fix SuddenDeathTimeStamp;
    /// <summary>Starts the level's session: the simulation seed from the clock, then a slime for each player.</summary>
    private void Awake()
    {
        selfRef = this;
        Updater.InitSeed((uint)System.DateTime.Now.Ticks);
        GameContent.SpawnPlayers();
    }

    /// <summary>A round is over when at most one player is still alive.</summary>
    public static bool HasGameEnded()
    {
        int alive = 0;
        foreach (var p in PlayerHandler.Get().PlayerList()) if (p.stillAliveThisRound) alive++;
        return alive <= 1;
    }
}

public class Settings
{
    static readonly Settings instance = new Settings();
    public static Settings Get() => instance;
    public int NumberOfAbilities = 3;
    public int TrueNumberOfAbilities => NumberOfAbilities;
}

public class AudioManager : MonoBehaviour
{
    static AudioManager instance;
    public readonly List<string> played = new List<string>();
    private void Awake() => instance = this;
    public static AudioManager Get() => instance;
    public void Play(string soundName) => played.Add(soundName);
}

public class WinnerTriangleCanvas : MonoBehaviour
{
    public static bool HasBeenSpawned;
    private void Awake() => HasBeenSpawned = true;
}

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;
    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name; this.sprite = sprite; this.associatedGameObject = associatedGameObject; this.isOffensiveAbility = isOffensiveAbility;
    }
}

public class NamedSpriteList : UnityEngine.Object
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
    public int IndexOf(string spriteName) => sprites.FindIndex(s => s.name == spriteName);
    public int IndexOf(Sprite sprite) => sprites.FindIndex(s => s.sprite == sprite);
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public NamedSpriteList abilityIconsFull;

    /// <summary>Fills an empty full list with "Random" and the game's own abilities.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (abilityIconsFull.sprites.Count == 0) abilityIconsFull.sprites.AddRange(GameContent.Abilities);
    }
}

public class AbilityGridEntry : MonoBehaviour
{
    public RectTransform rectTrans;
}

/// <summary>The ability picker: one entry per ability, laid out in columns.</summary>
public class AbilityGrid : MonoBehaviour
{
    public NamedSpriteList abilityIcons;
    public AbilityGridEntry[] grid;
    public RectTransform recTrans;
    public int columns = 8, rows;
    public float entrySize = 100f, nonSelectedScale = 1f;

    /// <summary>Builds one entry per ability after "Random", in rows of columns from the top left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        int count = abilityIcons.sprites.Count - 1;
        grid = new AbilityGridEntry[count];
        rows = (count + columns - 1) / columns;
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("entry " + abilityIcons.sprites[i + 1].name);
            go.transform.SetParent(transform, false);
            grid[i] = go.AddComponent<AbilityGridEntry>();
            grid[i].rectTrans = go.AddComponent<RectTransform>();
            grid[i].rectTrans.sizeDelta = new Vector2(entrySize, entrySize);
            grid[i].rectTrans.anchoredPosition = new Vector2((i % columns - (columns - 1) / 2f) * entrySize, ((rows - 1) / 2f - i / columns) * entrySize);
            grid[i].rectTrans.localScale = Vector3.one * nonSelectedScale;
        }
    }

    /// <summary>Shows or hides the grid for the player that opened it.</summary>
    public void Init(bool show, Player player, int playerId) => gameObject.SetActive(show);
}

/// <summary>The menu's version text.</summary>
public class printText : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => GetComponent<TMPro.TextMeshProUGUI>().text = Constants.version;
}

/// <summary>The game's translations; its texts are the game's own ability names, which read the same in English.</summary>
public static class LocalizationTable
{
    /// <summary>A text that the table lacks comes back marked as missing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string getText(string enText) =>
        GameContent.Abilities.Exists(s => s.name == enText) ? enText : "#missing " + enText;
}

public struct PlayerColor { public Material playerMaterial; }
public class PlayerColors : MonoBehaviour { public PlayerColor[] playerColors = new PlayerColor[4]; }
public class PlatformTransform : MonoBehaviour { public StickyRoundedRectangle platformPrefab; }
public class GrenadeExplode : MonoBehaviour { public Explosion explosion; }
public class BowTransform : MonoBehaviour { public BoplBody Arrow; }
