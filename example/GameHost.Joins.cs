// The host's part for the joined pieces: game abilities wired as the game wires them, and the optional freeze-ray
// plug-in, loaded as the loader loads a soft dependency (before the plug-in that names it).
using System;
using System.IO;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static partial class GameHost
    {
        /// <summary>Adds a game ability to the main list (after Boot): a prefab with a FixTransform and T, built further by build.</summary>
        public static T AddAbility<T>(string name, Action<GameObject, T> build = null) where T : AbilityMonoBehaviour
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.AddComponent<FixTransform>();
            var ability = go.AddComponent<T>();
            build?.Invoke(go, ability);
            Abilities.sprites.Add(new NamedSprite(name, BlankSprite(new Color(0.8f, 0.3f, 0.3f), 64), go, false));
            return ability;
        }

        /// <summary>A body prefab (an arrow, a grenade): FixTransform, BoplBody, Item and a small circle collider on layer.</summary>
        public static BoplBody BodyPrefab(string name, string layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.layer = LayerMask.NameToLayer(layer);
            go.AddComponent<FixTransform>();
            go.AddComponent<Item>();
            go.AddComponent<DPhysicsCircle>().startRadius = (Fix)0.25;
            return go.AddComponent<BoplBody>();
        }

        /// <summary>The grenade thrower, whose grenade's explosion the game's other explosions are made from.</summary>
        public static ThrowItem2 AddGrenade()
        {
            var blast = new GameObject("Explosion");
            blast.transform.SetParent(prefabRoot.transform, false);
            blast.layer = LayerMask.NameToLayer("Explosion");
            blast.AddComponent<FixTransform>();
            blast.AddComponent<DPhysicsCircle>().startRadius = Fix.One;
            var grenade = BodyPrefab("Grenade", "item");
            grenade.gameObject.AddComponent<GrenadeExplode>().explosion = blast.AddComponent<Explosion>();
            return AddAbility<ThrowItem2>("Grenade", (go, thrower) => thrower.ItemPrefab = grenade);
        }

        /// <summary>The ability in the slot, as an object of the level of its own (it takes the slime's place when cast).</summary>
        public static T OwnAbility<T>(HostPlayer p, int slot) where T : AbilityMonoBehaviour
        {
            var ability = (T)p.Slime.abilities[slot];
            ability.transform.SetParent(null, true);
            return ability;
        }

        /// <summary>The teleport (an InstantAbility with a Teleport, and an indicator prefab) added to the main list.</summary>
        public static InstantAbility AddTeleport()
        {
            var indicator = new GameObject("TeleportIndicator");
            indicator.transform.SetParent(prefabRoot.transform, false);
            indicator.AddComponent<FixTransform>();
            var prefab = indicator.AddComponent<TeleportIndicator>();
            return AddAbility<InstantAbility>("Teleport", (go, ability) => go.AddComponent<Teleport>().indicatorPrefab = prefab);
        }

        /// <summary>As the game wires a spawned teleport: its InstantAbility runs the Teleport's CastAbility on cast.</summary>
        public static Teleport WireTeleport(HostPlayer p, int slot)
        {
            var ability = (InstantAbility)p.Slime.abilities[slot];
            var teleport = ability.GetComponent<Teleport>();
            teleport.instantAbility = ability;
            ability.funcOnEnter = new UnityEngine.Events.UnityEvent();
            ability.funcOnEnter.AddListener(teleport.CastAbility);
            return teleport;
        }

        /// <summary>As a player does: presses the slot's button for one frame.</summary>
        public static void Cast(HostPlayer p, int slot)
        {
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = true;
            Step(1);
            p.Player.Inputs.abilityButton_IS_DOWN[slot] = false;
        }

        /// <summary>As the loader does with a soft dependency: the freeze-ray plug-in (its stand-in) is loaded before
        /// LoadPlugin. Only a run that wants it present calls this; once loaded it stays for the process.</summary>
        public static Assembly LoadFreezeRay() => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FreezeRay", "FreezeRay.dll"));

        /// <summary>Fires the freeze ray from origin along dir (the freeze-ray plug-in's FreezeRayGun.Shoot).</summary>
        public static void ShootFreezeRay(Vec2 origin, Vec2 dir)
            => Updater.Invoke(MiraVia.Abilities.SelfStab.FreezeBridge.FindType("FreezeRayGun").GetMethod("Shoot"), null, new object[] { origin, dir });

        /// <summary>A round with the freeze-ray plug-in present (run in a process of its own: "Example --freeze-ray"):
        /// freezes a stabbing and a berserk player, hits a melting glacier, a plain ice platform and a space platform,
        /// and prints what it measured as name=value lines.</summary>
        public static void FreezeRayRound()
        {
            LoadFreezeRay();
            LoadPlugin();
            Boot();
            AddGrenade();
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

            var glacier = Platform(new Vec2((Fix)(-20), (Fix)10), new Vec2((Fix)2, Fix.Half));
            var ice = Platform(new Vec2((Fix)(-30), (Fix)10), new Vec2((Fix)2, Fix.Half));
            glacier.platformType = ice.platformType = PlatformType.Ice;
            MiraVia.Abilities.SelfStab.GlacierMelt.BeamHit(glacier, glacier.rr.position, Vec2.down);
            Step(30);
            Fix melted = glacier.rr.Scale;
            ShootFreezeRay(new Vec2((Fix)(-20), (Fix)20), Vec2.down);
            ShootFreezeRay(new Vec2((Fix)(-30), (Fix)20), Vec2.down);
            Print("glacierMelted", melted < Fix.One);
            Print("glacierRegrown", glacier.rr.Scale > melted);
            Print("glacierIced", IsTemporarilyIced(glacier));
            Print("plainIceIced", IsTemporarilyIced(ice));

            var space = Platform(new Vec2((Fix)30, (Fix)10), new Vec2((Fix)2, Fix.Half));
            space.platformType = PlatformType.space;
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
