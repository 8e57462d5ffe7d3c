using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    internal static class BloodSpikeCarry
    {
        // The held spike shows the blade it will be cast with, plus a thorn and a dark gash on each
        // side, sprouting from the blade's base.
        public static void ShowInHands(SpriteRenderer dummy, CarriedBranches carried)
        {
            // Needs the art child at index 0; with no child or no sprite the hold shows nothing
            // extra and nothing is added to the carried list.
            if (dummy == null || dummy.transform.childCount == 0) return;
            var art = dummy.transform.GetChild(0);
            var ren = art.GetComponent<SpriteRenderer>();
            if (ren == null || ren.sprite == null) return;
            var sprite = ren.sprite;
            // Read from the original sprite before it is swapped, so every placement below is
            // measured in the original's local units.
            float halfH = sprite.bounds.extents.y;

            var blade = SeppukuSpikeArt.Blade(sprite);
            if (blade != null)
            {
                ren.sprite = blade;
                ren.sharedMaterial = IceArt.DefaultSpriteMaterial;
                ren.color = Color.white;
            }

            var b = sprite.bounds;
            float halfW = b.extents.x;
            // BaseAlong scales the half-height down from the centre; if it were 0.5 with extents.y
            // 1, the base sits at -0.5.
            float baseY = -halfH * (float)BranchSpike.BaseAlong; // the blade's end, where the forms sprout
            // Turns that height into 0..1 up the sprite for BladeHalfWidth; the Max guards a
            // zero-height sprite.
            float baseV = Mathf.Clamp01((baseY - b.min.y) / Mathf.Max(0.0001f, b.size.y)); // that height across the blade
            float scale = (float)SelfStabTuning.SpikeBranchScale;

            for (int side = -1; side <= 1; side += 2)
            {
                // The thorn, drawn behind the blade, angled the way it is cast.
                var thorn = new GameObject("CarriedBranch");
                thorn.transform.SetParent(art, false);
                var tren = thorn.AddComponent<SpriteRenderer>();
                // Falls back to the original sprite when no thorn art is returned, so a thorn is
                // always drawn.
                tren.sprite = SeppukuSpikeArt.Thorn(sprite) ?? sprite;
                tren.sharedMaterial = IceArt.DefaultSpriteMaterial;
                tren.color = Color.white;
                tren.flipX = side < 0;
                tren.sortingLayerID = ren.sortingLayerID;
                // Two orders below the blade, and the gash two above, leaving room between the
                // layers.
                tren.sortingOrder = ren.sortingOrder - 2;
                float angle = (float)SelfStabTuning.SpikeBranchAngle * Mathf.Deg2Rad * side;
                thorn.transform.localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg);
                thorn.transform.localScale = Vector3.one * scale;
                // Shifting by the scaled half-height along the rotated axis puts the thorn's end
                // at the seam rather than its centre.
                float along = halfH * scale; // from the seam, up the thorn's own axis
                thorn.transform.localPosition = new Vector3(Mathf.Sin(angle) * along,
                    baseY - Mathf.Cos(angle) * along, 0f);
                // Registered so the carried set owns these objects along with the rest of the
                // hold.
                carried.Dummies.Add(thorn);

                // The dark gash, drawn over the blade's edge where the thorn meets it.
                var gash = new GameObject("CarriedRupture");
                gash.transform.SetParent(art, false);
                var gren = gash.AddComponent<SpriteRenderer>();
                gren.sprite = SeppukuSpikeArt.Gash;
                gren.sharedMaterial = IceArt.DefaultSpriteMaterial;
                gren.sortingLayerID = ren.sortingLayerID;
                gren.sortingOrder = ren.sortingOrder + 2;
                float edgeX = SeppukuSpikeArt.BladeHalfWidth(baseV) * halfW;
                // Slides down from the base to where the angled thorn crosses the blade edge; the
                // 0.05 floor keeps a near-zero angle from sending it off to infinity.
                float edgeY = baseY - edgeX / Mathf.Max(0.05f, Mathf.Tan(Mathf.Abs(angle)));
                gash.transform.localPosition = new Vector3(side * edgeX, edgeY, 0f);
                gash.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                float len = b.size.x * scale * 1.25f;
                gash.transform.localScale = new Vector3(len, len, 1f);
                carried.Dummies.Add(gash);
            }
        }
    }
}
