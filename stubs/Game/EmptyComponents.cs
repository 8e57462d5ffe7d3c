// Stand-in for the game's ControlPlatform, ResizablePlatform and SmokeGrenadeExplode2 (the game can't be had here): only what the plug-in calls.
using UnityEngine;

/// <summary>A platform a player steers (no member is used).</summary>
public partial class ControlPlatform : MonoBehaviour { }

/// <summary>Marks a platform whose size can change (no member is used).</summary>
public partial class ResizablePlatform : MonoBehaviour { }

/// <summary>The smoke grenade's explode component (no member is used; only told apart from GrenadeExplode).</summary>
public partial class SmokeGrenadeExplode2 : MonoBehaviour { }
