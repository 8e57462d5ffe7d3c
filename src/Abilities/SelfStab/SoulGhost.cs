/*
 * Spawns a ghost that copies a player sprite and rises, sways, grows and fades over 1.8 seconds,
 * with occasional twinkles. Spawn copies the sprite and sorting, and if given a player material,
 * makes a private copy with three colours set. The ghost starts invisible, Update drives its whole
 * lifetime, and the copied material is destroyed along with it.
 */
using System;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using MiraVia;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class SoulGhost : MonoBehaviour
    {
        public static void Spawn(SpriteRenderer from, Transform spriteT, Material playerMat, Color body, Color shade, Color refl)
        {
            if (from == null || from.sprite == null)
                return;
            var go = new GameObject("MitarelMod_Soul");
            go.transform.SetPositionAndRotation(spriteT.position, Quaternion.identity);
            Vector3 ls = spriteT.lossyScale;
            // The vertical size is taken from the horizontal one, keeping only the sign of the y
            // scale. This keeps the ghost's proportions even when the source is squashed.
            go.transform.localScale = new Vector3(ls.x, Mathf.Abs(ls.x) * Mathf.Sign(ls.y), 1f);

            SoulGhost sg = go.AddComponent<SoulGhost>();
            sg.ren = go.AddComponent<SpriteRenderer>();
            sg.ren.sprite = from.sprite;
            sg.ren.flipX = from.flipX;
            if (playerMat != null)
            {
                sg.ownMat = new Material(playerMat);
                sg.ownMat.SetColor("_ShadowColor", body);
                sg.ownMat.SetColor("_MainColor", shade);
                sg.ownMat.SetColor("_ReflectionColour", refl);
                sg.ren.sharedMaterial = sg.ownMat;
            }
            sg.ren.sortingLayerID = from.sortingLayerID;
            sg.ren.sortingOrder = from.sortingOrder + 6;
            sg.start = go.transform.position;
            sg.scale0 = go.transform.localScale;
            // The ghost starts fully transparent so nothing shows until Update sets its alpha.
            sg.ren.color = new Color(1f, 1f, 1f, 0f);
        }

        SpriteRenderer ren;
        Material ownMat;
        float t;
        Vector3 start;
        Vector3 scale0;

        void Update()
        {
            t += Time.deltaTime;
            float k = t / 1.8f;
            if (k >= 1f || ren == null)
            {
                if (ownMat != null)
                    Destroy(ownMat);
                Destroy(gameObject);
                return;
            }
            // For example, at t = 0.9, k = 0.5: the ghost is 1.6 units up, 1.125 times its
            // starting scale, with alpha 0.275.
            transform.position = start + new Vector3(Mathf.Sin(t * 3f) * 0.25f, k * 3.2f, 0f);
            transform.localScale = scale0 * (1f + 0.25f * k);
            float fadeIn = Mathf.Clamp01(t / 0.25f);
            ren.color = new Color(1f, 1f, 1f, 0.55f * fadeIn * (1f - k));
            // The chance per frame is dt × 12, which gives about 12 twinkles a second at frame
            // times below 1/12 second. Each twinkle lands within 0.6 of the ghost.
            if (VisualRandom.Range(0f, 1f) < Time.deltaTime * 12f)
                IceVisuals.Twinkle(transform.position + (Vector3)(VisualRandom.InsideUnitCircle() * 0.6f), 0.5f, ren.sortingLayerID, ren.sortingOrder + 1);
        }

        // The copied material goes with the ghost however the ghost is destroyed.
        void OnDestroy()
        {
            if (ownMat != null)
                Destroy(ownMat);
        }
    }
}
