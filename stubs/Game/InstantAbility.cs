// Stand-in for the game's InstantAbility (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;
using UnityEngine.Events;

/// <summary>An ability that acts at once on cast: plays its sound, spawns its effect, starts its Invisibility (if isInvisibilty) and runs funcOnEnter.</summary>
public partial class InstantAbility : AbilityMonoBehaviour
{
    public UnityEvent funcOnEnter = new UnityEvent();
    public GameObject EffectOnEnter;
    public string AudioOnCast = "";
    public bool isInvisibilty;
    public PlayerInfo playerInfo;
    public int ownerId = -1;

    public int GetPlayerId() => playerInfo != null ? playerInfo.playerId : ownerId;

    public void SetCoolDown(Fix cooldown) { Cooldown = cooldown; }

    public bool IsCastable(Player player) => player != null && player.IsAlive;

    public void EnterAbility(PlayerInfo playerInfo)
    {
        this.playerInfo = playerInfo;
        ownerId = playerInfo.playerId;
        if (!string.IsNullOrEmpty(AudioOnCast)) AudioManager.Get()?.Play(AudioOnCast, 0f, 0f);
        if (EffectOnEnter != null)
        {
            var slime = playerInfo.slimeController;
            Vec2 at = slime != null && slime.body != null ? slime.body.position : Vec2.zero;
            FixTransform.InstantiateFixed(EffectOnEnter, at);
        }
        if (isInvisibilty) GetComponent<Invisibility>()?.Enter();
        funcOnEnter?.Invoke();
    }

    public override bool CanCast(Player player) => IsCastable(player);
    public override void Cast(PlayerInfo playerInfo) => EnterAbility(playerInfo);
}
