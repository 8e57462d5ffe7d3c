/*
 * Plays a leftover remains effect on its own object's sprite and then deletes the object. The
 * sprite stays opaque for three seconds and then fades to nothing over one more, while it spreads
 * sideways and sinks. Until the fade starts it also sends up small rising bubbles at random
 * intervals.
 */
using System;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using MiraVia;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class DeathRemains : MonoBehaviour
    {
        /// <summary>
        /// Read once in Start. If the object has no sprite renderer, the first Update deletes the
        /// object.
        /// </summary>
        SpriteRenderer ren;
        float t;
        float bubble;
        Vector3 scale0;

        void Start()
        {
            ren = GetComponent<SpriteRenderer>();
            scale0 = transform.localScale;
        }

        void Update()
        {
            t += Time.deltaTime;
            if (ren == null || t > 4f)
            {
                Destroy(gameObject);
                return;
            }
            // Alpha is 1 up to t = 3 and then falls in a straight line, so t = 3.5 gives 0.5 and t
            // = 4 gives 0.
            float a = t < 3f ? 1f : 1f - (t - 3f);
            ren.color = new Color(1f, 1f, 1f, a);
            // Width grows by 5% and height shrinks by 6% per second, so at t = 4 the sprite is 1.2
            // wide and 0.76 tall relative to its start.
            transform.localScale = new Vector3(scale0.x * (1f + 0.05f * t), scale0.y * (1f - 0.06f * t), 1f);

            // bubble starts at 0, so the first bubble appears on the first frame. After that the
            // gap between bubbles is 0.15 to 0.35 seconds.
            bubble -= Time.deltaTime;
            if (bubble <= 0f && t < 3f)
            {
                bubble = VisualRandom.Range(0.15f, 0.35f);
                Bounds b = ren.bounds;
                // Bubbles start at a random x across the sprite's world bounds, at its vertical
                // centre. They are drawn one order above the sprite and float up for 0.4 seconds.
                var pos = new Vector3(VisualRandom.Range(b.min.x, b.max.x), b.center.y, 0f);
                Debris d = Debris.Spawn(BloodArt.BlobSmall, pos, VisualRandom.Range(0.1f, 0.2f), Color.white, ren.sortingLayerID, ren.sortingOrder + 1);
                d.Velocity = Vector2.up * 0.8f;
                d.Pulse = true;
                d.MaxLife = 0.4f;
            }
        }
    }
}
