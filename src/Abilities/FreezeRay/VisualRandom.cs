namespace MiraVia.Abilities.FreezeRay {
    using System;
    using UnityEngine;

    // Randomness for looks and sounds only (particles, timers, jitter). It has its own
    // generator so visual code never draws from the simulation's random sequence.
    internal static class VisualRandom {
        private static readonly System.Random rng = new System.Random();

        // A value between min and max, never past max (callers truncate Range(0, 2.99) to an index).
        public static float Range(float min, float max) {
            float v = (float)(min + rng.NextDouble() * ((double)max - min));
            // Rounding to float can land a hair outside the range, so it is clamped back.
            return Mathf.Clamp(v, Math.Min(min, max), Math.Max(min, max));
        }

        // A point uniformly spread over the unit disc, its centre included.
        public static Vector2 InsideUnitCircle() {
            double angle = rng.NextDouble() * Math.PI * 2.0;
            // The square root spreads points evenly over the area instead of bunching them at the centre.
            double r = Math.Sqrt(rng.NextDouble());
            return new Vector2((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r));
        }
    }
}
