// Stand-in for the game's IAbilityComponent and AbilityExitInfo (the game can't be had here): only what the plug-in calls.
public partial interface IAbilityComponent
{
    void ExitAbility(AbilityExitInfo exitInfo);
}

public partial struct AbilityExitInfo
{
    public bool isDead;
    public int killerId;
    public Vec2 position;
    public CauseOfDeath causeOfDeath;
}
