// Stand-in for the game's NamedSprite (the game can't be had here): only what the plug-in calls.
using System;
using UnityEngine;

/// <summary>One ability entry of an ability list: name, icon, the ability prefab and whether it is offensive.</summary>
[Serializable]
public partial class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name;
        this.sprite = sprite;
        this.associatedGameObject = associatedGameObject;
        this.isOffensiveAbility = isOffensiveAbility;
    }
}
