// Stand-in for the game's Settings (the game can't be had here): only what the plug-in calls.
public partial class Settings
{
    private static Settings instance;
    /// <summary>How many ability slots a player has.</summary>
    public int NumberOfAbilities = 3;

    public static Settings Get() => instance ?? (instance = new Settings());
}
