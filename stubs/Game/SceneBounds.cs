// Stand-in for the game's SceneBounds (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public static partial class SceneBounds
{
    public static Fix WaterHeight = (Fix)(-10);
    public static Fix Camera_XMin = (Fix)(-60);
    public static Fix Camera_XMax = (Fix)60;
    public static Fix Camera_YMax = (Fix)60;
    /// <summary>Objects below the water by more than this are out of the scene.</summary>
    public static Fix BelowWater = (Fix)10;

    public static bool IsOutside(Vec2 p)
        => p.x < Camera_XMin || p.x > Camera_XMax || p.y > Camera_YMax || p.y < WaterHeight - BelowWater;
}
