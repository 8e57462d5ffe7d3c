/*
 * Fades out and shrinks a pink-tinted copy of its own sprite over 0.3 seconds, then deletes the
 * object. For example, at t = 0.15 the alpha is 0.4 and the scale is 0.925 of the start.
 */
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using MiraVia;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class FadeGhost : MonoBehaviour
    {
        SpriteRenderer ren;
        float t;
        Vector3 scale0;

        void Start()
        {
            ren = GetComponent<SpriteRenderer>();
            scale0 = transform.localScale;
        }

        void Update()
        {
            t += Time.deltaTime;
            float k = t / 0.3f;
            if (k >= 1f || ren == null)
            {
                Destroy(gameObject);
                return;
            }
            ren.color = new Color(1f, 0.6f, 0.7f, 0.8f * (1f - k));
            transform.localScale = scale0 * (1f - 0.15f * k);
        }
    }
}
