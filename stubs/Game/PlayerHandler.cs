// Stand-in for the game's PlayerHandler (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;

public partial class PlayerHandler
{
    private static PlayerHandler instance;
    public List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance ?? (instance = new PlayerHandler());

    public List<Player> PlayerList() => players;

    public Player GetPlayer(int id)
    {
        foreach (var p in players) if (p != null && p.Id == id) return p;
        return null;
    }

    public void AddPlayer(Player player) { if (!players.Contains(player)) players.Add(player); }
}
