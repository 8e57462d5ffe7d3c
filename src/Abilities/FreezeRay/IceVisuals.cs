namespace MiraVia.Abilities.FreezeRay {
    using UnityEngine;

    // One-shot effects shared by the visuals: camera shake, twinkles and water splashes.
    internal static class IceVisuals {
        // Shakes the main camera once; a stronger shake takes over a weaker one still running.
        public static void ShakeCamera(float strength) {
            Camera cam = Camera.main;
            if (cam == null || strength <= 0f) return;
            CameraShake shake = cam.GetComponent<CameraShake>();
            if (shake == null) shake = cam.gameObject.AddComponent<CameraShake>();
            shake.Add(strength);
        }

        // A short white star that pops in and out, spinning, with a faint glow behind it.
        public static void Twinkle(Vector3 pos, float size, int sortingLayerId, int sortingOrder) {
            Debris star = Debris.Spawn(IceArt.Sparkle, pos, size * VisualRandom.Range(.5f, .7f),
                new Color(1f, 1f, 1f, 1f), sortingLayerId, sortingOrder + 1);
            star.Pulse = true;
            star.Spin = VisualRandom.Range(-180f, 180f);
            star.MaxLife = VisualRandom.Range(.25f, .4f);
            Debris halo = Debris.Spawn(IceArt.Glow, pos, size * .8f, new Color(.85f, .95f, 1f, .5f), sortingLayerId, sortingOrder);
            halo.Pulse = true;
            halo.MaxLife = star.MaxLife;
        }

        // A few drops thrown up from the water line and a flat ripple spreading along it.
        public static void Splash(Vector3 pos, int sortingLayerId, int sortingOrder) {
            Color water = new Color(.75f, .9f, 1f, .9f);
            for (int i = 0; i < 4; i++) {
                Debris d = Debris.Spawn(IceArt.Drop, pos, VisualRandom.Range(.15f, .25f), water, sortingLayerId, sortingOrder);
                d.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(2.5f, 5f));
                d.Gravity = 20f;
                d.Stretch = true;
                d.MaxLife = .5f;
                d.FadeStart = .6f;
            }
            Debris ripple = Debris.Spawn(IceArt.Glow, pos, .4f, new Color(.8f, .92f, 1f, .6f), sortingLayerId, sortingOrder);
            ripple.transform.localScale = new Vector3(.4f, .12f, 1f);
            ripple.GrowX = 4f;
            ripple.MaxLife = .35f;
        }
    }

    // Offsets its camera for a short time and puts it back. If something else moved the camera
    // since the last frame, that new position becomes the rest position.
    internal sealed class CameraShake : MonoBehaviour {
        private float strength;
        private float duration;
        private float left;
        private Vector3 offset;
        private Vector3 lastSet;

        public void Add(float s) {
            // The new shake wins only if it is stronger than what is left of the current one.
            float current = duration > 0f ? strength * left / duration : 0f;
            if (s < current) return;
            strength = s;
            duration = left = .2f + .15f * Mathf.Min(s, 1.5f);
        }

        private void LateUpdate() {
            if (left <= 0f && offset == Vector3.zero) return;
            Vector3 pos = transform.localPosition;
            Vector3 rest = pos == lastSet ? pos - offset : pos;
            left -= Time.deltaTime;
            // Up to a quarter unit at strength 1, easing out as the shake ends.
            offset = left > 0f ? (Vector3)(VisualRandom.InsideUnitCircle() * (.25f * strength * left / duration)) : Vector3.zero;
            transform.localPosition = lastSet = rest + offset;
        }
    }
}
