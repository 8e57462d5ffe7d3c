using UnityEngine;

namespace MiraVia.Core
{
    // Layer numbers by name, for the whole mod rather than per file - a number a file
    // has written down is a number that goes wrong if the game changes
    internal static class GameLayers
    {
        public static int Player;

        public static int Water;

        // The game spells some layer names in lowercase - "wall" among them
        public static int Wall;
        public static int Projectile;
        public static int Explosion;
        public static int LethalTerrain;
        public static int Orb;
        public static int RigidBodyAffector;

        private static bool initialized;

        // Safe to call more than once; the first call sets these
        public static void Init()
        {
            // Layer names are read once; Init must run after the game's layers exist, or they read
            // as -1.
            if (initialized) return;
            Player = LayerMask.NameToLayer("Player");
            Water = LayerMask.NameToLayer("Water");
            Wall = LayerMask.NameToLayer("wall");
            Projectile = LayerMask.NameToLayer("Projectile");
            Explosion = LayerMask.NameToLayer("Explosion");
            LethalTerrain = LayerMask.NameToLayer("LethalTerrain");
            Orb = LayerMask.NameToLayer("orb");
            RigidBodyAffector = LayerMask.NameToLayer("RigidBodyAffector");
            initialized = true;
        }

        public static string Name(int layer)
        {
            // NameToLayer gives -1 for an unknown name, shown as "?".
            return layer >= 0 ? LayerMask.LayerToName(layer) : "?";
        }
    }
}
