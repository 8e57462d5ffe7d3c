// Stand-in for the game's GameTime (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public static partial class GameTime
{
    public static Fix FixedTimeStep = Fix.One / (Fix)60;
    public static Fix PlayerTimeScale = Fix.One;
    /// <summary>Set while a time-stop is running; the owner (if any) keeps moving.</summary>
    public static bool timeStopped;
    public static int timeStopOwner = -1;

    public static bool IsTimeStopped() => timeStopped;
    public static bool IsTimeStoppedFor(int playerId) => timeStopped && playerId != timeStopOwner;
    public static Fix FixedDeltaTime(int playerId, Fix simDeltaTime) => IsTimeStoppedFor(playerId) ? Fix.Zero : simDeltaTime * PlayerTimeScale;
}
