// Stand-in for the game's SteamManager (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>Boot object: holds the main ability list.</summary>
public partial class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public NamedSpriteList abilityIcons;

    public void Awake()
    {
        instance = this;
    }
}
