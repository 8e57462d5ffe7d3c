using System;
using System.IO;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.SelfStab;
using MiraVia.Core;
using MiraVia.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The self-stab core: start, registration, translation, grid, stab, berserk, death, look and sound.</summary>
public class CoreTests
{
    private const string Seppuku = SelfStabAbility.AbilityName;

    // A level where player 1 holds the self-stab in slot 0 and Dash in slot 1, player 2 Dash only.
    private static HostPlayer Level()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        GameHost.BuildLevel(new[] { Seppuku, "Dash" }, new[] { "Dash" });
        GameHost.Step(2);
        return GameHost.Players[0];
    }

    private static InstantAbility Stab(HostPlayer p) => (InstantAbility)p.Slime.abilities[0];
    private static void Hold(HostPlayer p, bool down) => p.Player.Inputs.abilityButton_IS_DOWN[0] = down;
    private static readonly Color Blue = new Color(0f, 0f, 1f);
    private static void Near(Color a, Color b) => Assert.True(Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.02f, a + " vs " + b);
    private static int Count(NamedSpriteList list, string name) => list.sprites.FindAll(s => s.name == name).Count;

    [Fact]
    public void TheListsAreCheckedAtBootOnSceneLoadAndWhenAGridWakes()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        Assert.Equal(1, Count(GameHost.Abilities, Seppuku));            // SteamManager.Awake
        var loaded = GameHost.LateList("LevelAbilities");
        EngineLoop.LoadScene("Menu");
        Assert.Equal(1, Count(loaded, Seppuku));                         // sceneLoaded
        var forGrid = GameHost.LateList("GridAbilities");
        GameHost.BuildGrid();
        Assert.Equal(1, Count(forGrid, Seppuku));                        // AbilityGrid.Awake, before the grid reads
        Assert.Contains(GameHost.Abilities.sprites[GameHost.Abilities.IndexOf(Seppuku)],
            Array.ConvertAll(UnityEngine.Object.FindObjectOfType<AbilityGrid>().grid, e => e.ability));
    }

    [Fact]
    public void TheAbilityIsBuiltFromInvisibilityAndAddedOnceToEveryNonDemoListHoldingIt()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        EngineLoop.LoadScene("Menu");
        NamedSprite entry = GameHost.Abilities.sprites[GameHost.Abilities.IndexOf(Seppuku)];
        Assert.Equal(1, Count(GameHost.Abilities, Seppuku));
        Assert.Equal(0, Count(GameHost.DemoAbilities, Seppuku));
        var ability = entry.associatedGameObject.GetComponent<InstantAbility>();
        Assert.Null(ability.GetComponent<Invisibility>());
        Assert.False(ability.isInvisibilty);
        Assert.Null(ability.EffectOnEnter);
        Assert.Equal("", ability.AudioOnCast);
        Assert.Equal(SelfStabTuning.Cooldown, ability.GetCooldown());
        Assert.False(entry.isOffensiveAbility);
        // no icons folder: a placeholder of the template icon's size in the ability's colour
        Assert.Equal(64, (int)entry.sprite.rect.width);
        Near(new Color(0.60f, 0.05f, 0.25f), entry.sprite.texture.GetPixel(32, 32));

        // A build that throws is logged and never tried again; the ability stays off every list.
        int tries = 0;
        AbilityRegistry.Add(new CustomAbility {
            Name = "BrokenForTest", IsTemplate = s => s.name == "Dash",
            Setup = (go, s) => { tries++; throw new InvalidOperationException("broken"); } });
        EngineLoop.LoadScene("Menu");
        EngineLoop.LoadScene("Menu");
        Assert.Equal(1, tries);
        Assert.Equal(-1, GameHost.Abilities.IndexOf("BrokenForTest"));
    }

    [Fact]
    public void AnIconFileInTheIconsFolderIsUsedAndABadOneGivesThePlaceholder()
    {
        GameHost.LoadPlugin();
        string dir = MiraVia.Plugin.PluginDir, temp = Directory.CreateTempSubdirectory().FullName;
        try
        {
            MiraVia.Plugin.PluginDir = temp;
            Directory.CreateDirectory(Path.Combine(temp, "icons"));
            File.WriteAllBytes(Path.Combine(temp, "icons", "a.png"), Convert.FromBase64String(RedPng));
            File.WriteAllBytes(Path.Combine(temp, "icons", "bad.png"), new byte[] { 1, 2, 3 });
            Sprite template = GameHost.BlankSprite(Color.white, 64);
            Sprite icon = IconLoader.LoadOrPlaceholder("a.png", Blue, template);
            Assert.Equal(2, icon.texture.width);
            Near(new Color(1f, 0f, 0f), icon.texture.GetPixel(0, 0));
            Assert.Equal(template.rect.width / template.pixelsPerUnit, icon.rect.width / icon.pixelsPerUnit, 3);   // the template's world size
            foreach (string file in new[] { "bad.png", "missing.png", "" })
            {
                Sprite p = IconLoader.LoadOrPlaceholder(file, Blue, template);
                Assert.Equal(64, p.texture.width);
                Near(Blue, p.texture.GetPixel(32, 32));
            }
        }
        finally { MiraVia.Plugin.PluginDir = dir; Directory.Delete(temp, true); }
    }

    private const string RedPng = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEUlEQVR4nGP4z8DwH4QZYAwAR8oH+WdZbrcAAAAASUVORK5CYII=";

    [Fact]
    public void TheNameIsTranslatedAndEveryOtherTextIsLeftToTheGame()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        LocalizationTable.SetText("Dash", Language.Turkish, "Atilma");
        Assert.Equal("seppuku", LocalizationTable.GetText("SEPPUKU", Language.Turkish));
        Assert.Equal("SEPPUKU", LocalizationTable.GetText("SEPPUKU", Language.English));
        Assert.Equal("Atilma", LocalizationTable.GetText("Dash", Language.Turkish));
        Assert.Equal("Dash", LocalizationTable.GetText("Dash", Language.English));
        Assert.Null(LocalizationTable.GetText(null, Language.Turkish));
    }

    // The rows whose icon centres lie inside the viewport's mask (RectMask2D padding: left, bottom, right, top).
    private static string Shown(AbilityGrid grid)
    {
        var content = (RectTransform)grid.selectionCircle.parent;
        var viewport = (RectTransform)content.parent;
        Vector4 pad = viewport.GetComponent<UnityEngine.UI.RectMask2D>().padding;
        float low = viewport.rect.yMin + pad.y, high = viewport.rect.yMax - pad.w;
        var rows = new System.Collections.Generic.SortedSet<int>();
        for (int i = 0; i < grid.grid.Length; i++)
        {
            float y = content.localPosition.y + grid.grid[i].rectTrans.localPosition.y;
            if (y >= low && y <= high) rows.Add(i / grid.columns);
        }
        return rows.Count == 0 ? "none" : rows.Min + ".." + rows.Max + " (" + rows.Count + ")";
    }

    [Fact]
    public void TheGridShowsTenRowsKeepsTheSelectionInViewScrollsByWheelAndSnapsOnInit()
    {
        GameHost.LoadPlugin();
        GameHost.Boot(fillerAbilities: 52);                              // 55 entries: 11 rows of 5
        AbilityGrid grid = GameHost.BuildGrid();
        GameHost.Step(1);
        Assert.Equal("0..9 (10)", Shown(grid));
        grid.selectedIndex = 54;
        GameHost.Step(1);
        Assert.Equal("0..9 (10)", Shown(grid));                          // slides, no jump
        GameHost.Step(60);
        Assert.Equal("1..10 (10)", Shown(grid));
        RectTransform icon = grid.grid[54].rectTrans;
        Assert.Equal(grid.selectedScale * grid.entrySize, icon.localScale.x * icon.rect.width, 2);
        Assert.True((grid.selectionCircle.anchoredPosition - icon.anchoredPosition).magnitude < 0.5f);

        Mouse.current = new Mouse();
        Mouse.current.scroll.Value = new Vector2(0f, 1f);
        GameHost.Step(60);
        Assert.Equal("0..9 (10)", Shown(grid));                          // one row up per wheel event

        RectTransform track = null;
        for (int i = 0; i < grid.transform.childCount; i++)
            if (grid.transform.GetChild(i).name == "MitarelMod_GridScrollbar") track = (RectTransform)grid.transform.GetChild(i);
        var thumb = (RectTransform)track.GetChild(0);
        Assert.Equal(track.rect.height * 10f / 11f, thumb.rect.height, 2);
        Assert.Equal(0f, thumb.anchoredPosition.y, 2);

        grid.Init();                                                     // the menu is refilled: no slide
        GameHost.Step(1);
        Assert.Equal("1..10 (10)", Shown(grid));
        Assert.Equal(-(track.rect.height - thumb.rect.height), thumb.anchoredPosition.y, 2);
        Mouse.current = null;
    }

    [Fact]
    public void AGridOfTenRowsOrFewerNeitherScrollsNorGetsAScrollbar()
    {
        GameHost.LoadPlugin();
        GameHost.Boot(fillerAbilities: 46);                              // 49 entries: 10 rows
        AbilityGrid grid = GameHost.BuildGrid();
        Mouse.current = new Mouse();
        Mouse.current.scroll.Value = new Vector2(0f, -1f);
        grid.selectedIndex = 48;
        GameHost.Step(30);
        Assert.Equal("0..9 (10)", Shown(grid));
        for (int i = 0; i < grid.transform.childCount; i++)
            Assert.NotEqual("MitarelMod_GridScrollbar", grid.transform.GetChild(i).name);
        Mouse.current = null;
    }
}
