// Stand-in for the game's content (its assets and build scenes), written for this project: blank
// placeholder abilities and art, the asset objects that the plug-in looks up, a menu scene at
// build index 0, winnerTriangle, and plain arenas from build index 6 on. GameContent is not part
// of the game: it does what the game's build settings do when the game starts.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameContent
{
    /// <summary>"Random", then the game's own abilities: what SteamManager puts in an empty full list.</summary>
    public static readonly List<NamedSprite> Abilities = new List<NamedSprite>();
    const int BuiltInCount = 12, ArenaCount = 6;
    static NamedSpriteList abilityIcons;

    /// <summary>Creates the assets, then adds the build scenes. Call once, before any scene loads,
    /// so that the assets belong to no scene.</summary>
    public static void Register()
    {
        var blank = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        abilityIcons = new NamedSpriteList { name = "AbilityIcons" };
        Abilities.Add(new NamedSprite("Random", blank, null, false));
        for (int i = 1; i <= BuiltInCount; i++)
        {
            var go = new GameObject("Built-in " + i);
            go.AddComponent<FixTransform>();
            go.AddComponent<InstantAbility>().SetCoolDown(1 + i % 4);
            Abilities.Add(new NamedSprite(go.name, blank, go, i % 2 == 0));
        }
        var colors = new GameObject("PlayerColors").AddComponent<PlayerColors>();
        Color[] tints = { new Color(1, 0.3f, 0.3f), new Color(0.3f, 0.5f, 1), new Color(0.3f, 0.9f, 0.3f), new Color(1, 0.9f, 0.2f) };
        for (int i = 0; i < tints.Length; i++)
        {
            colors.playerColors[i].playerMaterial = new Material(Shader.Find("Sprites/Default"));
            colors.playerColors[i].playerMaterial.SetColor("_Color", tints[i]);
        }
        new GameObject("PlatformTransform").AddComponent<PlatformTransform>().platformPrefab = Platform();
        var explosion = new GameObject("Explosion");
        explosion.AddComponent<FixTransform>();
        explosion.layer = LayerMask.NameToLayer("Explosion");
        explosion.AddComponent<DPhysicsCircle>().radius = 2;
        new GameObject("GrenadeExplode").AddComponent<GrenadeExplode>().explosion = explosion.AddComponent<Explosion>();
        var arrow = new GameObject("Arrow") { layer = LayerMask.NameToLayer("Projectile") };
        arrow.AddComponent<FixTransform>();
        arrow.AddComponent<DPhysicsCircle>();
        arrow.AddComponent<Projectile>();
        new GameObject("BowTransform").AddComponent<BowTransform>().Arrow = arrow.AddComponent<BoplBody>();

        SceneManager.AddBuildScene("MainMenu", BuildMenu);
        SceneManager.AddBuildScene("CharacterSelect", () => { });
        SceneManager.AddBuildScene("winnerTriangle", () => new GameObject("WinnerTriangle").AddComponent<WinnerTriangleCanvas>());
        foreach (var menu in new[] { "Options", "Credits", "Replay" }) SceneManager.AddBuildScene(menu, () => { });
        for (int i = 0; i < ArenaCount; i++)
        {
            int level = i;
            SceneManager.AddBuildScene("Level" + (i + 1), () => BuildArena(level));
        }
    }

    static StickyRoundedRectangle Platform()
    {
        var go = new GameObject("Platform") { layer = LayerMask.NameToLayer("wall") };
        go.AddComponent<FixTransform>();
        go.AddComponent<DPhysicsRoundedRect>();
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<ResizablePlatform>();
        go.AddComponent<AnimateVelocity>();
        return go.AddComponent<StickyRoundedRectangle>();
    }

    static void BuildMenu()
    {
        new GameObject("SteamManager").AddComponent<SteamManager>().abilityIconsFull = abilityIcons;
        new GameObject("AudioManager").AddComponent<AudioManager>();
        var version = new GameObject("Version");
        version.AddComponent<TMPro.TextMeshProUGUI>();
        version.AddComponent<printText>();
        var panel = new GameObject("AbilityGrid");
        panel.SetActive(false);
        var rect = panel.AddComponent<RectTransform>();
        rect.sizeDelta = new Vector2(1000, 800);
        var grid = panel.AddComponent<AbilityGrid>();
        grid.abilityIcons = abilityIcons;
        grid.recTrans = rect;
    }

    /// <summary>A ground platform and two smaller ones above it, each pulled back home by
    /// AnimateVelocity. The layout shifts with the level.</summary>
    static void BuildArena(int level)
    {
        new GameObject("Updater").AddComponent<Updater>();
        new GameObject("AudioManager").AddComponent<AudioManager>();
        new GameObject("GameSessionHandler").AddComponent<GameSessionHandler>();
        Fix shift = level - ArenaCount / 2;
        Place(new Vec2(Fix.Zero, -6), 14, Fix.One);
        Place(new Vec2(-7 + shift, 2), 3, Fix.One / 2);
        Place(new Vec2(7 + shift, 3), 3, Fix.One / 2);
    }

    /// <summary>A slime for each player, spread over the ground, with the player's abilities in its
    /// slots; "Random" (no prefab) becomes one of the listed abilities.</summary>
    internal static void SpawnPlayers()
    {
        var players = PlayerHandler.Get().PlayerList();
        for (int n = 0; n < players.Count; n++)
        {
            var p = players[n];
            var go = new GameObject("Slime " + p.Id) { layer = LayerMask.NameToLayer("Player") };
            var ft = go.AddComponent<FixTransform>();
            ft.position = p.Position = new Vec2(6 * n - 3 * (players.Count - 1), -4);
            go.AddComponent<DPhysicsCircle>();
            var slime = go.AddComponent<SlimeController>();
            slime.playerNumber = p.Id;
            Updater.RegisterUpdatable(slime);
            slime.body = go.AddComponent<PlayerBody>();
            go.AddComponent<PlayerPhysics>();
            go.AddComponent<PlayerCollision>();
            for (int i = 0; i < 3; i++)
            {
                var indicator = new GameObject("Ability " + i);
                indicator.transform.SetParent(go.transform, false);
                slime.AbilityReadyIndicators[i] = indicator.AddComponent<AbilityReadyIndicator>();
            }
            for (int i = 0; i < p.Abilities.Count && i < Settings.Get().NumberOfAbilities; i++)
            {
                var entry = abilityIcons.sprites.Find(s => s.associatedGameObject == p.Abilities[i] && p.Abilities[i] != null);
                if (entry == null) entry = abilityIcons.sprites[Updater.RandomInt(1, abilityIcons.sprites.Count)];
                var ability = FixTransform.InstantiateFixed(entry.associatedGameObject, ft.position);
                ability.SetActive(false);
                slime.abilities.Add(ability.GetComponent<AbilityMonoBehaviour>());
                slime.AbilityReadyIndicators[i].SetSprite(entry.sprite, true);
                slime.abilityCooldownTimers[i] = slime.abilities[i].GetCooldown();
            }
        }
    }

    static void Place(Vec2 position, Fix halfWidth, Fix halfHeight)
    {
        var plat = Platform();
        plat.GetComponent<FixTransform>().position = position;
        plat.GetComponent<ResizablePlatform>().ResizePlatform(halfHeight, halfWidth, Fix.One / 4, true);
        plat.GetComponent<AnimateVelocity>().Initialize(position, Fix.Zero);
    }
}
