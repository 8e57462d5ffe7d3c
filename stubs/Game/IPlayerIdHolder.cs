// Stand-in for the game's IPlayerIdHolder (the game can't be had here): only what the plug-in calls.
public partial interface IPlayerIdHolder
{
    int GetPlayerId();
}
