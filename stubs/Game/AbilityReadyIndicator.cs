// Stand-in for the game's AbilityReadyIndicator (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>The icon under a slime that shows an ability slot is ready.</summary>
public partial class AbilityReadyIndicator : MonoBehaviour
{
}
