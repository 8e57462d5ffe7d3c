namespace MiraVia.Abilities.FreezeRay {
    using BepInEx.Configuration;
    using System;
    using UnityEngine;

    // Spinning, falling fragments. They start at `color` and fade out over
    // MaxLife seconds; below SplashY they land.
    internal sealed class Debris : MonoBehaviour {
        /// <summary>
        /// Units are world units per second; Gravity and Drag act on it only once HangTime has
        /// passed.
        /// </summary>
        public Vector2 Velocity;
        public float Gravity, Spin, Growth, GrowX, Drag, FadeStart, FadeIn, PopIn, HangTime;
        public bool Pulse, Stretch;
        public float MaxLife = 0.5f;
        public float SplashY = float.NaN;   // falling below this = lands (splash there)
        public Func<Vector3, bool> OnLand;  // true = landing handled, debris goes; false = it keeps falling

        private float life;
        private SpriteRenderer ren;
        private Color baseColor;
        private Vector3 baseScale;

        public static Debris Spawn(Sprite sprite, Vector3 position, float scale, Color color, int sortingLayerId, int sortingOrder) {
            GameObject go = new GameObject("MitarelMod_Debris");
            go.transform.position = new Vector3(position.x, position.y, 0f);
            go.transform.localScale = new Vector3(scale, scale, 1f);
            Debris d = go.AddComponent<Debris>();
            d.ren = go.AddComponent<SpriteRenderer>();
            d.ren.sprite = sprite;
            d.ren.color = color;
            d.ren.sortingLayerID = sortingLayerId;
            d.ren.sortingOrder = sortingOrder;
            d.baseColor = color;
            d.baseScale = go.transform.localScale;
            return d;
        }

        // purely visual: the fragment moves itself here, outside the physics
        private void Update() {
            float dt = Time.deltaTime;
            life += dt;
            // `HangTime` is an initial pause: the fragment stays put, then
            // starts moving from its position
            if (life >= HangTime) {
                Velocity.y -= Gravity * dt;
                if (Drag > 0f) Velocity *= Mathf.Max(0f, 1f - Drag * dt);
                transform.position += (Vector3)(Velocity * dt);
            }
            if (Spin != 0f) transform.Rotate(0f, 0f, Spin * dt);
            float t = Mathf.Clamp01(life / MaxLife);
            if (Pulse) transform.localScale = baseScale * Mathf.Sin(Mathf.PI * t);
            else if (PopIn > 0f && life < PopIn)
                transform.localScale = baseScale * EaseOutBack(Mathf.Clamp01(life / PopIn));
            else {
                // Growth and GrowX multiply the current scale each frame, so they compound from
                // wherever the pop-in left it; resetting to baseScale on the first frame after
                // pop-in keeps the overshoot from carrying over.
                if (PopIn > 0f && life - dt < PopIn) transform.localScale = baseScale; // pop-in just ended: settle on the base scale
                if (Growth != 0f) transform.localScale *= 1f + Growth * dt;
                if (GrowX != 0f) { Vector3 s = transform.localScale; s.x *= 1f + GrowX * dt; transform.localScale = s; }
            }
            // speed lines: long and thin along the velocity
            if (Stretch && life >= HangTime) {
                float spd = Velocity.magnitude;
                if (spd > 0.3f) {
                    // Stretch grows with speed and is capped at 1.6; at speed 20 it is 1.0, so x
                    // doubles and y shrinks to 0.78 of base.
                    float s = Mathf.Min(spd * 0.05f, 1.6f);
                    // During pop-in the stretched shape still follows the ease, so it overrides
                    // the pop-in scale set above without losing it.
                    float p = PopIn > 0f && life < PopIn ? EaseOutBack(Mathf.Clamp01(life / PopIn)) : 1f;
                    transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(Velocity.y, Velocity.x) * Mathf.Rad2Deg);
                    // This replaces the scale written by Pulse, Growth or GrowX for this frame
                    // whenever the fragment is fast enough.
                    transform.localScale = new Vector3(baseScale.x * (1f + s) * p, baseScale.y * (1f - s * 0.22f) * p, 1f);
                }
            }
            // fades over the last `1 - FadeStart` part of its life; FadeIn fades it in at the start
            float a = t <= FadeStart ? 1f : 1f - (t - FadeStart) / Mathf.Max(1e-4f, 1f - FadeStart);
            if (FadeIn > 0f) a *= Mathf.Clamp01(life / FadeIn);
            Color current = baseColor;
            current.a *= Mathf.Clamp01(a);
            ren.color = current;

            // Only a downward crossing lands, so a fragment thrown upward from below SplashY is
            // not caught on spawn.
            if (!float.IsNaN(SplashY) && transform.position.y <= SplashY && Velocity.y < 0f) {
                if (OnLand != null) {
                    if (OnLand(new Vector3(transform.position.x, SplashY, 0f))) { Destroy(gameObject); return; }
                    // Clearing SplashY stops OnLand from being asked again every frame while the
                    // fragment keeps falling.
                    SplashY = float.NaN; // debris keeps falling
                } else {
                    IceVisuals.Splash(new Vector3(transform.position.x, SplashY, 0f), ren.sortingLayerID, ren.sortingOrder);
                    Destroy(gameObject);
                    return;
                }
            }
            // Runs after the landing check, so a fragment that lands in its last frame still
            // splashes.
            if (life >= MaxLife) Destroy(gameObject);
        }

        private static float EaseOutBack(float t) {
            // pop: 0→1, overshoots, then settles
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            float x = t - 1f;
            // Example: t 0 gives 0, t 1 gives 1, and around t 0.6 the result is about 1.09, the
            // overshoot.
            return 1f + c3 * x * x * x + c1 * x * x;
        }
    }
}
