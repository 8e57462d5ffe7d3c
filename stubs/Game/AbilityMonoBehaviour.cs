// Stand-in for the game's AbilityMonoBehaviour (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// Base of an ability in a slime's ability bar: a cooldown, and how the slime casts it. Abilities that take the
/// slime's place (roll, drill, ...) use TakeOver/GiveBack.
/// </summary>
public partial class AbilityMonoBehaviour : MonoBehaviour
{
    public Fix Cooldown = (Fix)3;

    public bool IsDestroyed => this == null;

    public Fix GetCooldown() => Cooldown;

    public virtual bool CanCast(Player player) => player != null && player.IsAlive;

    public virtual void Cast(PlayerInfo playerInfo) { }

    public static Player PlayerOf(PlayerInfo info) => info != null ? PlayerHandler.Get().GetPlayer(info.playerId) : null;

    /// <summary>Whether the button that cast the ability is still held.</summary>
    public static bool ButtonHeld(PlayerInfo info)
    {
        var p = PlayerOf(info);
        return p != null && p.AbilityButtonIsDown(info.AbilityButtonUsedIndex012);
    }

    /// <summary>The caster's aim: its stick direction, or right when the stick is centred.</summary>
    public static Vec2 Aim(PlayerInfo info)
    {
        var p = PlayerOf(info);
        Vec2 d = p != null && p.Inputs != null ? Vec2.NormalizedSafe(p.Inputs.joystick) : Vec2.zero;
        return d == Vec2.zero ? Vec2.right : d;
    }

    /// <summary>Where the caster is (its slime, or this object while it has taken the slime's place).</summary>
    public Vec2 CasterPosition(PlayerInfo info)
    {
        var slime = info?.slimeController;
        if (slime != null && !slime.IsDestroyed && !slime.isInAbility && slime.body != null) return slime.body.position;
        return Ft.position;
    }

    public FixTransform Ft => GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();

    /// <summary>The ability object takes the slime's place at its position; the slime is hidden.</summary>
    protected void TakeOver(PlayerInfo playerInfo)
    {
        var slime = playerInfo?.slimeController;
        gameObject.SetActive(true);
        if (slime == null || slime.IsDestroyed) return;
        if (slime.body != null) Ft.position = slime.body.position;
        slime.isInAbility = true;
        slime.activeAbility = this;
        slime.gameObject.SetActive(false);
    }

    /// <summary>The slime comes back at position and the ability object is put away.</summary>
    protected void GiveBack(PlayerInfo playerInfo, Vec2 position)
    {
        var slime = playerInfo?.slimeController;
        if (slime != null && !slime.IsDestroyed)
        {
            slime.gameObject.SetActive(true);
            if (slime.body != null) { slime.body.position = position; slime.body.selfImposedVelocity = Vec2.zero; }
            slime.isInAbility = false;
            if (slime.activeAbility == this) slime.activeAbility = null;
        }
        if (!IsDestroyed) gameObject.SetActive(false);
    }
}
