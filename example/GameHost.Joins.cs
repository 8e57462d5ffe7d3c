// The host's part for the joined pieces: game abilities wired as the game wires them, and the optional freeze-ray
// plug-in, loaded as the loader loads a soft dependency (before the plug-in that names it).
using System;
using System.IO;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>Adds a game ability to the main list (after Boot): a prefab with a FixTransform and T, built further by build.</summary>
        public static T AddAbility<T>(string name, Action<GameObject, T> build = null) where T : AbilityMonoBehaviour
        {
            var go = Prefab(name);
            var ability = go.AddComponent<T>();
            build?.Invoke(go, ability);
            Abilities.sprites.Add(new NamedSprite(name, BlankSprite(new Color(0.8f, 0.3f, 0.3f), 64), go, false));
            return ability;
        }

        /// <summary>The ability in the slot, as an object of the level of its own (it takes the slime's place when cast).</summary>
        public static T OwnAbility<T>(HostPlayer p, int slot) where T : AbilityMonoBehaviour
        {
            var ability = (T)p.Slime.abilities[slot];
            ability.transform.SetParent(null, true);
            return ability;
        }

        /// <summary>As a player does: presses the slot's button for one frame (let go even when the frame throws).</summary>
        public static void Cast(HostPlayer p, int slot)
        {
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = true;
            try { Step(1); }
            finally { p.Player.Inputs.abilityButton_IS_DOWN[slot] = false; }
        }

        /// <summary>As the loader does with a soft dependency: the freeze-ray plug-in (its stand-in) is loaded before
        /// LoadPlugin. Only a run that wants it present calls this; once loaded it stays for the process.</summary>
        public static Assembly LoadFreezeRay() => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FreezeRay", "FreezeRay.dll"));

        /// <summary>Fires the freeze ray from origin along dir (the freeze-ray plug-in's FreezeRayGun.Shoot).</summary>
        public static void ShootFreezeRay(Vec2 origin, Vec2 dir)
            => Updater.Invoke(MiraVia.Abilities.SelfStab.FreezeBridge.FindType("FreezeRayGun").GetMethod("Shoot"), null, new object[] { origin, dir });

        /// <summary>A round with the freeze-ray plug-in present (run in a process of its own: "Example --freeze-ray"):
        /// freezes a stabbing and a berserk player, hits a glacier the berserk player's beam melted, a plain ice platform and a space platform,
        /// and prints what it measured as name=value lines.</summary>
        public static void FreezeRayRound()
        {
            LoadFreezeRay();
            LoadPlugin();
            Boot();
            AddThrowers();
            BuildLevel(new[] { MiraVia.Abilities.SelfStab.SelfStabAbility.AbilityName }, new[] { MiraVia.Abilities.SelfStab.SelfStabAbility.AbilityName });
            HostPlayer stabber = Players[0], berserker = Players[1];
            GoBerserk(berserker);
            stabber.Player.Inputs.abilityButton_IS_DOWN[0] = true;
            Step(2);
            var stab = MiraVia.Abilities.SelfStab.SelfStabManager.Find(stabber.Player.Id);
            ShootFreezeRay(new Vec2((Fix)(-10), Fix.Zero), Vec2.right);
            ShootFreezeRay(new Vec2((Fix)10, Fix.Zero), Vec2.left);
            Fix stabTime = stab.StabTime, remaining = MiraVia.Abilities.SelfStab.SelfStabManager.Remaining(berserker.Player.Id);
            Step(10);
            Print("frozen", MiraVia.Abilities.SelfStab.FreezeBridge.IsPlayerFrozen(stabber.Player.Id) && MiraVia.Abilities.SelfStab.FreezeBridge.IsPlayerFrozen(berserker.Player.Id));
            Print("stabPausedWhileFrozen", stab.StabTime == stabTime);
            Print("berserkPausedWhileFrozen", MiraVia.Abilities.SelfStab.SelfStabManager.Remaining(berserker.Player.Id) == remaining);
            Step(Frames((Fix)2L));
            remaining = MiraVia.Abilities.SelfStab.SelfStabManager.Remaining(berserker.Player.Id);
            Step(10);
            Print("berserkRunsWhenThawed", MiraVia.Abilities.SelfStab.SelfStabManager.Remaining(berserker.Player.Id) < remaining);

            // The berserk player's beam melts the ice platform above it; the beam is over before the freeze ray hits.
            var glacier = Platform(new Vec2((Fix)2, (Fix)4), new Vec2((Fix)2, Fix.Half), PlatformType.Ice);
            var ice = Platform(new Vec2((Fix)(-30), (Fix)10), new Vec2((Fix)2, Fix.Half), PlatformType.Ice);
            var beam = Equip<Beam>(berserker, 1);
            Fire(berserker, 1, Vec2.up, 1);
            Step(Frames(beam.maxTime * MiraVia.Abilities.SelfStab.SelfStabTuning.BeamTime) + 1);
            Fix melted = glacier.rr.Scale;
            ShootFreezeRay(new Vec2((Fix)2, (Fix)20), Vec2.down);
            ShootFreezeRay(new Vec2((Fix)(-30), (Fix)20), Vec2.down);
            Print("glacierMelted", melted < Fix.One);
            Print("glacierRegrown", glacier.rr.Scale > melted);
            Print("glacierIced", IsTemporarilyIced(glacier));
            Print("plainIceIced", IsTemporarilyIced(ice));

            var space = Platform(new Vec2((Fix)30, (Fix)10), new Vec2((Fix)2, Fix.Half), PlatformType.space);
            int booms = MiraVia.Shared.SpaceTrash.DebugExplosions;
            ShootFreezeRay(new Vec2((Fix)30, (Fix)20), Vec2.down);
            Print("spaceGlitching", MiraVia.Shared.SpaceTrash.Find(space)?.Mode == MiraVia.Shared.SpaceTrash.Mode.Glitch);
            Step(Frames(MiraVia.Shared.SpaceTrash.GlitchBoom1));
            Print("spaceSmallBoom", MiraVia.Shared.SpaceTrash.DebugExplosions - booms);
            Step(Frames(MiraVia.Shared.SpaceTrash.GlitchBoom2 - MiraVia.Shared.SpaceTrash.GlitchBoom1));
            Print("spaceBlownUp", !space.gameObject.activeInHierarchy);
        }

        private static bool IsTemporarilyIced(StickyRoundedRectangle p) => MiraVia.Abilities.SelfStab.FreezeBridge.IsTemporarilyIced(p);

        private static void Print(string name, object value) => Console.WriteLine(name + "=" + value);
    }
}
