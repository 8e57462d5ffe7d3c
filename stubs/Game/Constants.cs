// Stand-in for the game's Constants (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public static partial class Constants
{
    public static bool isSpaceLevel;
    public static LevelType leveltype = LevelType.grass;
    public static Fix WATER_HEIGHT => SceneBounds.WaterHeight;
    /// <summary>Downward acceleration of bodies and players.</summary>
    public static Fix Gravity = (Fix)30;
}
