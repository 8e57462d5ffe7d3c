/*
 * Poison visuals. PoisonArrowLook puts a green glow at an arrow's tip and emits bubbles while the
 * object has a PoisonArrow component, then fades out and removes itself once that component is
 * gone. PoisonCloudVisual builds a cloud of seven puff sprites that grows in, wobbles and releases
 * bubbles until Finish is called. It then fades over 0.6 s, or destroys itself after life plus 3 s
 * if Finish never comes.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    internal sealed class PoisonArrowLook : MonoBehaviour
    {
        private SpriteRenderer glow;
        private float timer;

        public static void Attach(GameObject arrow)
        {
            // The look is added only once per arrow.
            if (arrow != null && arrow.GetComponent<PoisonArrowLook>() == null)
                arrow.AddComponent<PoisonArrowLook>();
        }

        private void Start()
        {
            SpriteRenderer arrowRenderer = GetComponent<SpriteRenderer>();

            GameObject tip = new GameObject("PoisonTip");
            tip.transform.SetParent(transform, false);
            glow = tip.AddComponent<SpriteRenderer>();
            glow.sprite = IceArt.Glow;
            glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            // With no arrow renderer the glow falls back to sorting layer 0 and order 20.
            glow.sortingLayerID = arrowRenderer != null ? arrowRenderer.sortingLayerID : 0;
            glow.sortingOrder = arrowRenderer != null ? arrowRenderer.sortingOrder + 1 : 20;
            glow.color = new Color(0.45f, 1f, 0.3f, 0.8f);
        }

        private void LateUpdate()
        {
            if (glow == null) return;

            bool poisoned = GetComponent<PoisonArrow>() != null;
            // The tip sits 0.45 world units along the arrow's local up direction.
            Vector3 tipPos = transform.position + transform.up * 0.45f;
            glow.transform.position = tipPos;
            // Keeps the glow 0.9 world units wide whatever the arrow's scale, with a 0.001 floor
            // against division by zero.
            float scale = 0.9f / IceArt.Glow.bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            glow.transform.localScale = new Vector3(scale, scale, 1f);

            if (!poisoned)
            {
                // Alpha drops 0.5 per second, so from 0.8 the glow is gone after 1.6 s; the
                // component then destroys itself and OnDestroy removes the tip object.
                glow.color = new Color(0.45f, 1f, 0.3f, glow.color.a - Time.deltaTime * 0.5f);
                if (glow.color.a <= 0f) Destroy(this);
                return;
            }

            timer -= Time.deltaTime;
            if (timer > 0f) return;

            // At most one bubble per frame, so the 0.04 s spacing is capped by the frame rate.
            timer = 0.04f;
            Debris bubble = Debris.Spawn(BloodArt.Bubble, tipPos, VisualRandom.Range(0.1f, 0.18f), new Color(0.5f, 1f, 0.35f, 0.9f), glow.sortingLayerID, glow.sortingOrder);
            bubble.Velocity = VisualRandom.InsideUnitCircle() * 0.6f;
            bubble.Gravity = 3f;
            bubble.MaxLife = 0.4f;
        }

        /// <summary>
        /// Destroying only this component would leave the tip child behind, so it is removed here.
        /// </summary>
        private void OnDestroy()
        {
            if (glow != null) Destroy(glow.gameObject);
        }
    }

    internal sealed class PoisonCloudVisual : MonoBehaviour
    {
        private static readonly Color Toxic = new Color(0.45f, 0.95f, 0.3f, 1f);
        private static readonly Color ToxicDark = new Color(0.35f, 0.55f, 0.2f, 1f);
        private static readonly Color Purple = new Color(0.6f, 0.3f, 0.75f, 1f);

        /// <summary>
        /// These three arrays are parallel and indexed by puff.
        /// </summary>
        private readonly SpriteRenderer[] puffs = new SpriteRenderer[7];
        private readonly Vector2[] offsets = new Vector2[7];
        private readonly float[] phases = new float[7];
        private float radius;
        private float life;
        private float t;
        private float bubbleTimer;
        /// <summary>
        /// A negative value means Finish has not been called yet.
        /// </summary>
        private float finishAt = -1f;

        public static PoisonCloudVisual Create(Vector2 pos, float radius, float life)
        {
            GameObject root = new GameObject("MitarelMod_PoisonCloud");
            root.transform.position = pos;
            PoisonCloudVisual cloud = root.AddComponent<PoisonCloudVisual>();
            cloud.radius = radius;
            cloud.life = life;

            int layer = BloodFx.EffectLayer;
            for (int i = 0; i < cloud.puffs.Length; i++)
            {
                GameObject puffObject = new GameObject("Puff" + i.ToString());
                puffObject.transform.SetParent(root.transform, false);
                SpriteRenderer puff = puffObject.AddComponent<SpriteRenderer>();
                puff.sprite = BloodArt.Puff;
                puff.sharedMaterial = IceArt.DefaultSpriteMaterial;
                puff.sortingLayerID = layer;
                puff.sortingOrder = 20 + i;
                cloud.puffs[i] = puff;

                // Puffs are spread evenly around a circle with ±0.3 rad jitter and y squashed by
                // 0.6 into a flat ellipse; puff 0 sits at the centre.
                float angle = (float)i / cloud.puffs.Length * Mathf.PI * 2f + VisualRandom.Range(-0.3f, 0.3f);
                cloud.offsets[i] = i == 0
                    ? Vector2.zero
                    : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.6f) * radius * VisualRandom.Range(0.45f, 0.7f);
                cloud.phases[i] = VisualRandom.Range(0f, 6f);
            }

            BloodSounds.Play(BloodSounds.Kind.Hiss, 1f, 1f);
            return cloud;
        }

        public void Finish()
        {
            // Unity's null check makes Finish a no-op on a destroyed cloud, and later calls keep
            // the first finish time.
            if (this != null && finishAt < 0f) finishAt = t;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // grow goes from 0 to 1 over 0.35 s, and fade goes from 1 to 0 over 0.6 s after
            // Finish.
            float grow = Mathf.Clamp01(t / 0.35f);
            float fade = finishAt >= 0f ? 1f - Mathf.Clamp01((t - finishAt) / 0.6f) : 1f;
            // life + 3 s caps the cloud's lifetime if Finish is never called.
            if (fade <= 0f || t > life + 3f)
            {
                Destroy(gameObject);
                return;
            }

            for (int i = 0; i < puffs.Length; i++)
            {
                float wobble = Mathf.Sin(t * 2.2f + phases[i]);
                // Size combines the base, a ±10% wobble, an eased grow-in from 40% to 100%
                // (briefly overshooting), and up to 40% swelling while fading; the centre puff
                // with radius 1, fully grown, zero wobble and no fade is 1.1 × 0.9 = 0.99.
                float size = radius * (i == 0 ? 1.1f : 0.8f) * (0.9f + 0.1f * wobble) * (0.4f + 0.6f * EaseOutBack(grow)) * (1f + (1f - fade) * 0.4f);
                Transform puffTransform = puffs[i].transform;
                puffTransform.localPosition = offsets[i] * (0.9f + 0.1f * wobble) + new Vector2(0f, Mathf.Sin(t * 1.3f + phases[i]) * 0.08f);
                puffTransform.localScale = new Vector3(size, size, 1f);
                puffTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.8f + phases[i]) * 12f);

                // Puffs 2 and 5 lean toward purple, the rest toward dark green.
                Color color = Color.Lerp(Toxic, i % 3 == 2 ? Purple : ToxicDark, 0.35f + 0.25f * wobble);
                color.a = 0.62f * fade;
                puffs[i].color = color;
            }

            bubbleTimer -= dt;
            // No new bubbles are spawned once fading has begun.
            if (bubbleTimer > 0f || finishAt >= 0f) return;

            bubbleTimer = VisualRandom.Range(0.05f, 0.12f);
            Vector3 at = transform.position + (Vector3)(VisualRandom.InsideUnitCircle() * radius * 0.7f);
            Debris bubble = Debris.Spawn(BloodArt.Bubble, at, VisualRandom.Range(0.12f, 0.3f), new Color(0.55f, 1f, 0.4f, 0.95f), BloodFx.EffectLayer, 28);
            bubble.Velocity = new Vector2(VisualRandom.Range(-0.4f, 0.4f), VisualRandom.Range(0.8f, 1.8f));
            bubble.PopIn = 0.12f;
            bubble.MaxLife = VisualRandom.Range(0.5f, 0.9f);
            bubble.FadeStart = 0.85f;
        }

        /// <summary>
        /// Returns 0 at x 0 and 1 at x 1, overshooting in between; at x 0.8 it gives 1 − 0.0216 +
        /// 0.0681 ≈ 1.047.
        /// </summary>
        private static float EaseOutBack(float x)
        {
            return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
        }
    }
}
