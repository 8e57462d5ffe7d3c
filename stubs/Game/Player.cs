// Stand-in for the game's Player and Player.InputProfile (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

/// <summary>A player of the match: id, team, life state, its slime and the input the host feeds it.</summary>
public partial class Player
{
    public int Id { get; set; }
    public int Team { get; set; }
    public bool IsAlive { get; set; } = true;
    public int ExtraLife { get; set; }
    /// <summary>The player plus its live clones.</summary>
    public int playersAndClonesStillAlive = 1;
    public InputProfile Inputs = new InputProfile();
    public SlimeController slimeController;
    private Vec2 lastPosition;

    public Vec2 Position
    {
        get
        {
            if (slimeController != null && !slimeController.IsDestroyed && slimeController.body != null)
                lastPosition = slimeController.body.position;
            return lastPosition;
        }
    }

    public Fix Scale
    {
        get
        {
            var ft = slimeController != null && !slimeController.IsDestroyed ? slimeController.GetComponent<FixTransform>() : null;
            return ft != null ? ft.Scale : Fix.One;
        }
    }

    public bool AbilityButtonIsDown(int index)
        => Inputs != null && index >= 0 && index < Inputs.abilityButton_IS_DOWN.Length && Inputs.abilityButton_IS_DOWN[index];

    /// <summary>What the player's controller reports this frame.</summary>
    public partial class InputProfile
    {
        /// <summary>Movement/aim stick: x left/right (-1..1), y down/up.</summary>
        public Vec2 joystick;
        public bool jumpButton_IS_DOWN;
        public bool jumpButton_DOWN_THIS_FRAME;
        /// <summary>The three ability buttons (slots 0, 1, 2).</summary>
        public bool[] abilityButton_IS_DOWN = new bool[3];
    }
}
