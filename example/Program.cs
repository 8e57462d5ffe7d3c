// The start: loads the plug-in as BepInEx does, boots the game's ability lists and grid, and plays one round.
using System;
using BoplFixedMath;
using Example;
using MiraVia.Abilities.SelfStab;

// "--freeze-ray": a round with the optional freeze-ray plug-in present, loaded first as the loader would.
if (args.Length > 0 && args[0] == "--freeze-ray") { GameHost.FreezeRayRound(); return; }
GameHost.LoadPlugin();
// Success is judged only by whether the load log contains this exact marker text, so a failure
// logged in other words still prints the success line.
Console.WriteLine(GameHost.LoadLog.Contains("Patch uygulanamadi") ? "Some patches failed to apply" : "Every patch class applied");
GameHost.Boot(fillerAbilities: 52);
var grid = GameHost.BuildGrid();

foreach (var list in new[] { GameHost.Abilities, GameHost.DemoAbilities })
    Console.WriteLine($"List '{list.name}': " + string.Join(", ", list.sprites.ConvertAll(s => s.name)));
Console.WriteLine($"Grid: {grid.grid.Length} entries in {grid.rows} rows, scrolling: {grid.GetComponent<MiraVia.UI.AbilityGridScroll>() != null}");
Console.WriteLine("Name in Turkish: " + LocalizationTable.GetText(SelfStabAbility.AbilityName, Language.Turkish));
Console.WriteLine("Name in English: " + LocalizationTable.GetText(SelfStabAbility.AbilityName, Language.English));

// The prints below rely on this order: button 0 casts SelfStabAbility.AbilityName and cooldown
// slot 1 is shown as Dash, so reordering the first array changes what those lines report.
GameHost.BuildLevel(new[] { SelfStabAbility.AbilityName, "Dash" }, new[] { "Dash" });
var p = GameHost.Players[0];
int id = p.Player.Id;
// Elapsed time is the simulation tick count times the fixed time step, computed in Fix and only
// then turned into a float for display.
void Show(string what) => Console.WriteLine(
    $"[{(float)((Fix)Updater.SimulationTicks * GameTime.FixedTimeStep),5:0.00}s] {what}: stabbing={SelfStabManager.IsStabbing(id)} " +
    $"berserk={SelfStabManager.IsBerserk(id)} used={SelfStabManager.IsUsed(id)} speed x{(float)SelfStabManager.SpeedFactor(id):0.00} " +
    $"jump x{(float)SelfStabManager.JumpFactor(id):0.00} cooldowns x{(float)SelfStabManager.CooldownFactor(id):0.00} " +
    $"Dash timer={(float)p.Slime.abilityCooldownTimers[1]:0.##} alive={p.Player.IsAlive}");

GameHost.Step(30);
p.Slime.abilityCooldownTimers[1] = Fix.Zero;
Show("Round starts, Dash just used");
// The button stays down through every following Step until it is set back to false after the stab
// time has passed.
p.Player.Inputs.abilityButton_IS_DOWN[0] = true;
GameHost.Step(1);
Show($"Player 1 casts {SelfStabAbility.AbilityName} and holds the button");
GameHost.Step(GameHost.Frames(SelfStabTuning.StabTime));
Show("The stab is through: berserk");
p.Player.Inputs.abilityButton_IS_DOWN[0] = false;
// Stepping BerserkTime minus DyingTime after the stab leaves DyingTime of berserk, so this print
// lands where the dying phase begins.
GameHost.Step(GameHost.Frames(SelfStabTuning.BerserkTime - SelfStabTuning.DyingTime));
Show("Berserk runs down: dying");
// This steps one frame more than DyingTime so that the last print comes after the berserk time,
// not on its final frame.
GameHost.Step(GameHost.Frames(SelfStabTuning.DyingTime) + 1);
Show("Berserk ran out");
