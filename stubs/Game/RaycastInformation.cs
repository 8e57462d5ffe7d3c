// Stand-in for the game's RaycastInformation (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;

public partial struct RaycastInformation
{
    public bool hit;
    public PhysicsParent pp;
    public Fix nearDist;
    public Fix farDist;
    public Vec2 nearPos;

    public static RaycastInformation Empty() => default;
    public static implicit operator bool(RaycastInformation r) => r.hit;
}
