// Stand-in for UnityEngine's LayerMask and SortingLayer (the engine can't be had here): only what the plug-in calls.
using System;

namespace UnityEngine
{
    public partial struct LayerMask
    {
        private int mask;

        /// <summary>Bit i set = layer i included.</summary>
        public int value { get => mask; set => mask = value; }

        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        // The project's layer table (index = layer number); names as the plug-in asks for them.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "wall", "item", "weapon", "Projectile", "spell", "orb", "Explosion",
            "LethalTerrain", "RigidBodyAffector", "Rope"
        };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(Names, layerName);
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public partial class SortingLayer
    {
        // The sorting layers in drawing order: (name, unique id); the value is the index.
        private static readonly (string name, int id)[] Layers =
        {
            ("background", 1200000001), ("Default", 0), ("foreground", 1200000002), ("effect", 1200000003),
            ("explosion", 1200000004), ("UI", 1200000005)
        };

        public static int NameToID(string name)
        {
            foreach (var l in Layers) if (l.name == name) return l.id;
            return 0;
        }

        public static int GetLayerValueFromID(int id)
        {
            for (int i = 0; i < Layers.Length; i++) if (Layers[i].id == id) return i - 1;
            return 0;
        }
    }
}
