// Stand-in for the game's Teleport ability (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>
/// The teleport, run by its InstantAbility's funcOnEnter (the host adds CastAbility as listener). The first cast
/// places an indicator radius (times the caster's size) along the aim; the next cast moves the caster there.
/// </summary>
public partial class Teleport : MonoBehaviour
{
    public Fix radius = (Fix)6;
    public InstantAbility instantAbility;
    public TeleportIndicator teleportIndicator;
    public TeleportIndicator indicatorPrefab;

    private void Awake() { instantAbility = GetComponent<InstantAbility>(); }

    public void CastAbility()
    {
        var info = instantAbility != null ? instantAbility.playerInfo : null;
        var slime = info != null ? info.slimeController : null;
        if (slime == null || slime.IsDestroyed || slime.body == null) return;
        var player = PlayerHandler.Get().GetPlayer(info.playerId);
        Fix scale = player != null ? player.Scale : Fix.One;
        var ft = GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();
        ft.position = slime.body.position;
        if (teleportIndicator == null || teleportIndicator.IsDestroyed)
        {
            if (indicatorPrefab == null) return;
            Vec2 at = slime.body.position + AbilityMonoBehaviour.Aim(info) * (radius * scale);
            teleportIndicator = FixTransform.InstantiateFixed(indicatorPrefab, at);
            teleportIndicator.SetScale(scale);
            return;
        }
        var target = teleportIndicator.GetComponent<FixTransform>();
        if (target != null) slime.body.position = target.position;
        AudioManager.Get()?.Play("teleport2", 0f, 0.1f);
        teleportIndicator.used = true;
    }
}
