/*
 * Marks a smoke grenade as a blood bomb and bursts it in blood. The component tints the grenade
 * sprite dark red in Start and adds a glow child behind it. Each Update pulses the glow's size and
 * alpha and the sprite's colour, and drops a drip every 0.06 s. The Harmony prefix runs before
 * GrenadeExplode.Detonate and, if an enabled bomb is attached, disables it and calls Burst with
 * BaseScale. A later Detonate therefore plays no second burst.
 */
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>Kan temali duman bombasi: kirmizi, parlayan ve kanayan top.</summary>
    /// <remarks>Put on a berserk player's smoke grenade (Patch_ThrowItem2_BloodGrenade); its detonation bursts in blood.</remarks>
    internal sealed class BloodSmokeBomb : MonoBehaviour
    {
        /// <summary>
        /// A fixed-point value, converted to float by the patch as the size factor for the flash,
        /// ring and smoke.
        /// </summary>
        public Fix BaseScale = Fix.One;
        private SpriteRenderer ren;
        private SpriteRenderer glow;
        private float t;
        private float dripTimer;

        private void Start()
        {
            this.ren = this.GetComponent<SpriteRenderer>();
            // Without a SpriteRenderer no glow is made, and Update also returns at once.
            if (this.ren == null)
                return;
            this.ren.color = new Color(0.55f, 0.12f, 0.3f, 1f);
            GameObject glowObj = new GameObject("BombGlow");
            glowObj.transform.SetParent(this.transform, false);
            this.glow = glowObj.AddComponent<SpriteRenderer>();
            this.glow.sprite = IceArt.Glow;
            this.glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            this.glow.sortingLayerID = this.ren.sortingLayerID;
            this.glow.sortingOrder = this.ren.sortingOrder - 1;
        }

        private void Update()
        {
            if (this.ren == null)
                return;
            this.t += Time.deltaTime;
            // Swings between 0 and 1 about every 0.63 s and drives the glow's size and alpha and
            // the sprite's colour together.
            float pulse = 0.5f + 0.5f * Mathf.Sin(this.t * 10f);
            Vector3 gs = IceArt.Glow.bounds.size;
            float size = Mathf.Max(this.ren.bounds.size.x, this.ren.bounds.size.y) * (2f + 0.4f * pulse);
            // The glow's world size is twice to 2.4 times the bomb sprite's larger side. Dividing
            // by the glow sprite's size and the parent's world scale turns that into a local
            // scale.
            this.glow.transform.localScale = new Vector3(size / gs.x / Mathf.Max(0.001f, Mathf.Abs(this.transform.lossyScale.x)), size / gs.y / Mathf.Max(0.001f, Mathf.Abs(this.transform.lossyScale.y)), 1f);
            this.glow.color = new Color(1f, 0.1f, 0.3f, 0.35f + 0.3f * pulse);
            this.ren.color = Color.Lerp(new Color(0.5f, 0.1f, 0.28f, 1f), new Color(0.85f, 0.2f, 0.35f), pulse);

            this.dripTimer -= Time.deltaTime;
            if (this.dripTimer <= 0f)
            {
                this.dripTimer = 0.06f;
                BloodFx.Drip(this.transform.position + (Vector3)(VisualRandom.InsideUnitCircle() * 0.2f), this.ren.sortingLayerID, this.ren.sortingOrder + 1, 0.28f);
            }
        }

        public static void Burst(Vector3 pos, float scale)
        {
            int layer = BloodFx.EffectLayer;
            BloodFx.Flash(pos, 3f * scale, layer, 20, 0.6f);
            BloodFx.Ring(pos, 1.2f * scale, 5f, new Color(0.6f, 0.05f, 0.35f, 0.9f), layer, 21, 0.45f);
            // Only the flash, ring and smoke grow with scale; this blood burst keeps the same
            // settings.
            BloodFx.Burst(pos, 12, 7f, 0.32f, layer, 22);
            for (int i = 0; i < 4; i++)
                BloodFx.Smoke(pos, 1.6f * scale, layer, 19);
        }
    }

    // A blood smoke bomb bursts in blood once, when its grenade goes off.
    [HarmonyPatch(typeof(GrenadeExplode), "Detonate")]
    internal static class Patch_Grenade_BloodSmokeBomb
    {
        private static void Prefix(GrenadeExplode __instance)
        {
            BloodSmokeBomb bomb = __instance.GetComponent<BloodSmokeBomb>();
            // Disabling the component marks the bomb as spent and also stops its Update glow and
            // drips.
            if (bomb == null || !bomb.enabled) return;
            bomb.enabled = false;
            BloodSmokeBomb.Burst(__instance.transform.position, (float)bomb.BaseScale);
        }
    }
}
