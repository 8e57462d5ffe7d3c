/*
 * Adds a pulsing red tint, a glow sprite and blood drips to a thrown item, and provides a one-shot
 * burst for cluster scatters. Attach adds the component once, Start builds the glow child and
 * recolours a mine's light, and LateUpdate animates tint and glow every frame while spawning drips
 * on a random timer, with embers only for non-mines.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class BloodMineLook : MonoBehaviour
    {
        private SpriteRenderer ren;
        private SpriteRenderer glow;
        private Color baseColor;
        private bool mini;
        private bool mine;
        private float t;
        private float dripTimer;

        public static void Attach(GameObject go, bool mini, bool mine)
        {
            // Null or already decorated objects are left alone, so repeated Attach calls never
            // stack glows.
            if (go == null || go.GetComponent<BloodMineLook>() != null) return;

            BloodMineLook look = go.AddComponent<BloodMineLook>();
            look.mini = mini;
            look.mine = mine;
        }

        private void Start()
        {
            ren = GetComponent<SpriteRenderer>();
            // Without a SpriteRenderer no glow is built and LateUpdate does nothing.
            if (ren == null) return;
            // The colour is captured once so the tint multiplies the original colour instead of
            // compounding every frame.
            baseColor = ren.color;

            Mine mineItem = GetComponent<Mine>();
            if (mineItem != null && mineItem.Light != null)
                mineItem.Light.color = new Color(1f, 0.1f, 0.2f, mineItem.Light.color.a);

            GameObject glowObject = new GameObject("BloodItemGlow");
            glowObject.transform.SetParent(transform, false);
            glow = glowObject.AddComponent<SpriteRenderer>();
            glow.sprite = IceArt.Glow;
            glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            glow.sortingLayerID = ren.sortingLayerID;
            // Sorting one step below the item draws the glow behind it.
            glow.sortingOrder = ren.sortingOrder - 1;
        }

        private void LateUpdate()
        {
            if (ren == null) return;

            t += Time.deltaTime;
            // The pulse swings between 0 and 1, faster for mini items.
            float speed = mini ? 14f : 8f;
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * speed);
            Color tint = Color.Lerp(new Color(0.8f, 0.25f, 0.3f, 1f), new Color(1f, 0.45f, 0.5f, 1f), pulse);
            ren.color = new Color(baseColor.r * tint.r, baseColor.g * tint.g, baseColor.b * tint.b, baseColor.a);

            Vector3 size = ren.bounds.size;
            // The glow aims for 2.2–2.7 times the item's larger side in world units, divided by
            // the glow sprite's width and the parent's x scale because it is a child; with an item
            // 1 wide, a sprite 2 wide, scale 1 and pulse 0, the result is 1.1.
            float glowScale = Mathf.Max(size.x, size.y) * (2.2f + 0.5f * pulse) / IceArt.Glow.bounds.size.x
                / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            glow.transform.localScale = new Vector3(glowScale, glowScale, 1f);
            glow.color = new Color(1f, 0.08f, 0.25f, (mini ? 0.45f : 0.35f) + 0.3f * pulse);

            dripTimer -= Time.deltaTime;
            if (dripTimer > 0f) return;

            // The next drip comes 0.15–0.3 s later, or 1.5 times that for mini items.
            dripTimer = VisualRandom.Range(0.15f, 0.3f) * (mini ? 1.5f : 1f);
            Bounds bounds = ren.bounds;
            Vector3 dripPos = new Vector3(bounds.center.x + VisualRandom.Range(-0.3f, 0.3f) * bounds.extents.x, bounds.min.y + bounds.size.y * 0.2f, 0f);
            BloodFx.Drip(dripPos, ren.sortingLayerID, ren.sortingOrder + 1, mini ? 0.18f : 0.26f);

            if (!mine && VisualRandom.Range(0f, 1f) < 0.5f)
            {
                Vector2 velocity = Vector2.up * VisualRandom.Range(2f, 4f) + VisualRandom.InsideUnitCircle();
                BloodFx.Ember(new Vector3(bounds.center.x, bounds.max.y, 0f), velocity, ren.sortingLayerID, ren.sortingOrder + 1);
            }
        }
    }

    internal static class BloodClusterFx
    {
        /// <summary>
        /// Plays a ring, six drifting puffs and a pop whose last argument is 0.8 for mines and 1.1
        /// otherwise.
        /// </summary>
        public static void Scatter(Vector2 pos, bool mines)
        {
            int layer = BloodFx.EffectLayer;
            BloodFx.Ring(pos, 0.5f, 7f, new Color(1f, 0.2f, 0.35f, 0.95f), layer, 31, 0.3f);

            for (int i = 0; i < 6; i++)
            {
                Vector3 at = (Vector3)pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.5f);
                Debris puff = Debris.Spawn(BloodArt.Puff, at, VisualRandom.Range(0.5f, 0.9f), new Color(0.7f, 0.15f, 0.25f, 0.85f), layer, 30);
                puff.Velocity = VisualRandom.InsideUnitCircle() * 4f;
                puff.Drag = 3f;
                puff.Growth = 1.5f;
                puff.MaxLife = 0.5f;
                puff.Spin = VisualRandom.Range(-90f, 90f);
            }

            BloodSounds.Play(BloodSounds.Kind.Pop, 1f, mines ? 0.8f : 1.1f);
        }
    }
}
