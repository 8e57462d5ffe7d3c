// Stand-in for the game's NamedSpriteList (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A list of abilities (asset): what the ability grid and the pickups choose from.</summary>
public partial class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();

    /// <summary>Index of the entry with that name, or -1.</summary>
    public int IndexOf(string name)
    {
        for (int i = 0; i < sprites.Count; i++)
            if (sprites[i] != null && sprites[i].name == name) return i;
        return -1;
    }
}
