// The host's part, as the loader and the game play it around the plug-in: the example and the tests build their
// scenes with this code.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    /// <summary>One player of a built level: the game's Player and the parts of its slime.</summary>
    public sealed class HostPlayer
    {
        public Player Player;
        public SlimeController Slime;
        public PlayerPhysics Physics;
        public PlayerBody Body;
        public PlayerCollision Collision;
    }

    public static partial class GameHost
    {
        public const string InvisibilityName = "Invisibility";
        public static MiraVia.Plugin Plugin { get; private set; }
        public static string LoadLog { get; private set; } = "";
        /// <summary>The main ability list (held by SteamManager) and a demo list; both hold the invisibility entry.</summary>
        public static NamedSpriteList Abilities { get; private set; }
        public static NamedSpriteList DemoAbilities { get; private set; }
        public static readonly List<HostPlayer> Players = new List<HostPlayer>();
        public static StickyRoundedRectangle Ground { get; private set; }
        private static GameObject prefabRoot;

        /// <summary>As BepInEx does: the plug-in's component is created on a manager object and its Awake runs.
        /// Once per process, as the loader loads a plug-in once.</summary>
        public static MiraVia.Plugin LoadPlugin()
        {
            if (Plugin == null)
            {
                // The loader's console is kept, so the example and the tests can read what loading logged.
                var console = System.Console.Out;
                var log = new System.IO.StringWriter();
                System.Console.SetOut(log);
                try
                {
                    var manager = new GameObject("BepInEx_Manager");
                    Object.DontDestroyOnLoad(manager);
                    Plugin = manager.AddComponent<MiraVia.Plugin>();
                }
                finally { System.Console.SetOut(console); }
                LoadLog = log.ToString();
                console.Write(LoadLog);
            }
            return Plugin;
        }

        /// <summary>As the game boots: the ability lists (assets) and SteamManager, whose Awake the plug-in hooks.</summary>
        public static void Boot(int fillerAbilities = 4)
        {
            if (Abilities != null) Object.DestroyImmediate(Abilities);
            if (DemoAbilities != null) Object.DestroyImmediate(DemoAbilities);
            GameObject invisibility = AbilityPrefab(InvisibilityName, true);
            Abilities = AbilityList("AbilityIcons", invisibility, fillerAbilities);
            DemoAbilities = AbilityList("AbilityIcons_demo", invisibility, 0);
            if (SteamManager.instance != null) Object.DestroyImmediate(SteamManager.instance.gameObject);
            var steam = new GameObject("SteamManager");
            Object.DontDestroyOnLoad(steam);   // a boot object: it stays through the levels
            steam.SetActive(false);
            steam.AddComponent<SteamManager>().abilityIcons = Abilities;
            steam.SetActive(true);
        }

        /// <summary>The ability-select grid over the main list, as a menu scene has it.</summary>
        public static AbilityGrid BuildGrid()
        {
            var go = new GameObject("AbilityGrid");
            go.SetActive(false);
            var rect = go.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(500f, 300f);
            var grid = go.AddComponent<AbilityGrid>();
            grid.abilityIcons = Abilities;
            go.SetActive(true);
            return grid;
        }

        /// <summary>A level: it is loaded as the game loads one (PreLevelLoad, then the scene), with a ground
        /// platform and one player per ability set, each slime holding instances of the named list entries.</summary>
        public static void BuildLevel(params string[][] abilitiesPerPlayer)
        {
            Updater.PreLevelLoad();
            EngineLoop.LoadScene("Level");
            PlayerHandler.Get().players.Clear();
            Players.Clear();
            Ground = Platform(new Vec2(Fix.Zero, (Fix)(-2)), new Vec2((Fix)20, Fix.One));
            for (int i = 0; i < abilitiesPerPlayer.Length; i++)
                Players.Add(SpawnPlayer(i + 1, i + 1, new Vec2((Fix)(i * 4 - 2), Fix.Zero), abilitiesPerPlayer[i]));
        }

        public static StickyRoundedRectangle Platform(Vec2 position, Vec2 extents)
        {
            var go = new GameObject("Platform");
            go.layer = LayerMask.NameToLayer("wall");
            var ft = go.AddComponent<FixTransform>();
            ft.position = position;
            var rr = go.AddComponent<DPhysicsRoundedRect>();
            rr.startExtents = extents;
            go.AddComponent<BoplBody>().gravityScale = Fix.Zero;
            var platform = go.AddComponent<StickyRoundedRectangle>();
            platform.rr = rr;
            var ren = go.AddComponent<SpriteRenderer>();
            ren.sprite = PlatformSprite(new Color(0.5f, 0.5f, 0.5f), extents + new Vec2(rr.startRadius, rr.startRadius));
            return platform;
        }

        public static HostPlayer SpawnPlayer(int id, int team, Vec2 position, string[] abilityNames)
        {
            var go = new GameObject("Player" + id);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("Player");
            var ft = go.AddComponent<FixTransform>();
            ft.position = position;
            var body = go.AddComponent<PlayerBody>();
            var physics = go.AddComponent<PlayerPhysics>();
            var slime = go.AddComponent<SlimeController>();
            var collision = go.AddComponent<PlayerCollision>();
            go.AddComponent<DPhysicsCircle>();
            slime.spriteRen = go.AddComponent<SpriteRenderer>();
            slime.spriteRen.sprite = BlankSprite(new Color(0.3f, 0.8f, 0.3f), 32);
            // The player's material: the colours the slime shader reads.
            var mat = new Material((Shader)null);
            mat.SetColor("_ShadowColor", new Color(0.1f, 0.5f, 0.1f));
            mat.SetColor("_MainColor", new Color(0.3f, 0.8f, 0.3f));
            mat.SetColor("_ReflectionColour", new Color(0.8f, 1f, 0.8f));
            slime.spriteRen.sharedMaterial = mat;
            slime.playerId = id;
            slime.body = body;
            slime.playerPhysics = physics;
            physics.body = body;
            physics.playerIdHolder = slime;
            collision.playerIdHolder = slime;
            for (int i = 0; i < abilityNames.Length; i++)
            {
                var entry = Abilities.sprites[Abilities.IndexOf(abilityNames[i])];
                PutInSlot(slime, i, Object.Instantiate(entry.associatedGameObject).GetComponent<AbilityMonoBehaviour>());
            }
            var player = new Player { Id = id, Team = team, slimeController = slime };
            PlayerHandler.Get().AddPlayer(player);
            go.SetActive(true);
            return new HostPlayer { Player = player, Slime = slime, Physics = physics, Body = body, Collision = collision };
        }

        /// <summary>Puts an ability object in the slime's slot, ready to cast, as the game fills a slot.</summary>
        public static void PutInSlot(SlimeController slime, int slot, AbilityMonoBehaviour ability)
        {
            while (slime.abilities.Count <= slot) slime.abilities.Add(null);
            slime.abilities[slot] = ability;
            slime.abilityCooldownTimers[slot] = (Fix)100000;
            slime.AbilityReadyIndicators[slot] = ability.gameObject.AddComponent<AbilityReadyIndicator>();
        }

        /// <summary>One game frame: a simulation step, then Unity's frame (Start/Update/LateUpdate).</summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Updater.TickSimulation(GameTime.FixedTimeStep);
                EngineLoop.Frame((float)GameTime.FixedTimeStep);
            }
        }

        /// <summary>As a player does: casts the self-stab in the slot and holds the button through the stab, so
        /// the player turns berserk.</summary>
        public static void GoBerserk(HostPlayer p, int slot = 0)
        {
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = true;
            Step(Frames(MiraVia.Abilities.SelfStab.SelfStabTuning.StabTime) + 1);
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = false;
        }

        /// <summary>Frames that make up the given seconds of game time.</summary>
        public static int Frames(Fix seconds) => (int)(seconds / GameTime.FixedTimeStep) + 1;

        public static Sprite BlankSprite(Color color, int size) => BlankSprite(color, size, size, size);

        // A plain sprite of w by h pixels, at the given pixels a unit.
        private static Sprite BlankSprite(Color color, int w, int h, float pixelsPerUnit)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }

        private static NamedSpriteList AbilityList(string name, GameObject invisibility, int filler)
        {
            var list = ScriptableObject.CreateInstance<NamedSpriteList>();
            list.name = name;
            list.sprites.Add(new NamedSprite("Dash", BlankSprite(new Color(0.2f, 0.4f, 0.9f), 64), AbilityPrefab("Dash", false), false));
            list.sprites.Add(new NamedSprite(InvisibilityName, BlankSprite(Color.white, 64), invisibility, false));
            for (int i = 0; i < filler; i++)
                list.sprites.Add(new NamedSprite("Ability" + i, BlankSprite(new Color(0.9f, 0.8f, 0.2f), 64), AbilityPrefab("Ability" + i, false), true));
            return list;
        }

        // A game ability prefab: an InstantAbility, with Invisibility for the invisibility entry. Kept under an
        // inactive root across scene loads, as the game's prefabs are assets outside the scene.
        private static GameObject AbilityPrefab(string name, bool invisible)
        {
            if (prefabRoot == null)
            {
                prefabRoot = new GameObject("GamePrefabs");
                prefabRoot.SetActive(false);
                Object.DontDestroyOnLoad(prefabRoot);
            }
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            var ability = go.AddComponent<InstantAbility>();
            ability.SetCoolDown((Fix)2);
            if (invisible)
            {
                go.AddComponent<Invisibility>();
                ability.isInvisibilty = true;
                ability.AudioOnCast = "invisibility";
                ability.EffectOnEnter = new GameObject("InvisibilitySmoke");
                ability.EffectOnEnter.transform.SetParent(prefabRoot.transform, false);
            }
            return go;
        }
    }
}
