/*
 * Lifts the sprites of projectiles and items that are passing through a platform hole so they draw
 * above that hole's overlay, and puts them back afterwards. Each LateUpdate scans the
 * deterministic physics boxes and circles on the "Projectile" and "item" layers. For each one
 * whose center BeamPierce.ThroughHoleAt resolves to a tunnel with PlatformHoles data, its child
 * SpriteRenderers are moved to the overlay layer. The original layer and order go into `raised`,
 * and any renderer not seen in the current frame gets them back. When BeamPierce.AnyThrough is
 * false, every raised renderer is restored at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab {
    // Tunelden gecen mermi ve esyalarin sprite'larini platform katmaninin ustune yukseltir. Degisiklik yalnizca
    // sorting; her sey eski haline doner.
    internal sealed class HolePassVisuals : MonoBehaviour {
        /// <summary>
        /// The single live instance. OnDestroy clears it so that a later Ensure call builds a new
        /// one.
        /// </summary>
        private static HolePassVisuals instance;

        public static void Ensure() {
            if (instance != null) return;
            instance = new GameObject("MitarelMod_HolePassVisuals").AddComponent<HolePassVisuals>();
        }

        private void LateUpdate() {
            // Restores everything and skips the scan while nothing passes through, so no renderer
            // stays lifted once the last pass ends.
            if (!BeamPierce.AnyThrough) {
                if (raised.Count > 0) RestoreAll();
                return;
            }
            var phys = DetPhysics.Get();
            if (phys == null) return;
            // -2 means "not looked up yet". NameToLayer returns -1 for an unknown name, so the
            // sentinel cannot clash with a real result, and the lookup runs only once.
            if (projectile == -2) {
                projectile = LayerMask.NameToLayer("Projectile");
                item = LayerMask.NameToLayer("item");
            }

            // `seen` is rebuilt every frame. Any renderer still in `raised` but missing from it is
            // restored below.
            seen.Clear();
            var boxes = phys.boxes;
            for (int i = 0; i < boxes.Length; i++) {
                int layer = boxes.colliders[i].layer;
                if (layer == projectile || layer == item) Check(boxes.colliders[i].center, boxes.physicsParents[i].fixTrans);
            }
            var circles = phys.circles;
            for (int i = 0; i < circles.Length; i++) {
                int layer = circles.colliders[i].layer;
                if (layer == projectile || layer == item) Check(circles.colliders[i].center, circles.physicsParents[i].fixTrans);
            }

            drop.Clear();
            // Keys are copied into `drop` first because Restore removes entries from `raised`, and
            // removing from a Dictionary while enumerating it throws.
            foreach (var kv in raised) if (!seen.Contains(kv.Key)) drop.Add(kv.Key);
            foreach (var r in drop) Restore(r);
        }

        private void Check(Vec2 center, FixTransform ft) {
            if (ft == null || ft.IsDestroyed) return;
            var tunnel = BeamPierce.ThroughHoleAt(null, center);
            if (tunnel == null) return;
            var holes = PlatformHoles.Find(tunnel.Platform);
            if (holes == null) return;
            // SortKey folds a sorting layer and order into one comparable long. `limit` is where
            // the hole's overlay sits.
            long limit = PlatformHoles.SortKey(holes.OverlayLayer, holes.OverlayOrder);
            foreach (var r in ft.GetComponentsInChildren<SpriteRenderer>()) {
                if (r == null) continue;
                // Marked seen before the other checks, so a renderer that is already raised stays
                // raised while it remains in the hole.
                seen.Add(r);
                if (raised.ContainsKey(r)) continue;
                // A renderer that already draws above the overlay is never saved or changed, so
                // Restore has nothing to undo for it.
                if (PlatformHoles.SortKey(r.sortingLayerID, r.sortingOrder) > limit) continue;
                raised[r] = new Saved { Layer = r.sortingLayerID, Order = r.sortingOrder };
                r.sortingLayerID = holes.OverlayLayer;
                // Two orders above the overlay. For example, an overlay order of 5 puts the
                // renderer at 7 on the overlay's layer.
                r.sortingOrder = holes.OverlayOrder + 2;
                // A lifetime count of raises that is never reset. RaisedNow gives the count
                // currently held.
                RaisedTotal++;
            }
        }

        private void Restore(SpriteRenderer r) {
            // A destroyed renderer compares equal to null in Unity, so it is not touched, but its
            // entry is still removed.
            if (raised.TryGetValue(r, out var s) && r != null) {
                r.sortingLayerID = s.Layer;
                r.sortingOrder = s.Order;
            }
            raised.Remove(r);
        }

        private void RestoreAll() {
            drop.Clear();
            // Copies the keys for the same reason as in LateUpdate: Restore mutates `raised`.
            drop.AddRange(raised.Keys);
            foreach (var r in drop) Restore(r);
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        private readonly Dictionary<SpriteRenderer, Saved> raised = new Dictionary<SpriteRenderer, Saved>();
        private readonly HashSet<SpriteRenderer> seen = new HashSet<SpriteRenderer>();
        private readonly List<SpriteRenderer> drop = new List<SpriteRenderer>();
        private struct Saved { public int Layer; public int Order; }

        private int projectile = -2;
        private int item;
        internal static int RaisedTotal;
        internal static int RaisedNow => instance != null ? instance.raised.Count : 0;
    }
}
