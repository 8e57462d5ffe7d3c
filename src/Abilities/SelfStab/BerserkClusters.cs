using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// After a blood-marked mine or grenade goes off, a short delay later a few mini ones of the
    /// same kind burst out of the spot. Runs in the simulation tick with fixed angles, so every
    /// client spawns the same items.
    /// </summary>
    internal static class BerserkClusters
    {
        private sealed class Pending
        {
            public bool Mines;
            public Vec2 Pos;
            public int Owner;
            public Fix Scale;
            public Fix Left;
        }

        private const int Count = 3;
        private static readonly Fix Delay = (Fix)0.3;
        private static readonly Fix MiniScale = (Fix)0.6;
        private static readonly Fix Spread = (Fix)0.5;
        private static readonly Fix Speed = (Fix)8L;

        private static readonly List<Pending> pending = new List<Pending>();

        public static void Schedule(bool mines, Vec2 pos, int owner, Fix scale)
        {
            pending.Add(new Pending { Mines = mines, Pos = pos, Owner = owner, Scale = scale, Left = Delay });
        }

        public static void Tick(Fix dt)
        {
            // Backwards, so removing a due one (or a spawn that schedules again) keeps the rest in place.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                p.Left -= dt;
                if (p.Left > Fix.Zero) continue;
                pending.RemoveAt(i);
                Spawn(p);
            }
        }

        public static void ResetAll()
        {
            pending.Clear();
        }

        private static void Spawn(Pending p)
        {
            BoplBody prefab = p.Mines ? BerserkPrefabs.Mine : BerserkPrefabs.Grenade;
            if (prefab == null) return;
            for (int i = 0; i < Count; i++)
            {
                // Fanned upward at 45, 90 and 135 degrees.
                Vec2 dir = new Vec2(Fix.PiTimes2 / (Fix)8L * (Fix)(long)(i + 1));
                BoplBody body = FixTransform.InstantiateFixed(prefab, p.Pos + dir * (Spread * p.Scale));
                body.Scale = p.Scale * MiniScale;
                body.StartVelocity = dir * (Speed * p.Scale);
                Item item = body.GetComponent<Item>();
                if (item != null) item.OwnerId = p.Owner;
                // Mini marks never cluster again.
                body.gameObject.AddComponent<BloodItemMark>().Mini = true;
                BloodMineLook.Attach(body.gameObject, true, p.Mines);
            }
            BloodClusterFx.Scatter((Vector2)p.Pos, p.Mines);
        }
    }
}
