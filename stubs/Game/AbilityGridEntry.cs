// Stand-in for the game's AbilityGridEntry (the game can't be had here): only what the plug-in calls.
using UnityEngine;
using UnityEngine.UI;

/// <summary>One icon of the ability-select grid.</summary>
public partial class AbilityGridEntry : MonoBehaviour
{
    public RectTransform rectTrans;
    public Image image;
    public NamedSprite ability;
    public int index;
}
