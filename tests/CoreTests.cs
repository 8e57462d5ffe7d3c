/*
 * Drives the self-stab ability through GameHost and EngineLoop. Each test loads the plugin, boots,
 * and builds a menu, grid or level, then advances frames with Step and asserts on SelfStabManager,
 * the slime's fields and the scene's objects. The hosts are static, so every test calls
 * GameHost.LoadPlugin and Boot again, directly or through Level. Tests that change
 * MiraVia.Plugin.PluginDir or Mouse.current set them back before they end. The sound tests clear
 * BloodSounds' private caches by reflection, so clips are made again from whatever sounds folder
 * is current.
 */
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
    // A level where player 1 holds the self-stab in slot 0 and Dash in slot 1, player 2 Dash only.
    private static HostPlayer Level()
    {
        // Loads and boots first, because the level's ability names are looked up in the lists that
        // boot fills.
        GameHost.LoadPlugin();
        GameHost.Boot();
        GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName, "Dash" }, new[] { "Dash" });
        // Two frames run before the player is returned, so every test starts from a level that has
        // already updated.
        GameHost.Step(2);
        return GameHost.Players[0];
    }

    /// <summary>
    /// Slot 0 holds the self-stab only in levels built by Level; with anything else there, the cast
    /// throws InvalidCastException.
    /// </summary>
    private static InstantAbility Stab(HostPlayer p) => (InstantAbility)p.Slime.abilities[0];
    /// <summary>
    /// The flag stays as set until changed, so a press lasts through every stepped frame until
    /// Hold(p, false).
    /// </summary>
    private static void Hold(HostPlayer p, bool down) => p.Player.Inputs.abilityButton_IS_DOWN[0] = down;
    private static readonly Color Blue = new Color(0f, 0f, 1f);
    /// <summary>
    /// Sums the absolute differences of all four channels and requires under 0.02, so texture
    /// rounding passes and a wrong colour fails; the failure message shows both colours.
    /// </summary>
    private static void Near(Color a, Color b)
        => Assert.True(Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a) < 0.02f, a + " vs " + b);
    /// <summary>
    /// Counts by exact name, so a duplicate entry gives 2 and fails the Equal(1, ...) checks that
    /// use it.
    /// </summary>
    private static int Count(NamedSpriteList list, string name) => list.sprites.FindAll(s => s.name == name).Count;

    [Fact]
    public void TheListsAreCheckedAtBootOnSceneLoadAndWhenAGridWakes()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        Assert.Equal(1, Count(GameHost.Abilities, SelfStabAbility.AbilityName));            // SteamManager.Awake
        // LateList gives a list that exists only after boot, so its count after the scene load
        // shows what the sceneLoaded path added.
        var loaded = GameHost.LateList("LevelAbilities");
        EngineLoop.LoadScene("Menu");
        Assert.Equal(1, Count(loaded, SelfStabAbility.AbilityName));                         // sceneLoaded
        var forGrid = GameHost.LateList("GridAbilities");
        AbilityGrid grid = GameHost.BuildGrid();
        Assert.Equal(1, Count(forGrid, SelfStabAbility.AbilityName));                        // AbilityGrid.Awake, before the grid reads
        // The grid must hold the entry itself, which only happens if the list was filled before
        // the grid read it.
        Assert.Contains(grid.grid, e => e.ability.name == SelfStabAbility.AbilityName);
    }

    [Fact]
    public void TheAbilityIsBuiltFromInvisibilityAndAddedOnceToEveryNonDemoListHoldingIt()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        EngineLoop.LoadScene("Menu");
        // IndexOf gives -1 for a missing name and the indexer would then throw, so this line also
        // asserts that the entry is present.
        NamedSprite entry = GameHost.Abilities.sprites[GameHost.Abilities.IndexOf(SelfStabAbility.AbilityName)];
        Assert.Equal(1, Count(GameHost.Abilities, SelfStabAbility.AbilityName));
        Assert.Equal(0, Count(GameHost.DemoAbilities, SelfStabAbility.AbilityName));
        var ability = entry.associatedGameObject.GetComponent<InstantAbility>();
        // Although the object is built from the Invisibility template, it must have lost that
        // component, its invisibility flag, its enter effect and its cast sound.
        Assert.Null(ability.GetComponent<Invisibility>());
        Assert.False(ability.isInvisibilty);
        Assert.Null(ability.EffectOnEnter);
        Assert.Equal("", ability.AudioOnCast);
        Assert.Equal(SelfStabTuning.Cooldown, ability.GetCooldown());
        Assert.False(entry.isOffensiveAbility);
        // no icons folder: a placeholder of the template icon's size in the ability's colour
        Assert.Equal(64, (int)entry.sprite.rect.width);
        // Pixel (32, 32) is the centre of the 64-pixel placeholder, which must carry the ability's
        // own colour.
        Near(new Color(0.60f, 0.05f, 0.25f), entry.sprite.texture.GetPixel(32, 32));

        // A build that throws is logged and never tried again; the ability stays off every list.
        int tries = 0;
        // IsTemplate picks Dash as the base, and Setup counts its calls before throwing. Two more
        // menu loads must leave tries at 1, so the failure is remembered and not retried on each
        // scene load.
        AbilityRegistry.Add(new CustomAbility {
            Name = "BrokenForTest", IsTemplate = s => s.name == "Dash",
            Setup = (go, s) => { tries++; throw new InvalidOperationException("broken"); } });
        EngineLoop.LoadScene("Menu");
        EngineLoop.LoadScene("Menu");
        Assert.Equal(1, tries);
        // -1 from IndexOf means the broken ability never reached the list.
        Assert.Equal(-1, GameHost.Abilities.IndexOf("BrokenForTest"));
    }

    [Fact]
    public void AnIconFileInTheIconsFolderIsUsedAndABadOneGivesThePlaceholder()
    {
        GameHost.LoadPlugin();
        // PluginDir is a static setting. The old value is kept in dir and put back in finally, and
        // the temp folder is deleted there, so later tests see the usual folder.
        string dir = MiraVia.Plugin.PluginDir, temp = Directory.CreateTempSubdirectory().FullName;
        try
        {
            MiraVia.Plugin.PluginDir = temp;
            Directory.CreateDirectory(Path.Combine(temp, "icons"));
            // The icon is written from RedPng; the asserts below expect a 2-pixel-wide texture
            // whose pixel (0, 0) is red.
            File.WriteAllBytes(Path.Combine(temp, "icons", "a.png"), Convert.FromBase64String(RedPng));
            // Three bytes that cannot be read as an image, to reach the fallback.
            File.WriteAllBytes(Path.Combine(temp, "icons", "bad.png"), new byte[] { 1, 2, 3 });
            Sprite template = GameHost.BlankSprite(Color.white, 64);
            Sprite icon = IconLoader.LoadOrPlaceholder("a.png", Blue, template);
            Assert.Equal(2, icon.texture.width);
            Near(new Color(1f, 0f, 0f), icon.texture.GetPixel(0, 0));
            // Compares width divided by pixels-per-unit, so the 2-pixel icon must get a
            // pixelsPerUnit that gives it the template's world size. For example, a 64-pixel
            // template at 100 ppu is 0.64 units wide, so the icon needs 2 / 0.64 = 3.125 ppu.
            Assert.Equal(template.rect.width / template.pixelsPerUnit, icon.rect.width / icon.pixelsPerUnit, 3);  // same world size
            // A corrupt file, an absent file and an empty name must all give the 64-pixel
            // placeholder in the colour passed.
            foreach (string file in new[] { "bad.png", "missing.png", "" })
            {
                Sprite p = IconLoader.LoadOrPlaceholder(file, Blue, template);
                Assert.Equal(64, p.texture.width);
                Near(Blue, p.texture.GetPixel(32, 32));
            }
        }
        finally { MiraVia.Plugin.PluginDir = dir; Directory.Delete(temp, true); }
    }

    /// <summary>
    /// Base64 data for the a.png icon that the test above writes.
    /// </summary>
    private const string RedPng = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEUlEQVR4nGP4z8DwH4QZYAwAR8oH+WdZbrcAAAAASUVORK5CYII=";

    [Fact]
    public void TheNameIsTranslatedAndEveryOtherTextIsLeftToTheGame()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        // Gives Dash a Turkish text, so the test can show that the game's own entries still come
        // through untouched.
        LocalizationTable.SetText("Dash", Language.Turkish, "Atilma");
        // The game asks with the upper-cased name. For Turkish, the lookup must return the Turkish
        // translation of the first registered ability; for English, it returns the key unchanged.
        string asked = SelfStabAbility.AbilityName.ToUpperInvariant();
        Assert.Equal(AbilityRegistry.All[0].Translations[Language.Turkish], LocalizationTable.GetText(asked, Language.Turkish));
        Assert.Equal(asked, LocalizationTable.GetText(asked, Language.English));
        Assert.Equal("Atilma", LocalizationTable.GetText("Dash", Language.Turkish));
        Assert.Equal("Dash", LocalizationTable.GetText("Dash", Language.English));
        // A null key must give null back, not an exception.
        Assert.Null(LocalizationTable.GetText(null, Language.Turkish));
    }

    // The rows whose icon centres lie inside the viewport's mask (RectMask2D padding: left, bottom, right, top).
    private static string Shown(AbilityGrid grid)
    {
        // The selection circle's parent is the scrolled content, and the content's parent is the
        // masked viewport.
        var content = (RectTransform)grid.selectionCircle.parent;
        var viewport = (RectTransform)content.parent;
        Vector4 pad = viewport.GetComponent<UnityEngine.UI.RectMask2D>().padding;
        // The visible band is the viewport rect with the bottom padding (y) and top padding (w)
        // trimmed off.
        float low = viewport.rect.yMin + pad.y, high = viewport.rect.yMax - pad.w;
        var rows = new System.Collections.Generic.SortedSet<int>();
        for (int i = 0; i < grid.grid.Length; i++)
        {
            // An icon's height in viewport space is the content offset plus the icon's own local
            // y. Its row is index / columns; for example, index 54 with 5 columns is row 10.
            float y = content.localPosition.y + grid.grid[i].rectTrans.localPosition.y;
            if (y >= low && y <= high) rows.Add(i / grid.columns);
        }
        // Gives "min..max (count)", such as "0..9 (10)", or "none" when no icon centre is inside.
        return rows.Count == 0 ? "none" : rows.Min + ".." + rows.Max + " (" + rows.Count + ")";
    }

    [Fact]
    public void TheGridShowsTenRowsKeepsTheSelectionInViewScrollsByWheelAndSnapsOnInit()
    {
        GameHost.LoadPlugin();
        GameHost.Boot(fillerAbilities: 52);                              // 55 entries: 11 rows of 5
        EngineLoop.LoadScene("Menu");
        AbilityGrid grid = GameHost.BuildGrid();
        GameHost.Step(1);
        // One frame after the build, the first ten of eleven rows show.
        Assert.Equal("0..9 (10)", Shown(grid));
        // Index 54 is the last entry, on row 10. A frame later the view has not moved; after 60
        // frames it shows rows 1..10, so the scroll eases over frames.
        grid.selectedIndex = 54;
        GameHost.Step(1);
        Assert.Equal("0..9 (10)", Shown(grid));                          // slides, no jump
        GameHost.Step(60);
        Assert.Equal("1..10 (10)", Shown(grid));
        RectTransform icon = grid.grid[54].rectTrans;
        // The selected icon's drawn width, localScale.x times rect width, must equal selectedScale
        // times entrySize to two decimals, and the selection circle must sit within half a unit of
        // it.
        Assert.Equal(grid.selectedScale * grid.entrySize, icon.localScale.x * icon.rect.width, 2);
        Assert.True((grid.selectionCircle.anchoredPosition - icon.anchoredPosition).magnitude < 0.5f);

        // A fresh Mouse with scroll y of +1 gives one wheel step up.
        Mouse.current = new Mouse();
        Mouse.current.scroll.Value = new Vector2(0f, 1f);
        GameHost.Step(60);
        Assert.Equal("0..9 (10)", Shown(grid));                          // one row up per wheel event

        // The scrollbar is found among the grid's children by its name suffix; its first child is
        // the thumb.
        RectTransform track = null;
        for (int i = 0; i < grid.transform.childCount; i++)
            if (grid.transform.GetChild(i).name.EndsWith("_GridScrollbar")) track = (RectTransform)grid.transform.GetChild(i);
        var thumb = (RectTransform)track.GetChild(0);
        // The thumb's height is the visible share of rows, 10 of 11: a track 220 high gets a thumb
        // 200 high. At the top of the list, the thumb's anchored y is 0.
        Assert.Equal(track.rect.height * 10f / 11f, thumb.rect.height, 2);
        Assert.Equal(0f, thumb.anchoredPosition.y, 2);

        grid.Init();                                                     // the menu is refilled: no slide
        GameHost.Step(1);
        Assert.Equal("1..10 (10)", Shown(grid));
        // After Init the view sits at rows 1..10 at once, with the selection on 54 kept. The thumb
        // is at the bottom: its y is minus (track height less thumb height), for example -(220 -
        // 200) = -20.
        Assert.Equal(-(track.rect.height - thumb.rect.height), thumb.anchoredPosition.y, 2);
        // Cleared so that later tests read no wheel input.
        Mouse.current = null;
    }

    [Fact]
    public void AGridOfTenRowsOrFewerNeitherScrollsNorGetsAScrollbar()
    {
        GameHost.LoadPlugin();
        GameHost.Boot(fillerAbilities: 46);                              // 49 entries: 10 rows
        EngineLoop.LoadScene("Menu");
        AbilityGrid grid = GameHost.BuildGrid();
        // A wheel step down, and a selection on the last entry (48, row 9), must move nothing,
        // because all ten rows already fit.
        Mouse.current = new Mouse();
        Mouse.current.scroll.Value = new Vector2(0f, -1f);
        grid.selectedIndex = 48;
        GameHost.Step(30);
        Assert.Equal("0..9 (10)", Shown(grid));
        for (int i = 0; i < grid.transform.childCount; i++)
            Assert.False(grid.transform.GetChild(i).name.EndsWith("_GridScrollbar"));
        Mouse.current = null;
    }

    [Fact]
    public void CastingStartsTheStabAndASecondCastOrACastAfterUseIsRefused()
    {
        HostPlayer p = Level();
        InstantAbility stab = Stab(p);
        Assert.True(stab.IsCastable(p.Player));
        Hold(p, true);
        GameHost.Step(1);
        // One frame with the button held starts the stab and creates exactly one BerserkLook.
        Assert.True(SelfStabManager.IsStabbing(p.Player.Id));
        Assert.Single(UnityEngine.Object.FindObjectsOfType<BerserkLook>());
        Assert.False(stab.IsCastable(p.Player));                        // a second cast
        Assert.True(p.Slime.abilities[1].CanCast(p.Player));             // other abilities and players untouched
        Assert.True(Stab(p).IsCastable(GameHost.Players[1].Player));
        // GoBerserk carries p through to berserk. There is still only one look afterwards, not a
        // second.
        GameHost.GoBerserk(p);
        Assert.True(SelfStabManager.IsUsed(p.Player.Id));
        Assert.False(stab.IsCastable(p.Player));                        // spent
        Assert.Single(UnityEngine.Object.FindObjectsOfType<BerserkLook>());
    }

    [Fact]
    public void HoldingThroughTheStabTurnsBerserkReleasingEarlyCancelsAndStoppedTimePauses()
    {
        HostPlayer p = Level();
        // timers refers to the slime's own cooldown array, so later reads see live values.
        Fix[] timers = p.Slime.abilityCooldownTimers;
        Hold(p, true);
        // Half the stab time, in frames, with the button still held.
        GameHost.Step(GameHost.Frames(SelfStabTuning.StabTime) / 2);
        Assert.True(SelfStabManager.IsStabbing(p.Player.Id));
        Assert.False(p.Slime.suppressInput);                            // input is held back during the update only
        Hold(p, false);
        GameHost.Step(1);
        Assert.False(SelfStabManager.IsStabbing(p.Player.Id));
        Assert.Equal(SelfStabTuning.Cooldown, Stab(p).GetCooldown());   // the cooldown is given back
        Assert.False(SelfStabManager.IsUsed(p.Player.Id));
        // The cooldown is waited out so the second cast is allowed.
        GameHost.Step(GameHost.Frames(SelfStabTuning.Cooldown));

        // Pointing the next pickup at slot 1 shows that turning berserk moves it to the spent slot
        // 0.
        p.Slime.nextAbiltityToChangeOnPickup = 1;
        Hold(p, true);
        GameHost.Step(1);
        // Dash's timer is set to zero just after the cast, so any cooling during the stab would
        // show.
        timers[1] = Fix.Zero;
        // With time stopped for a full stab time, the stab must not finish. Afterwards it still
        // needs almost the full stab time: it is still stabbing two frames short of it, and
        // berserk two frames later.
        GameTime.timeStopped = true;
        GameHost.Step(GameHost.Frames(SelfStabTuning.StabTime));
        GameTime.timeStopped = false;
        Assert.True(SelfStabManager.IsStabbing(p.Player.Id));
        GameHost.Step(GameHost.Frames(SelfStabTuning.StabTime) - 2);
        Assert.True(SelfStabManager.IsStabbing(p.Player.Id));
        Assert.Equal(Fix.Zero, timers[1]);                              // Dash, used at the cast, does not cool down
        GameHost.Step(2);
        Assert.True(SelfStabManager.IsBerserk(p.Player.Id));
        Assert.True(SelfStabManager.IsUsed(p.Player.Id));
        Assert.True(timers[1] >= (Fix)100000);                          // other cooldowns refilled
        Assert.Equal(0, p.Slime.nextAbiltityToChangeOnPickup);          // the next pickup replaces the spent slot
        Hold(p, false);
        GameHost.Step(1);
        Assert.True(SelfStabManager.IsBerserk(p.Player.Id));            // releasing no longer matters
    }

    [Fact]
    public void BerserkMakesThePlayerFasterHigherAndQuickerToCoolDownFadingThenLimping()
    {
        HostPlayer p = Level(), other = GameHost.Players[1];
        GameHost.GoBerserk(p);
        // Both players push right at full strength, so their speeds can be compared.
        p.Player.Inputs.joystick = other.Player.Inputs.joystick = new Vec2(Fix.One, Fix.Zero);
        // Dash's timer starts at zero so its refill rate over 30 frames can be measured.
        p.Slime.abilityCooldownTimers[1] = Fix.Zero;
        GameHost.Step(30);
        Assert.True(p.Slime.abilityCooldownTimers[1] > (Fix)1.3);       // about 3x faster (1x: 0.5)
        GameHost.Step(30);
        Fix early = p.Body.selfImposedVelocity.x;
        // After 60 frames, the berserk player's speed must be above 1.35 times the base speed of
        // 12.
        Assert.True(early > (Fix)12 * (Fix)1.35, early.ToString());
        Assert.Equal((Fix)12, other.Body.selfImposedVelocity.x);        // a player not berserk is untouched
        Assert.Equal((Fix)12, p.Physics.Speed);                         // restored after every call
        p.Player.Inputs.joystick = Vec2.zero;
        p.Player.Inputs.jumpButton_IS_DOWN = true;
        GameHost.Step(1);
        // One frame of jump must give more than 1.25 times the base jump of 20.
        Assert.True(p.Body.selfImposedVelocity.y > (Fix)20 * (Fix)1.25);
        p.Player.Inputs.jumpButton_IS_DOWN = false;

        // Stops 160 frames before dying begins, then moves left for 60 frames, so the speed is
        // read about 100 frames before dying, when less berserk time is left than earlier.
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime - SelfStabTuning.DyingTime) - 160);
        p.Player.Inputs.joystick = new Vec2(-Fix.One, Fix.Zero);
        GameHost.Step(60);
        Fix late = -p.Body.selfImposedVelocity.x;
        Assert.True(late > (Fix)12 && late < early, late.ToString());    // fades with the time left

        p.Player.Inputs.joystick = Vec2.zero;
        // One more second of standing still carries the player into the dying phase.
        GameHost.Step(GameHost.Frames((Fix)1));                         // dying
        p.Player.Inputs.joystick = new Vec2(-Fix.One, Fix.Zero);
        Assert.True(SelfStabManager.IsDying(p.Player.Id));
        GameHost.Step(30);                                              // before the finale
        Fix limping = -p.Body.selfImposedVelocity.x;
        Assert.True(limping > Fix.Zero && limping < (Fix)6, limping.ToString()); // limps
        p.Player.Inputs.joystick = Vec2.zero;
        p.Player.Inputs.jumpButton_IS_DOWN = true;
        GameHost.Step(5);
        Assert.Equal(Fix.Zero, p.Body.selfImposedVelocity.y);          // cannot jump
        Assert.True(p.Player.Inputs.jumpButton_IS_DOWN);               // the held button is given back
    }

    [Fact]
    public void BuffValuesAreRestoredEvenWhenTheMovementThrows()
    {
        HostPlayer p = Level();
        GameHost.GoBerserk(p);
        // Removing the body and clearing physics.body makes Move and Jump throw. Speed, accel and
        // jumpStrength must still read their base values of 12, 80 and 20, so the raised values
        // are put back even though the call did not finish.
        UnityEngine.Object.DestroyImmediate(p.Body);
        p.Physics.body = null;
        Assert.Throws<NullReferenceException>(() => p.Physics.Move());
        Assert.Throws<NullReferenceException>(() => p.Physics.Jump());
        Assert.Equal((Fix)12, p.Physics.Speed);
        Assert.Equal((Fix)80, p.Physics.accel);
        Assert.Equal((Fix)20, p.Physics.jumpStrength);
    }

    [Fact]
    public void WhenBerserkRunsOutThePlayerDiesOnceEvenInTheRockForm()
    {
        HostPlayer p = Level();
        // The rock sits in slot 2, and its maxDuration of 100 keeps it going past the whole
        // berserk time.
        BounceBall rock = GameHost.Equip<BounceBall>(p, 2);
        rock.maxDuration = (Fix)100;
        GameHost.GoBerserk(p);
        p.Player.Inputs.abilityButton_IS_DOWN[2] = true;
        GameHost.Step(1);
        p.Player.Inputs.abilityButton_IS_DOWN[2] = false;
        Assert.False(p.Slime.gameObject.activeSelf);                    // the rock has taken the slime's place
        // Berserk runs out while the slime is a rock. The rock is ended, and the player dies by
        // killByChain with nobody left alive and no state kept.
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime));
        Assert.False(rock.active);
        Assert.False(p.Player.IsAlive);
        Assert.Equal(CauseOfDeath.killByChain, p.Collision.lastCauseOfDeath);
        Assert.Equal(0, p.Player.playersAndClonesStillAlive);
        Assert.Empty(SelfStabManager.States);

        // A player killed while berserk is dropped at once and not killed again when the time would run out.
        p = Level();
        GameHost.GoBerserk(p);
        // A kill with cause Other. One frame later, the state and the look are gone. Once the
        // berserk time passes, the cause is still Other, so no second kill happened.
        p.Collision.killPlayer(2, false, true, CauseOfDeath.Other);
        GameHost.Step(1);
        Assert.Empty(SelfStabManager.States);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BerserkLook>());
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime));
        Assert.Equal(CauseOfDeath.Other, p.Collision.lastCauseOfDeath);
        Assert.Equal(0, p.Player.playersAndClonesStillAlive);
    }

    [Fact]
    public void ASpentAbilityIsNotDroppedNeverComesReadyAndALevelLoadResetsAll()
    {
        GameHost.LoadPlugin();
        GameHost.Boot();
        // Both players hold the self-stab in slot 1, so each death shows how a spent or unused
        // self-stab is treated.
        GameHost.BuildLevel(new[] { "Dash", SelfStabAbility.AbilityName }, new[] { "Dash", SelfStabAbility.AbilityName });
        HostPlayer p = GameHost.Players[0], other = GameHost.Players[1];
        GameHost.GoBerserk(p, 1);
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime - (Fix)1));
        Assert.True(p.Slime.abilityCooldownTimers[1] < Fix.One);        // held back every update
        // The spent ability's cooldown reads at least 10000, so it never shows as ready.
        Assert.True(p.Slime.abilities[1].GetCooldown() >= (Fix)10000);
        // The last second plus one frame ends berserk, and the player dies.
        GameHost.Step(GameHost.Frames((Fix)1) + 1);
        Assert.False(p.Player.IsAlive);
        Assert.Empty(p.Slime.droppedAbilities);                         // the spent ability stays on the bar
        other.Collision.killPlayer(1, false, true, CauseOfDeath.Other);
        Assert.Single(other.Slime.droppedAbilities);                    // an unused one is dropped as usual

        // A new level clears the used mark, and the self-stab can be cast again.
        GameHost.BuildLevel(new[] { "Dash", SelfStabAbility.AbilityName });
        Assert.False(SelfStabManager.IsUsed(p.Player.Id));
        Assert.True(GameHost.Players[0].Slime.abilities[1].GetComponent<InstantAbility>().IsCastable(GameHost.Players[0].Player));
    }

    private static SpriteRenderer Child(Transform t, string name)
    {
        // Gives the SpriteRenderer of the first child with that exact name, or null when there is
        // none.
        for (int i = 0; i < t.childCount; i++) if (t.GetChild(i).name == name) return t.GetChild(i).GetComponent<SpriteRenderer>();
        return null;
    }

    [Fact]
    public void TheLookFollowsThePlayerAndItsTintIsRestoredWhenTheStabIsCancelledOrThePlayerDies()
    {
        HostPlayer p = Level();
        Material mat = p.Slime.GetPlayerMaterial();
        int main = Shader.PropertyToID("_MainColor");
        // before is the material's main colour, which must return after a cancel and after death.
        Color before = mat.GetColor(main);
        Transform sprite = p.Slime.spriteRen.transform;
        Hold(p, true);
        // After 60 held frames, the knife's x scale has grown above zero.
        GameHost.Step(60);
        Assert.True(Child(sprite, "StabKnife").transform.localScale.x > 0f);   // the knife comes in
        // After 180 held frames in all, the wound shows and the draw sound has played.
        GameHost.Step(120);
        Assert.True(Child(sprite, "Wound").enabled);                         // the blade is in: the wound shows
        Assert.Contains(BloodSounds.Clip(BloodSounds.Kind.Draw), AudioSource.AllPlayed);
        Hold(p, false);
        GameHost.Step(30);                                                   // cancelled: the knife is drawn back
        Assert.Null(Child(sprite, "StabKnife"));
        Assert.Null(Child(sprite, "Wound"));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BerserkLook>());
        Assert.Equal(before, mat.GetColor(main));

        // The cooldown is waited out before going berserk.
        GameHost.Step(GameHost.Frames(SelfStabTuning.Cooldown));
        GameHost.GoBerserk(p);
        p.Player.Inputs.joystick = new Vec2(Fix.One, Fix.Zero);
        GameHost.Step(60);
        BerserkLook look = UnityEngine.Object.FindObjectOfType<BerserkLook>();
        Assert.NotEqual(before, mat.GetColor(main));                         // tinted
        Assert.True(Child(sprite, "BerserkEyes").enabled);
        Assert.True(Child(look.transform, "BerserkAura").color.a > 0f);
        // The look's object must stay centred on the player's body, within 0.01.
        Assert.True((look.transform.position - (Vector3)(Vector2)p.Body.position).magnitude < 0.01f);
        p.Player.Inputs.joystick = Vec2.zero;                                // stays on the ground to melt there
        AudioSource heart = look.GetComponent<AudioSource>();
        Assert.True(heart.loop && heart.isPlaying);
        Assert.EndsWith("StabHeart", heart.clip.name);                   // no WAV file: synthesized
        float pitch = heart.pitch;
        // Steps to the start of dying; the heartbeat pitch must be higher than it was at 60 frames
        // in.
        GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime - SelfStabTuning.DyingTime));
        Assert.True(heart.pitch > pitch);                                    // beats faster as time runs out
        GameHost.Ground.transform.localScale = new Vector3(2f, 2f, 1f);      // the pool keeps its own size on a scaled ground
        GameHost.Step(GameHost.Frames(SelfStabTuning.DyingTime));
        Assert.False(p.Player.IsAlive);
        MeltPool pool = look.DebugMeltPool;
        // The pool's world width is lossyScale.x times the splat sprite's unscaled width. It must
        // equal the pool's Width to three decimals, so the ground's scale of 2 does not carry into
        // it.
        Assert.Equal(pool.Width, Child(pool.transform, "Pool").transform.lossyScale.x * BloodArt.Splat.bounds.size.x, 3);
        Assert.Equal(before, mat.GetColor(main));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BerserkLook>());
    }

    [Fact]
    public void SoundsAreReadFromWavFilesInTheSoundsFolderAndOthersAreSynthesized()
    {
        GameHost.LoadPlugin();
        string dir = MiraVia.Plugin.PluginDir, temp = Directory.CreateTempSubdirectory().FullName;
        try
        {
            MiraVia.Plugin.PluginDir = temp;
            Directory.CreateDirectory(Path.Combine(temp, "sounds"));
            // The 16-bit file must be used: the clip name ends with the file name, and the clip
            // has 8000 samples, one second at 8000 Hz.
            File.WriteAllBytes(Path.Combine(temp, "sounds", "kalp_atisi.wav"), Wav(16, 8000));
            File.WriteAllBytes(Path.Combine(temp, "sounds", "kanama.wav"), Wav(8, 8000));   // only 16-bit is read
            ReloadSounds();
            HostPlayer p = Level();
            GameHost.GoBerserk(p);
            GameHost.Step(5);
            AudioSource heart = UnityEngine.Object.FindObjectOfType<BerserkLook>().GetComponent<AudioSource>();
            Assert.EndsWith("_kalp_atisi.wav", heart.clip.name);
            Assert.Equal(8000, heart.clip.samples);
            // Because the 8-bit file is skipped, the Bleed clip keeps its synthesized name.
            Assert.EndsWith("StabSquelch28", BloodSounds.Clip(BloodSounds.Kind.Bleed).name);
        }
        finally { MiraVia.Plugin.PluginDir = dir; Directory.Delete(temp, true); ReloadSounds(); }
    }

    // The clips are made once per process, with the sound sources; emptied and with the sources gone (as a full
    // unload would leave them), they are made again from the sounds folder.
    private static void ReloadSounds()
    {
        // Empties the private static dictionaries clips and basePitch through reflection. If
        // either field is missing, GetField returns null and this line throws.
        foreach (string field in new[] { "clips", "basePitch" })
            ((System.Collections.IDictionary)typeof(BloodSounds).GetField(field, System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        // Destroys the sound-source objects, found by their name suffix, so they are made again
        // with the new clips.
        foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            if (source.gameObject.name.EndsWith("_BloodSounds")) UnityEngine.Object.DestroyImmediate(source.gameObject);
    }

    // A one-second mono PCM WAV of a 440 Hz tone.
    private static byte[] Wav(short bits, int rate)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // Data size for one second of mono audio: rate times bits / 8, for example 8000 * 16 / 8 =
        // 16000 bytes.
        int bytes = rate * bits / 8;
        // The RIFF size counts everything after its first 8 bytes: the 36 header bytes that follow
        // plus the data.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + bytes); w.Write("WAVEfmt "u8.ToArray());
        // fmt chunk: size 16, format 1 (PCM), 1 channel, sample rate, byte rate, block align, bits
        // per sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * bits / 8); w.Write((short)(bits / 8)); w.Write(bits);
        w.Write("data"u8.ToArray()); w.Write(bytes);
        for (int i = 0; i < rate; i++)
        {
            // A half-amplitude 440 Hz sine. It is written as signed samples scaled by 32767 for
            // 16-bit, or as unsigned samples around 128 for 8-bit.
            double v = Math.Sin(i * 2 * Math.PI * 440 / rate) * 0.5;
            if (bits == 16) w.Write((short)(v * 32767)); else w.Write((byte)(128 + v * 127));
        }
        return ms.ToArray();
    }
}
