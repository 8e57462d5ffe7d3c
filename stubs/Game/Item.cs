// Stand-in for the game's Item (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>Marks a thrown/spawned object (mine, grenade, missile, arrow...) with the player who owns it.</summary>
public partial class Item : MonoBehaviour
{
    public int OwnerId = -1;
}
