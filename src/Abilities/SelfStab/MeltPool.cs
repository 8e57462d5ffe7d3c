/*
 * Draws a puddle on the ground below a point, which widens toward a target width and later fades
 * out. Create looks for ground just above and below the feet and returns null if it finds none or
 * if BloodStain.Resizable accepts the surface. Otherwise it builds a pool sprite and a shine
 * sprite as children, tilted to the surface normal. Callers widen it with Grow and end it with
 * Finish. Update eases the shown width and, after Finish, fades for 2 seconds following a 4-second
 * hold and then deletes the object.
 */
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using MiraVia;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class MeltPool : MonoBehaviour
    {
        public static MeltPool Create(Vector3 feet, int layer, int order)
        {
            // The probe starts 0.4 above the feet and searches at most 2.5 down. The returned z is
            // used as the pool's height.
            if (!BloodFx.GroundBelow(feet + Vector3.up * 0.4f, 2.5f, out float z, out Vector2 normal, out Transform tr))
                return null;
            if (BloodStain.Resizable(tr))
                return null;

            var go = new GameObject("MitarelMod_MeltPool");
            go.transform.position = new Vector3(feet.x, z, 0f);
            // Turns the pool's up axis onto the surface normal. For example, the normal (0, 1)
            // gives 90 − 90 = 0 degrees.
            go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f);

            MeltPool m = go.AddComponent<MeltPool>();
            m.pool = m.Make("Pool", BloodArt.Splat, layer, order);
            m.shine = m.Make("Shine", IceArt.Glow, layer, order + 1);
            // Parented last, keeping world position and scale, so the pool rides moving ground;
            // Update divides by the pool's own world scale to undo any later change of it.
            go.transform.SetParent(tr, true);
            return m;
        }

        SpriteRenderer Make(string name, Sprite sprite, int layer, int order)
        {
            var g = new GameObject(name);
            g.transform.SetParent(transform, false);
            var r = g.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            return r;
        }

        SpriteRenderer pool;
        SpriteRenderer shine;
        float width;
        float shown;
        float age;
        float finishAt = -1f;

        public void Grow(float w)
        {
            // this == null is true once Unity has destroyed the pool, so stale references are
            // ignored. The width only ever grows, and stops changing after Finish.
            if (this == null || finishAt >= 0f)
                return;
            width = Mathf.Max(width, w);
        }

        public void Finish()
        {
            if (this == null || finishAt >= 0f)
                return;
            // Only the first Finish counts. It starts the hold-then-fade timer.
            finishAt = age;
        }

        public float Width => shown;

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Eases toward the target width at a rate of 8 per second, whatever the frame rate. At
            // 60 frames per second, each frame closes about 12.5% of the gap.
            shown = Mathf.Lerp(shown, width, 1f - Mathf.Exp(-dt * 8f));

            Vector3 ls = transform.lossyScale;
            // Clamped so a zero or mirrored world scale can't divide by zero or flip the sprite.
            float sx = Mathf.Max(1e-3f, Mathf.Abs(ls.x));
            float sy = Mathf.Max(1e-3f, Mathf.Abs(ls.y));

            Vector3 sz = BloodArt.Splat.bounds.size;
            const float aspect = 0.36f;
            float w = Mathf.Max(0.01f, shown);
            // Scaled so the pool's world width equals the shown width and its height is 0.36 of
            // it.
            pool.transform.localScale = new Vector3(w / sz.x / sx, (w * aspect) / sz.y / sy, 1f);

            // For example, Finish at age 10 keeps alpha at 1 until 14, gives 0.5 at 15, and the
            // pool is destroyed after 16.
            float alpha = finishAt < 0f ? 1f : 1f - Mathf.Clamp01((age - finishAt - 4f) / 2f);
            pool.color = new Color(1f, 1f, 1f, 0.97f * alpha);

            float gw = w * 0.35f;
            // The shine sways from side to side by up to 0.22 of the width and sits slightly above
            // centre. It is 35% as wide as the pool and a quarter as tall as it is wide.
            shine.transform.localPosition = new Vector3(Mathf.Sin(age * 1.7f) * w * 0.22f / sx, w * 0.06f / sy, 0f);
            Vector3 ss = IceArt.Glow.bounds.size;
            shine.transform.localScale = new Vector3(gw / ss.x / sx, (gw * 0.25f) / ss.y / sy, 1f);
            shine.color = new Color(1f, 0.75f, 0.75f, 0.28f * alpha);

            if (finishAt >= 0f && age - finishAt > 6f)
                Destroy(gameObject);
        }
    }
}
