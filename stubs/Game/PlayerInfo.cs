// Stand-in for the game's PlayerInfo (the game can't be had here): only what the plug-in calls.
/// <summary>What an ability is told when it is cast: who cast it and with which button (0, 1 or 2).</summary>
public partial class PlayerInfo
{
    public int playerId = -1;
    public SlimeController slimeController;
    public int AbilityButtonUsedIndex012;
}
