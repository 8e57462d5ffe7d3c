// Stand-in for the game's Invisibility (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>The invisibility ability's effect: hides the caster's sprite for a while. Started by its InstantAbility when isInvisibilty is set.</summary>
public partial class Invisibility : MonoBehaviour
{
    public Fix duration = (Fix)3;
    public Fix timeLeft;
    public SlimeController target;

    /// <summary>Hides the sprite of the slime that cast the InstantAbility on this object.</summary>
    public void Enter()
    {
        var ability = GetComponent<InstantAbility>();
        target = ability != null && ability.playerInfo != null ? ability.playerInfo.slimeController : null;
        timeLeft = duration;
        if (target != null && target.spriteRen != null) target.spriteRen.enabled = false;
    }

    public void UpdateSim(Fix simDeltaTime)
    {
        if (timeLeft <= Fix.Zero) return;
        timeLeft -= simDeltaTime;
        if (timeLeft <= Fix.Zero && target != null && target.spriteRen != null) target.spriteRen.enabled = true;
    }
}
