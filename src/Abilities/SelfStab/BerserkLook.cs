/*
 * Draws and voices a self-stab sequence on one slime player, driven each frame from LateUpdate by
 * a SelfStabManager.State that it reads but never writes. Create builds a free-standing game
 * object, and Init caches the slime's sprite renderer and player material colours and hangs the
 * knife, hilt, glow, arms, hands and eyes off the slime sprite. LateUpdate branches on the state's
 * phase: the timed knife animation while the phase is Stab, then berserk, dying, finale and melt
 * from the remaining time, or a short withdraw fade once End(Cancelled) has been called. The
 * component tints the shared player material and reshapes the sprite transform, and Restore puts
 * both back whenever it ends. OnStabbed, OnJump and End are outside events, and a freeze or time
 * stop pauses its clocks.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// Kendini bıçaklama sırasında ve sonrasında oyuncunun görünüşü: bıçak animasyonu, berserk renkleri, gözler ve hale,
    /// kan, kalp atışı sesi, topallama, erime ve ölüm kalıntısı. Yalnızca görsel ve ses.
    /// </summary>
    internal sealed class BerserkLook : MonoBehaviour
    {
        /// <summary>
        /// End treats these differently. Cancelled starts a fade and keeps the object alive, Killed
        /// and Died play a burst before tearing down, and Quiet matches no case, so it goes
        /// straight to Restore and Destroy with no effect.
        /// </summary>
        public enum EndKind { Quiet, Cancelled, Killed, Died }
        /// <summary>
        /// Reads the slime's private sprite renderer field. If this gives null, Init stops early
        /// and every per-frame and event method sees a null slimeRen and does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> slimeRenRef = AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");
        /// <summary>
        /// Init saves the colour under ShadowId as origBody and the one under MainId as origShade.
        /// SetColors and Restore write back with the same pairing, so the values stay consistent.
        /// </summary>
        private static readonly int ShadowId = Shader.PropertyToID("_ShadowColor");
        private static readonly int MainId = Shader.PropertyToID("_MainColor");
        private static readonly int ReflId = Shader.PropertyToID("_ReflectionColour");
        /// <summary>
        /// Berserk targets that UpdateStab and UpdateBerserk blend toward from the saved originals.
        /// The dying pair takes over as the remaining time runs out.
        /// </summary>
        private static readonly Color BodyBerserk = new(0.82f, 0.08f, 0.30f, 1f);
        private static readonly Color ShadeBerserk = new(0.32f, 0.04f, 0.42f, 1f);
        private static readonly Color ReflBerserk = new(1f, 0.38f, 0.62f, 1f);
        private static readonly Color BodyDying = new(0.30f, 0.02f, 0.10f, 1f);
        private static readonly Color ShadeDying = new(0.09f, 0.01f, 0.12f, 1f);
        private static readonly Color AuraColor = new(0.75f, 0.02f, 0.22f, 1f);
        /// <summary>
        /// Used only by PlayerPos, to find an active ability object while the slime's own game
        /// object is inactive.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");

        private SelfStabManager.State state;
        private SlimeController slime;
        private SpriteRenderer slimeRen;
        private Material mat;
        /// <summary>
        /// Valid only when colorsSaved is true. Otherwise they stay default black, but eyes still
        /// use origBody as a base colour.
        /// </summary>
        private Color origBody, origShade, origRefl;
        /// <summary>
        /// Set only when the material has the shadow property. It gates every material write, so
        /// without it no tinting happens and nothing needs restoring.
        /// </summary>
        private bool colorsSaved;
        private Transform spriteT;
        /// <summary>
        /// Captured once in Init. SetShape rebuilds scale and position from these each frame, so
        /// squashes never pile up on one another.
        /// </summary>
        private Vector3 baseLocalScale;
        private Vector3 baseLocalPos;
        /// <summary>
        /// False when the sprite renderer sits on the slime's root transform. In that case SetShape
        /// and every shaping branch are skipped.
        /// </summary>
        private bool canShape;
        /// <summary>
        /// Set by SetShape and cleared by Restore, so the transform is reset only if it was
        /// actually changed.
        /// </summary>
        private bool shaped;
        private SpriteRenderer knife, eyes, aura, knifeHilt, knifeGlow;
        private readonly SpriteRenderer[] arms = new SpriteRenderer[2], hands = new SpriteRenderer[2];
        /// <summary>
        /// Set by PlaceKnife when the pivot is closer than contact distance. UpdateKnifeHilt reads
        /// it to decide whether the hilt and glow show.
        /// </summary>
        private bool knifeInside;

        /// <summary>
        /// age and jellyAge advance in LateUpdate. age drives every sine wobble and the since-stab
        /// timings. The other timers count down by dt and are refilled when they reach zero.
        /// </summary>
        private float age, beatTimer, beatPulse, bloodTimer, ghostTimer, sweatTimer;
        private int lastStage;
        private bool knifeDropped, soulSent, lastBeatDone;
        /// <summary>
        /// A value of -1 means unset. stabbedAt stays -1 until OnStabbed, lastLimp until the first
        /// limp phase is seen, and cancelAt until End(Cancelled). A value of cancelAt of zero or
        /// more switches LateUpdate to the cancel branch.
        /// </summary>
        private float stabbedAt = -1f, lastLimp = -1f, cancelAt = -1f, cancelDist;
        private Vector3 lastPos;
        private bool hasLastPos;
        /// <summary>
        /// jellyAge starts at 10, so the damped wobble has long died out before the first Jiggle
        /// restarts it at 0.
        /// </summary>
        private float insert, jellyAmp, jellyAge = 10f;
        /// <summary>
        /// Starts below every threshold, so the first Crossed check at 0.15 can fire on the frame
        /// the stab time first reaches it.
        /// </summary>
        private float prevStabT = -1f;
        /// <summary>
        /// Delays the first bleed sound by 2.5 seconds of unfrozen, pre-finale berserk time.
        /// </summary>
        private float bleedSoundTimer = 2.5f;
        private float gurgleTimer;
        private float boostTimer;
        private Vector3 boostLast;
        /// <summary>
        /// Static, so it counts OnJump calls across all instances.
        /// </summary>
        internal static int JumpSounds;
        /// <summary>
        /// Passed as the appear factor in berserk, which draws the stuck knife 2.1 times its
        /// stab-phase size.
        /// </summary>
        private const float StuckKnifeScale = 2.1f;
        private float currentDist;
        private SpriteRenderer woundStain;
        /// <summary>
        /// Finale fraction where slumping ends and melting begins. ShapeBerserk eases the slump
        /// over 0 to MeltStart, and Melt runs above it.
        /// </summary>
        private const float MeltStart = 0.18f;
        private bool meltStarted;
        private float meltTimer, meltSoundTimer;
        private MeltPool meltPool;
        private AudioSource heartLoop;
        private float heartPulseTimer;

        /// <summary>
        /// Read-only views of internal renderers and values, for debugging.
        /// </summary>
        internal SpriteRenderer DebugEyes => eyes;
        internal Color DebugOriginalBody => origBody;
        internal SpriteRenderer DebugHand => hands[0];
        internal SpriteRenderer DebugArm => arms[0];
        internal SpriteRenderer DebugKnife => knife;
        internal SpriteRenderer DebugKnifeHilt => knifeHilt;
        internal SpriteRenderer DebugWound => woundStain;
        internal AudioSource DebugHeartLoop => heartLoop;
        internal float DebugInsert => insert;
        internal bool DebugMelting => meltStarted;
        internal MeltPool DebugMeltPool => meltPool;

        /// <summary>
        /// Builds a one-line text dump of sprite bounds, scales, rotation, physics radius and knife
        /// position. It returns a fixed marker string when Init never found a renderer, and reports
        /// the radius as -1 once the slime is gone.
        /// </summary>
        internal string DebugGeometry()
        {
            if (slimeRen == null || spriteT == null)
                return "yok";
            Bounds b = SpriteBounds();
            float radius = state.Slime != null && !state.Slime.IsDestroyed ? (float)state.Slime.playerPhysics.radius : -1f;
            return $"sprite {(slimeRen.sprite ? slimeRen.sprite.name : "-")} yari boy {b.extents.x:0.00}x{b.extents.y:0.00} merkez {b.center.x:0.00},{b.center.y:0.00} " +
                $"olcek {spriteT.lossyScale.x:0.00},{spriteT.lossyScale.y:0.00} donme {spriteT.eulerAngles.z:0} yaricap {radius:0.00} " +
                $"bicak {knife.transform.localPosition.x:0.00},{knife.transform.localPosition.y:0.00}";
        }

        /// <summary>
        /// The object is not parented to the slime. Its position is driven from PlayerPos in
        /// UpdateAura, and teardown goes through End, UpdateCancel or OnDestroy.
        /// </summary>
        public static BerserkLook Create(SelfStabManager.State state)
        {
            BerserkLook look = new GameObject("MitarelMod_SelfStab").AddComponent<BerserkLook>();
            look.Init(state);
            return look;
        }

        /// <summary>
        /// Returns right after caching when the slime or its renderer is missing, which leaves the
        /// component inert. Every renderer it creates copies slimeRen's sorting layer, so this
        /// early return must stay ahead of them.
        /// </summary>
        private void Init(SelfStabManager.State s)
        {
            state = s;
            slime = s.Slime;
            slimeRen = slime != null ? slimeRenRef(slime) : null;
            if (slimeRen == null)
                return;
            mat = slime.GetPlayerMaterial();
            if (mat != null && mat.HasProperty(ShadowId))
            {
                origBody = mat.GetColor(ShadowId);
                origShade = mat.GetColor(MainId);
                origRefl = mat.GetColor(ReflId);
                colorsSaved = true;
            }
            spriteT = slimeRen.transform;
            // Compares the renderer's transform with the slime root. Shaping only touches a child
            // sprite transform.
            canShape = spriteT != slime.transform;
            baseLocalScale = spriteT.localScale;
            baseLocalPos = spriteT.localPosition;
            // Sorting orders are relative to the slime: aura -2 behind, eyes and wound +1, arms
            // +2, knife and glow +3, hilt +4, hands +4 and +5. PlaceKnife later moves the knife to
            // -1 while it is inside.
            knife = NewRenderer("StabKnife", spriteT, BloodArt.Knife, slimeRen.sortingOrder + 3, IceArt.DefaultSpriteMaterial);
            knifeGlow = NewRenderer("StabKnifeGlow", knife.transform, IceArt.Glow, slimeRen.sortingOrder + 3, IceArt.DefaultSpriteMaterial);
            knifeGlow.transform.localPosition = new Vector3(0.22f, 0f, 0f);
            knifeHilt = NewRenderer("StabKnifeHilt", knife.transform, BloodArt.KnifeHilt, slimeRen.sortingOrder + 4, IceArt.DefaultSpriteMaterial);
            // The hilt and glow stay hidden until UpdateKnifeHilt sees the knife inside.
            knifeGlow.enabled = knifeHilt.enabled = false;
            // A zero scale keeps the knife invisible until UpdateStab's first PlaceKnife gives it
            // a size.
            knife.transform.localScale = Vector3.zero;
            for (int i = 0; i < 2; i++)
            {
                // Arms and hands use the player material, so they pick up the same berserk tint as
                // the body. Sliced draw mode lets PlaceArms stretch the arm through its size.
                arms[i] = NewRenderer("StabArm" + i, spriteT, BloodArt.Arm, slimeRen.sortingOrder + 2, mat);
                arms[i].drawMode = SpriteDrawMode.Sliced;
                arms[i].enabled = false;
                hands[i] = NewRenderer("StabHand" + i, spriteT, BloodArt.SlimeHand, slimeRen.sortingOrder + 4 + i, mat);
                hands[i].enabled = false;
            }
            // Starts with no sprite. UpdateEyes fetches a mask matching the slime's current sprite
            // each time the eyes show.
            eyes = NewRenderer("BerserkEyes", spriteT, null, slimeRen.sortingOrder + 1, IceArt.DefaultSpriteMaterial);
            eyes.enabled = false;
            // Parented to this component's own object, which UpdateAura moves to PlayerPos. This
            // lets the aura stay put even when the slime sprite is hidden.
            aura = NewRenderer("BerserkAura", transform, IceArt.Glow, slimeRen.sortingOrder - 2, IceArt.DefaultSpriteMaterial);
            aura.color = Color.clear;
            BloodSounds.Play(BloodSounds.Kind.Draw, 1f, 1f);
        }

        /// <summary>
        /// SetParent with worldPositionStays false puts the new renderer at its parent's local
        /// origin with identity local rotation and scale. A null material falls back to the default
        /// sprite material.
        /// </summary>
        private SpriteRenderer NewRenderer(string name, Transform parent, Sprite sprite, int order, Material material)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            var r = obj.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sharedMaterial = material != null ? material : IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = slimeRen.sortingLayerID;
            r.sortingOrder = order;
            return r;
        }

        /// <summary>
        /// The this == null test uses Unity's destroyed-object comparison, so calls after Destroy
        /// are ignored. Setting stabbedAt starts the 0.25 second white flash and the 0.15 second
        /// eye fade-in in UpdateBerserk, and insert = 1 marks the knife as fully in for
        /// End(Cancelled).
        /// </summary>
        public void OnStabbed()
        {
            if (this == null || slimeRen == null)
                return;
            stabbedAt = age;
            insert = 1f;
            Vector3 pos = WoundPosition();
            int layer = BloodFx.EffectLayer;
            BloodFx.Flash(pos, 5f, layer, 30, 0.95f);
            BloodFx.Ring(pos, 0.6f, 8f, new Color(1f, 0.12f, 0.30f, 1f), layer, 31, 0.45f);
            BloodFx.Ring(pos, 0.4f, 5.5f, new Color(0.5f, 0.04f, 0.45f, 0.9f), layer, 31, 0.6f);
            BloodFx.Ring(pos, 0.3f, 11f, new Color(1f, 0.9f, 0.92f, 0.9f), layer, 32, 0.22f);
            // EntryDir is in sprite-local space, so the burst points away from the body on
            // whichever side the sprite currently faces.
            Vector2 away = (Vector2)spriteT.TransformDirection(EntryDir()).normalized;
            BloodFx.Burst(pos, 34, 10f, 0.44f, layer, 33, away * 0.6f);
            for (int i = 0; i < 14; i++)
                BloodFx.Ember(pos, (away + VisualRandom.InsideUnitCircle() * 0.9f) * VisualRandom.Range(6f, 13f), layer, 34);
            BloodSounds.Play(BloodSounds.Kind.StabSquelch, 1f, 1f);
            BloodSounds.Play(BloodSounds.Kind.BloodSplatter, 1f, 1f);
            BloodSounds.Play(BloodSounds.Kind.Crunch, 0.5f, 0.8f);
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.45f, 1f);
            Jiggle(0.24f);
            IceVisuals.ShakeCamera(1f);
        }

        /// <summary>
        /// Effects spawn half a unit below the player position at slime order +4. The streak is
        /// turned -90 degrees and sent upward, marking the jump trail under the feet.
        /// </summary>
        public void OnJump()
        {
            if (this == null || slimeRen == null)
                return;
            Vector3 feet = PlayerPos() + Vector3.down * 0.5f;
            int lid = slimeRen.sortingLayerID;
            int ord = slimeRen.sortingOrder + 4;
            BloodFx.Ring(feet, 0.5f, 6f, new Color(1f, 0.15f, 0.32f, 0.95f), lid, ord, 0.3f);
            for (int i = 0; i < 8; i++)
            {
                float side = i % 2 == 0 ? 1f : -1f;
                BloodFx.Blob(feet, new Vector2(side * VisualRandom.Range(3f, 7f), VisualRandom.Range(1f, 4f)), VisualRandom.Range(0.15f, 0.3f), lid, ord);
            }
            var streak = Debris.Spawn(BloodArt.Streak, feet, 2.2f, new Color(1f, 0.2f, 0.35f, 0.8f), lid, ord - 3);
            streak.transform.rotation = Quaternion.Euler(0f, 0f, -90f);
            streak.MaxLife = 0.3f;
            streak.Velocity = Vector2.up * 6f;
            BloodSounds.Play(BloodSounds.Kind.FleshHit, 0.9f, VisualRandom.Range(0.95f, 1.12f));
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 0.35f, 1f);
            JumpSounds++;
        }

        /// <summary>
        /// Only Cancelled returns early. Every other kind ends in Restore and Destroy in the same
        /// call.
        /// </summary>
        public void End(EndKind kind)
        {
            if (this == null)
                return;
            switch (kind)
            {
                case EndKind.Cancelled:
                    // Only the first cancel is recorded. cancelDist freezes the knife's current
                    // distance, so UpdateCancel withdraws from exactly where it was.
                    if (cancelAt < 0f)
                    {
                        cancelAt = age;
                        cancelDist = currentDist;
                        // No burst when the knife had barely entered (insert 0.05 or less), for
                        // example a cancel during the hover part of the stab.
                        if (insert > 0.05f && slimeRen != null)
                            BloodFx.Burst(WoundPosition(), 8, 5f, 0.3f, slimeRen.sortingLayerID, slimeRen.sortingOrder + 4, default);
                    }
                    return;
                case EndKind.Killed:
                    if (slimeRen != null)
                    {
                        Vector3 pos = PlayerPos();
                        BloodFx.Flash(pos, 4f, BloodFx.EffectLayer, 30, 0.75f);
                        BloodFx.Burst(pos, 34, 10f, 0.42f, BloodFx.EffectLayer, 31, default);
                        BloodSounds.Play(BloodSounds.Kind.DeathSplatter, 1f, 1f);
                        BloodSounds.Play(BloodSounds.Kind.BloodSplatter, 0.9f, 1f);
                    }
                    break;
                case EndKind.Died:
                    // FinalBurst checks slimeRen itself, stops the heart loop, finishes the melt
                    // pool and may leave remains on the ground below.
                    FinalBurst();
                    break;
            }
            // OnDestroy calls Restore again. The second call rewrites the same saved colours, and
            // the shape reset is skipped because shaped was already cleared.
            Restore();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Covers every way the object can be destroyed, including a scene unload, so the
            // player material and sprite transform are not left tinted or squashed.
            Restore();
            // The knife, wound stain, eyes, arms and hands hang off the slime sprite, not off this
            // object, so they have to be destroyed by hand. The hilt, glow and aura are not
            // destroyed here. The hilt and glow are children of the knife and go with it, and the
            // aura is a child of this object.
            if (knife != null)
                Destroy(knife.gameObject);
            if (woundStain != null)
                Destroy(woundStain.gameObject);
            if (eyes != null)
                Destroy(eyes.gameObject);
            foreach (SpriteRenderer a in arms)
                if (a != null)
                    Destroy(a.gameObject);
            foreach (SpriteRenderer h in hands)
                if (h != null)
                    Destroy(h.gameObject);
        }

        /// <summary>
        /// Writes the saved colours back into the shared player material.
        /// </summary>
        private void Restore()
        {
            if (colorsSaved && mat != null)
            {
                mat.SetColor(ShadowId, origBody);
                mat.SetColor(MainId, origShade);
                mat.SetColor(ReflId, origRefl);
            }
            if (shaped && spriteT != null)
            {
                shaped = false;
                Vector3 ls = spriteT.localScale;
                // Keeps the sign of the current x scale as the facing, as SetShape does, and
                // restores only the magnitude from the base scale.
                spriteT.localScale = new Vector3(Mathf.Sign(ls.x) * Mathf.Abs(baseLocalScale.x), baseLocalScale.y, ls.z);
                spriteT.localPosition = baseLocalPos;
                spriteT.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Picks the best position in order: the first active ability object that has an
        /// IAbilityComponent while the slime object is inactive, then the player record's position
        /// (z becomes 0 through the Vector2 cast), then the slime renderer, then this object.
        /// </summary>
        private Vector3 PlayerPos()
        {
            SlimeController slime = state.Slime;
            if (slime != null && !slime.IsDestroyed && !slime.gameObject.activeInHierarchy)
            {
                List<AbilityMonoBehaviour> all = abilitiesRef(slime);
                if (all != null)
                    foreach (AbilityMonoBehaviour a in all)
                        if (a != null && !a.IsDestroyed && a.gameObject.activeInHierarchy && a.GetComponent<IAbilityComponent>() != null)
                            return a.transform.position;
            }
            Player player = PlayerHandler.Get()?.GetPlayer(state.PlayerId);
            if (player != null)
                return (Vector2)player.Position;
            return slimeRen != null ? slimeRen.transform.position : transform.position;
        }

        /// <summary>
        /// True only when the slime renderer exists, is enabled and is active in the hierarchy. It
        /// gates every drawn piece attached to the body.
        /// </summary>
        private bool SlimeVisible =>
            slimeRen != null && slimeRen.enabled && slimeRen.gameObject.activeInHierarchy;

        /// <summary>
        /// Falls back to a unit box at the origin when the renderer has no sprite.
        /// </summary>
        private Bounds SpriteBounds()
        {
            if (slimeRen.sprite == null)
                return new Bounds(Vector3.zero, Vector3.one);
            return slimeRen.sprite.bounds;
        }

        /// <summary>
        /// Gives the body ellipse in sprite-local units from the physics radius. worldY is
        /// multiplied by base/current y scale, which cancels any squash SetShape applied, so the
        /// frame does not shrink as the body does. Example: radius 0.76 and world y scale 0.5 give
        /// zoom 1.52, ex 1.596 and ey 1.444. The centre is always the local origin.
        /// </summary>
        private void BodyFrame(out Vector3 c, out float ex, out float ey)
        {
            float radius = slime != null && !slime.IsDestroyed && slime.playerPhysics != null ? (float)slime.playerPhysics.radius : 0.76f;
            float worldY = Mathf.Abs(spriteT.lossyScale.y);
            if (canShape && Mathf.Abs(spriteT.localScale.y) > 0.0001f)
                worldY *= Mathf.Abs(baseLocalScale.y / spriteT.localScale.y);
            float zoom = Mathf.Max(0.2f, radius / Mathf.Max(0.0001f, worldY));
            c = Vector3.zero;
            ex = zoom * 1.05f;
            ey = zoom * 0.95f;
        }

        /// <summary>
        /// A unit vector (0.96² + 0.28² = 1) pointing right and a little down in sprite space. It
        /// mirrors with the sprite whenever the x scale is negative.
        /// </summary>
        private static Vector3 EntryDir() => new Vector3(0.96f, -0.28f, 0f);

        /// <summary>
        /// Distance along d to 80% of the way to the ellipse edge. With ex 1.6, ey 1.44 and
        /// EntryDir: n = 0.36 + 0.0378 = 0.3978, sqrt 0.6307, result 1.268. A zero d would divide
        /// by zero; only EntryDir is passed.
        /// </summary>
        private static float SurfaceDist(Vector3 d, float ex, float ey)
        {
            float n = d.x / ex * (d.x / ex) + d.y / ey * (d.y / ey);
            return 0.8f / Mathf.Sqrt(n);
        }

        /// <summary>
        /// Knife geometry is all a fraction of ex. For ex 1.6: length 2.96, contact distance 2.368
        /// and full depth 0.888. The knife pivot counts as inside once its distance from the entry
        /// point drops below contact.
        /// </summary>
        private static float KnifeLength(float ex) => ex * 1.85f;

        private static Vector3 KnifeScale(float len) => new Vector3(len, len * 1.55f, 1f);

        private static float ContactDist(float ex) => KnifeLength(ex) * 0.8f;

        private static float FullDist(float ex) => KnifeLength(ex) * 0.3f;

        /// <summary>
        /// The wound spot on the belly, in sprite-local space. The knife, wound stain and blood all
        /// use it.
        /// </summary>
        private Vector3 EntryPoint(Vector3 c, float ex, float ey) => c + EntryDir() * SurfaceDist(EntryDir(), ex, ey);

        /// <summary>
        /// Uses the sprite-local entry point while the body is drawn, otherwise the player
        /// position, so effects still appear when the slime sprite is hidden.
        /// </summary>
        private Vector3 WoundPosition()
        {
            if (SlimeVisible && spriteT != null)
            {
                BodyFrame(out var c, out var ex, out var ey);
                return spriteT.TransformPoint(EntryPoint(c, ex, ey));
            }
            return PlayerPos();
        }

        /// <summary>
        /// Inside, the knife drops to one order behind the slime, so the body covers the buried
        /// part of the blade. Outside it sits three orders above.
        /// </summary>
        private void PlaceKnife(Vector3 pivot, float angleDeg, float len, float appear, bool inside)
        {
            knife.transform.localPosition = pivot;
            knife.transform.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
            knife.transform.localScale = KnifeScale(len) * appear;
            knife.sortingOrder = inside ? slimeRen.sortingOrder - 1 : slimeRen.sortingOrder + 3;
            knifeInside = inside;
        }

        /// <summary>
        /// Records currentDist for End(Cancelled). The pivot sits dist outward along EntryDir from
        /// the entry point. The angle points the knife back toward the centre, about 163.7 degrees
        /// for the fixed direction.
        /// </summary>
        private void PlaceKnifeAtBelly(Vector3 c, float ex, float ey, float dist, float appear, Vector3 jitter)
        {
            currentDist = dist;
            Vector3 entry = EntryPoint(c, ex, ey);
            Vector3 dir = EntryDir();
            float angle = Mathf.Atan2(-dir.y, -dir.x) * Mathf.Rad2Deg;
            PlaceKnife(entry + dir * dist + jitter, angle, KnifeLength(ex), appear, dist < ContactDist(ex));
        }

        /// <summary>
        /// Draws two arms from fixed shoulder points toward grip points on the knife. reach 0
        /// leaves the hands at the shoulders and hides both parts, and reach 1 puts the hands on
        /// the grips. Each arm is a sliced sprite centred between shoulder and hand and sized to
        /// their distance plus one thickness. Hand scale reaches full size at reach 0.5.
        /// </summary>
        private void PlaceArms(Vector3 c, float ex, float ey, float reach)
        {
            float thick = ey * 0.38f;
            Vector3[] shoulders =
            {
                c + new Vector3(ex * 0.45f, ey * 0.32f, 0f),
                c + new Vector3(ex * 0.6f, -ey * 0.08f, 0f),
            };
            float[] grip = { -0.13f, 0.03f };
            for (int i = 0; i < 2; i++)
            {
                // Converts a grip point on the knife's local x axis into sprite-local space,
                // flattened to z 0, so the arms follow the knife's rotation and jitter.
                Vector3 pivot = knife.transform.TransformPoint(new Vector3(grip[i], 0f, 0f));
                Vector3 hand = spriteT.InverseTransformPoint(pivot);
                hand.z = 0f;
                Vector3 target = Vector3.Lerp(shoulders[i], hand, reach);
                Vector3 diff = target - shoulders[i];
                float len = diff.magnitude;
                arms[i].enabled = SlimeVisible && reach > 0.02f && len > 0.01f;
                hands[i].enabled = SlimeVisible && reach > 0.02f;
                arms[i].transform.localPosition = (shoulders[i] + target) * 0.5f;
                arms[i].transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg);
                arms[i].size = new Vector2(len + thick, thick);
                hands[i].transform.localPosition = target;
                hands[i].transform.localRotation = knife.transform.localRotation * Quaternion.Euler(0f, 0f, 90f);
                hands[i].transform.localScale = Vector3.one * ex * 0.9f * Mathf.Clamp01(reach * 2f);
            }
        }

        /// <summary>
        /// Runs after the frame's Update calls, so the tint and sprite shaping are applied after
        /// other scripts have moved the slime.
        /// </summary>
        private void LateUpdate()
        {
            if (slimeRen == null)
                return;
            float dt = Time.deltaTime;
            bool frozen = FreezeBridge.IsPlayerFrozen(state.PlayerId) || GameTime.IsTimeStopped();
            // The clocks stop while frozen, but keep running during a cancel so the 0.4 second
            // fade still completes.
            if (!frozen || cancelAt >= 0f)
            {
                age += dt;
                jellyAge += dt;
            }
            BodyFrame(out var c, out var ex, out var ey);
            // The cancel branch skips the aura update and lastPos, so the aura only fades through
            // UpdateCancel's own multiplier.
            if (cancelAt >= 0f)
            {
                UpdateCancel(c, ex, ey);
                UpdateKnifeHilt();
                return;
            }
            float strength = 1f;
            float dying = 0f;
            if (state.Phase == SelfStabManager.Phase.Stab)
                UpdateStab((float)state.StabTime, c, ex, ey, frozen, dt);
            else
            {
                // strength falls from 1 to 0 over the last BerserkTime of remaining time. dying
                // stays 0 until remaining drops below DyingTime, then rises to 1 at zero. For
                // example, remaining equal to half of DyingTime gives dying 0.5.
                float remaining = (float)state.Remaining;
                strength = Mathf.Clamp01(remaining / (float)SelfStabTuning.BerserkTime);
                dying = 1f - Mathf.Clamp01(remaining / (float)SelfStabTuning.DyingTime);
                UpdateBerserk(strength, dying, remaining, frozen, c, ex, ey, dt);
            }
            UpdateAura(strength, dying, frozen, dt);
            UpdateKnifeHilt();
            // Stored for Afterimages, which derives speed from the position change since the
            // previous frame.
            lastPos = PlayerPos();
            hasLastPos = true;
        }

        /// <summary>
        /// Animates the knife against the stab clock t. It hovers and appears until 0.6, approaches
        /// to contact by 2.4, pushes in until 2.8 and settles by 3.05. It then makes five stepped
        /// pushes to deep until total - 1.15, twists until total - 0.45, and plunges to full depth.
        /// One-shot effects fire through Crossed, which compares t with the previous frame's t.
        /// </summary>
        private void UpdateStab(float t, Vector3 c, float ex, float ey, bool frozen, float dt)
        {
            float total = (float)SelfStabTuning.StabTime;
            float len = KnifeLength(ex);
            float contact = ContactDist(ex);
            float full = FullDist(ex);
            // For ex 1.6 (length 2.96, contact 2.368): hover is 3.808 and deep is 1.48, both
            // measured from the entry point.
            float hover = contact + ex * 0.9f;
            float deep = contact - len * 0.3f;
            const float pushEnd = 2.8f;
            const float settleEnd = 3.05f;
            float twistStart = total - 1.15f;
            float plungeStart = total - 0.45f;
            // Tremble grows from 0.004 to 0.05 of twice ey as t runs from 0 to total.
            float shake = Mathf.Lerp(0.004f, 0.05f, t / total) * ey * 2f;
            Vector3 jitter = VisualRandom.InsideUnitCircle() * shake * 0.5f;
            int lid = slimeRen.sortingLayerID;
            int ord = slimeRen.sortingOrder;

            if (Crossed(t, 0.15f))
            {
                Jiggle(0.1f);
                BloodSounds.Play(BloodSounds.Kind.Draw, 0.8f, 0.8f);
            }
            if (Crossed(t, pushEnd))
            {
                Jiggle(0.14f);
                Vector3 wound = WoundPosition();
                Vector2 away = (Vector2)spriteT.TransformDirection(EntryDir()).normalized;
                BloodFx.Spray(wound, away, 14, lid, ord + 5);
                BloodSounds.Play(BloodSounds.Kind.Squelch, 1f, 1.1f);
                BloodSounds.Play(BloodSounds.Kind.Crunch, 0.4f, 1.3f);
            }
            if (Crossed(t, twistStart))
            {
                Jiggle(0.08f);
                BloodSounds.Play(BloodSounds.Kind.Squelch, 1f, 0.7f);
            }

            float dist;
            float sx = 1f, sy = 1f, lean = 0f, twist = 0f, appear = 1f;
            if (t < 0.6f)
            {
                // EaseOutBack overshoots to about 1.1 before settling at 1, so the knife pops
                // slightly too large as it appears.
                appear = EaseOutBack(Mathf.Clamp01(t / 0.45f));
                dist = hover + ex * 0.6f;
                lean = 3f * Mathf.Clamp01(t / 0.3f);
                // About ten twinkles a second on average at any frame rate, since the chance
                // scales with dt.
                if (VisualRandom.Range(0f, 1f) < dt * 10f)
                    IceVisuals.Twinkle(knife.transform.TransformPoint(new Vector3(0.6f, 0.05f, 0f)), 0.7f, lid, ord + 6);
            }
            else if (t < 2.4f)
            {
                float k = Smooth01((t - 0.6f) / 1.8f);
                dist = Mathf.Lerp(hover + ex * 0.6f, contact + ex * 0.05f, k);
                lean = Mathf.Lerp(3f, 7f, k);
            }
            else if (t < pushEnd)
            {
                float k = Smooth01((t - 2.4f) / (pushEnd - 2.4f));
                dist = Mathf.Lerp(contact + ex * 0.05f, contact - len * 0.02f, k);
                sx = 1f - 0.05f * k;
                sy = 1f + 0.03f * k;
                lean = 7f;
            }
            else if (t < settleEnd)
            {
                float k = EaseOut((t - pushEnd) / (settleEnd - pushEnd));
                dist = Mathf.Lerp(contact - len * 0.02f, contact - len * 0.1f, k);
                lean = Mathf.Lerp(7f, -3f, k);
                sy = 1f - 0.06f * (1f - k);
            }
            else if (t < twistStart)
            {
                // The span from settle to twist is cut into five steps. Each step eases in over
                // its first 55%, then holds. Example with a 2.5 second span: step 0.5, and at 1.2
                // seconds in pos is 2.4, push 2, within 0.727 and EaseInOut 0.851, giving progress
                // 0.570.
                float step = (twistStart - settleEnd) / 5f;
                float pos = (t - settleEnd) / step;
                // Capped at 4, so the fifth step finishes exactly at progress 1 (deep) instead of
                // starting a sixth.
                int push = Mathf.Min(4, (int)pos);
                float within = Mathf.Clamp01((pos - push) / 0.55f);
                float progress = (push + EaseInOut(within)) / 5f;
                dist = Mathf.Lerp(contact - len * 0.1f, deep, progress);
                bool pushing = within < 1f;
                sx = 1f + 0.04f * progress + (pushing ? 0.02f : 0f);
                sy = 1f - 0.05f * progress - (pushing ? 0.02f : 0f);
                lean = 2f + (pushing ? -2f : 0f);
                // Skips step 0, since settling already played its own squelch. Later step starts
                // each add a wobble, a squelch and a small spray.
                if (Crossed(t, settleEnd + step * push) && push > 0)
                {
                    Jiggle(0.05f);
                    BloodSounds.Play(BloodSounds.Kind.Squelch, Mathf.Lerp(0.6f, 1f, progress), VisualRandom.Range(0.85f, 1.1f));
                    BloodFx.Spray(WoundPosition(), (Vector2)spriteT.TransformDirection(EntryDir()).normalized, 5, lid, ord + 5);
                }
            }
            else if (t < plungeStart)
            {
                float k = (t - twistStart) / (plungeStart - twistStart);
                dist = deep;
                // One and a half sine cycles of twist, with amplitude falling from 14 to 7 degrees
                // across the phase.
                twist = Mathf.Sin(k * Mathf.PI * 3f) * 14f * (1f - k * 0.5f);
                sx = 1.05f + 0.03f * Mathf.Sin(t * 30f);
                sy = 0.94f;
                lean = 4f * Mathf.Sin(t * 20f);
            }
            else
            {
                // EaseIn is cubic, so the final plunge starts slowly and snaps to full depth at
                // the end.
                float k = EaseIn((t - plungeStart) / (total - plungeStart));
                dist = Mathf.Lerp(deep, full, k);
                sy = Mathf.Lerp(0.94f, 0.8f, k);
                sx = Mathf.Lerp(1.05f, 1.16f, k);
                lean = Mathf.Lerp(4f, -8f, k);
            }

            PlaceKnifeAtBelly(c, ex, ey, dist, appear, jitter);
            // Applied after PlaceKnifeAtBelly, so the twist rotates on top of the belly angle.
            if (twist != 0f)
                knife.transform.localRotation *= Quaternion.Euler(0f, 0f, twist);
            // 0 at contact distance and 1 at full depth, clamped. For ex 1.6, dist = deep (1.48)
            // gives 0.888 / 1.48 = 0.6. Colours, eyes, wound size and blood rate all follow this
            // value.
            insert = Mathf.Clamp01((contact - dist) / (contact - full));
            // Heartbeat squash only once the knife is in.
            if (dist < contact)
            {
                sy *= 1f - 0.05f * beatPulse;
                sx *= 1f + 0.03f * beatPulse;
            }
            // reach 0 keeps the arms and hands hidden for the whole stab.
            PlaceArms(c, ex, ey, 0f);
            knife.enabled = SlimeVisible;
            UpdateWound(c, ex, ey, insert);
            if (canShape)
                SetShape(sx, sy, lean, VisualRandom.InsideUnitCircle() * shake * 0.6f, c, ey);

            if (!frozen && t > 0.8f && t < twistStart)
            {
                sweatTimer -= dt;
                if (sweatTimer <= 0f)
                {
                    sweatTimer = VisualRandom.Range(0.16f, 0.3f);
                    Vector3 at = spriteT.TransformPoint(c + new Vector3(VisualRandom.Range(-0.5f, 0.3f) * ex, ey * 0.95f, 0f));
                    var drop = Debris.Spawn(IceArt.Drop, at, VisualRandom.Range(0.25f, 0.4f),
                        new Color(0.75f, 0.92f, 1f, 1f), lid, ord + 5);
                    drop.Velocity = new Vector2(VisualRandom.Range(-1.5f, 1.5f), VisualRandom.Range(1.5f, 3f));
                    drop.Gravity = 14f;
                    drop.MaxLife = 0.6f;
                    drop.FadeStart = 0.5f;
                }
            }

            // The tint reaches at most 60% of the berserk colours, at full insertion.
            float col = insert * 0.6f;
            SetColors(Color.Lerp(origBody, BodyBerserk, col), Color.Lerp(origShade, ShadeBerserk, col), Color.Lerp(origRefl, ReflBerserk, col));
            // Eyes at stage 0 and half strength, so they only reach 0.5 alpha during the stab.
            UpdateEyes(0, insert * 0.5f);

            if (!frozen && insert > 0f)
            {
                bloodTimer -= dt;
                if (bloodTimer <= 0f)
                {
                    // Blood gets faster as insertion deepens, from one trickle every 0.16 seconds
                    // at insert near 0 to every 0.035 seconds at 1.
                    bloodTimer = Mathf.Lerp(0.16f, 0.035f, insert);
                    Vector3 wound = WoundPosition();
                    BloodFx.Trickle(wound, lid, ord + 5, Mathf.Lerp(0.2f, 0.34f, insert));
                    if (VisualRandom.Range(0f, 1f) < 0.35f)
                        BloodFx.Drip(wound, lid, ord + 5, VisualRandom.Range(0.2f, 0.32f));
                }
            }
            // The heartbeat interval shrinks from 0.95 to 0.22 seconds and its volume rises from
            // 0.55 to 1 over the stab.
            if (!frozen)
                Heartbeat(Mathf.Lerp(0.95f, 0.22f, t / total), Mathf.Lerp(0.55f, 1f, t / total), 1f);
            if (t > total * 0.4f && VisualRandom.Range(0f, 1f) < dt * 6f)
                IceVisuals.ShakeCamera(Mathf.Lerp(0.05f, 0.3f, t / total));
            // Stored last, so every Crossed check this frame compares against the previous frame's
            // t.
            prevStabT = t;
        }

        /// <summary>
        /// Creates the stain on first use. It hides when the body is hidden or amount is 0.01 or
        /// less. Size grows from 0.3 to 0.7 of ex, so ex 1.6 at amount 1 gives 1.12 by 1.456. Alpha
        /// is full from amount 0.5 up.
        /// </summary>
        private void UpdateWound(Vector3 c, float ex, float ey, float amount)
        {
            if (woundStain == null)
            {
                woundStain = NewRenderer("Wound", spriteT, BloodArt.Wound, slimeRen.sortingOrder + 1, IceArt.DefaultSpriteMaterial);
                woundStain.enabled = false;
            }
            bool show = SlimeVisible && amount > 0.01f;
            woundStain.enabled = show;
            if (!show)
                return;
            woundStain.transform.localPosition = EntryPoint(c, ex, ey);
            float size = ex * Mathf.Lerp(0.3f, 0.7f, amount);
            woundStain.transform.localScale = new Vector3(size, size * 1.3f, 1f);
            woundStain.color = new Color(1f, 1f, 1f, Mathf.Clamp01(amount * 2f));
        }

        /// <summary>
        /// True on the one frame where t first reaches at, given that prevStabT is updated at the
        /// end of UpdateStab.
        /// </summary>
        private bool Crossed(float t, float at) => prevStabT < at && t >= at;

        /// <summary>
        /// Keeps the larger of the wobble showing now and the new kick, then restarts the decay. A
        /// small kick during a big wobble does not cut it short.
        /// </summary>
        private void Jiggle(float amount)
        {
            float current = JellyValue();
            jellyAmp = Mathf.Max(Mathf.Abs(current), amount);
            jellyAge = 0f;
        }

        /// <summary>
        /// A damped sine at 22 rad/s with e^(-5t) decay. Half a second after a kick, about 8% of
        /// the amplitude remains.
        /// </summary>
        private float JellyValue() => jellyAmp * Mathf.Sin(jellyAge * 22f) * Mathf.Exp(-jellyAge * 5f);

        /// <summary>
        /// Withdraws over 0.4 seconds. The knife backs out from cancelDist to beyond contact while
        /// shrinking, the arms start at nearly full reach and retract, and the tint fades from the
        /// last insert value. The aura's alpha is multiplied by 1 - k on every frame, so it decays
        /// faster than linearly.
        /// </summary>
        private void UpdateCancel(Vector3 c, float ex, float ey)
        {
            float k = Mathf.Clamp01((age - cancelAt) / 0.4f);
            float dist = Mathf.Lerp(cancelDist, ContactDist(ex) + ex * 0.8f, EaseOut(k));
            float appear = 1f - EaseIn(k);
            PlaceKnifeAtBelly(c, ex, ey, dist, appear, Vector3.zero);
            PlaceArms(c, ex, ey, 1f - EaseIn(k));
            float fade = 1f - k;
            float col = insert * 0.6f * fade;
            SetColors(Color.Lerp(origBody, BodyBerserk, col), Color.Lerp(origShade, ShadeBerserk, col), Color.Lerp(origRefl, ReflBerserk, col));
            eyes.enabled = false;
            if (canShape)
                SetShape(1f, 1f, 0f, Vector3.zero, c, ey);
            aura.color = new Color(aura.color.r, aura.color.g, aura.color.b, aura.color.a * fade);
            // On the frame the fade completes, the object restores and destroys itself without any
            // call to End.
            if (k >= 1f)
            {
                Restore();
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// since is time from OnStabbed, or 1 when no stab was seen, which skips the flash and
        /// gives full eyes at once. finale rises from 0 to 1 over the last FinaleTime of remaining
        /// time.
        /// </summary>
        private void UpdateBerserk(float p, float dying, float remaining, bool frozen, Vector3 c, float ex, float ey, float dt)
        {
            float since = stabbedAt >= 0f ? age - stabbedAt : 1f;
            int stage = SelfStabManager.Stage(state.PlayerId);
            // Lurches only when the stage rises to 1 or 2. Stages above 2 and drops in stage pass
            // silently.
            if (stage > lastStage && stage <= 2)
                StageLurch();
            lastStage = stage;
            float finale = 1f - Mathf.Clamp01(remaining / (float)SelfStabTuning.FinaleTime);
            UpdateWound(c, ex, ey, 1f);

            if (!knifeDropped)
            {
                // The knife rests at 1.65 times full depth, about 0.5 of its length and so still
                // inside. It is pushed out by the heart pulse and by up to 0.12 ex as dying rises.
                float push = beatPulse * 0.03f * ey + dying * ex * 0.12f;
                PlaceKnifeAtBelly(c, ex, ey, FullDist(ex) * 1.65f + push, StuckKnifeScale, Vector3.zero);
                knife.enabled = SlimeVisible;
                // Finale 0.22 comes after MeltStart (0.18), so the knife falls once melting is
                // under way. DropKnife sets knifeDropped, so this runs once.
                if (finale > 0.22f)
                    DropKnife();
            }
            for (int i = 0; i < 2; i++)
            {
                arms[i].enabled = false;
                hands[i].enabled = false;
            }

            Vector3 here = PlayerPos();
            // Dash streaks need a speed between 2 and 200 units per second (squared 4 and 40000).
            // The upper bound drops frames where the position jumps, such as the first, when
            // boostLast is still zero. boostLast updates every frame, so the next measurement is
            // one frame apart.
            if (!frozen && SelfStabManager.HasDashBoost(state.PlayerId) && SlimeVisible && dt > 0f)
            {
                Vector2 vel = (Vector2)(here - boostLast) / dt;
                boostTimer -= dt;
                if (boostTimer <= 0f && vel.sqrMagnitude > 4f && vel.sqrMagnitude < 40000f)
                {
                    boostTimer = 0.035f;
                    Vector2 back = -vel.normalized;
                    var streak = Debris.Spawn(BloodArt.Streak, here + (Vector3)(back * ex * 0.8f) + (Vector3)(VisualRandom.InsideUnitCircle() * ey * 0.5f),
                        VisualRandom.Range(0.9f, 1.5f), new Color(1f, 0.15f, 0.3f, 0.7f), slimeRen.sortingLayerID, slimeRen.sortingOrder - 1);
                    streak.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
                    streak.MaxLife = 0.22f;
                    if (VisualRandom.Range(0f, 1f) < 0.25f)
                        BloodFx.Ember(here, back * VisualRandom.Range(3f, 6f) + VisualRandom.InsideUnitCircle(), BloodFx.EffectLayer, 31);
                }
            }
            boostLast = here;

            // flash fades 1 to 0 and blend rises 0.6 to 1 over the first 0.25 seconds after the
            // stab. The body starts 60% pale pink and at 60% berserk, then settles at full
            // berserk.
            float flash = Mathf.Clamp01(1f - since / 0.25f);
            // Shifts the berserk colours toward the dying ones as strength falls and dying rises.
            float fade = Mathf.Clamp01((1f - p) * 0.7f + dying * 0.3f);
            Color body = Color.Lerp(BodyBerserk, BodyDying, fade);
            Color shade = Color.Lerp(ShadeBerserk, ShadeDying, fade);
            Color refl = Color.Lerp(ReflBerserk, ShadeBerserk, fade * 0.7f);
            float blend = 0.6f + 0.4f * Mathf.Clamp01(since / 0.25f);
            body = Color.Lerp(Color.Lerp(origBody, body, blend), new Color(1f, 0.85f, 0.9f, 1f), flash * 0.6f);
            SetColors(body, Color.Lerp(origShade, shade, blend), Color.Lerp(origRefl, refl, blend));

            // Eyes fade in over 0.15 seconds, dim to 35% as dying reaches 1, and are gone when
            // finale reaches 1.
            float eyeStrength = Mathf.Clamp01(since / 0.15f) * Mathf.Lerp(1f, 0.35f, dying) * (1f - finale);
            UpdateEyes(stage, eyeStrength);
            if (canShape)
                ShapeBerserk(stage, dying, finale, remaining, c, ex, ey, frozen);
            UpdateHeartLoop(remaining, frozen, finale);

            if (!frozen)
            {
                // Gurgles every 1.8 to 2.8 seconds while dying, before the finale. Once finale
                // passes 0.15, one last heartbeat plays.
                if (dying > 0f && finale <= 0f)
                {
                    gurgleTimer -= dt;
                    if (gurgleTimer <= 0f)
                    {
                        gurgleTimer = VisualRandom.Range(1.8f, 2.8f);
                        BloodSounds.Play(BloodSounds.Kind.Gurgle, Mathf.Lerp(0.6f, 1f, dying), Mathf.Lerp(1f, 0.8f, dying));
                    }
                }
                else if (!lastBeatDone && finale > 0.15f)
                    LastHeartbeat();
            }
            // Ambient bleed sounds stop once the finale begins. They come 30% sooner while dying.
            if (!frozen && finale <= 0f)
            {
                bleedSoundTimer -= dt;
                if (bleedSoundTimer <= 0f)
                {
                    bleedSoundTimer = VisualRandom.Range(3.5f, 7f) * (dying > 0f ? 0.7f : 1f);
                    if (VisualRandom.Range(0f, 1f) < 0.5f)
                        BloodSounds.Play(BloodSounds.Kind.Bleed, VisualRandom.Range(0.6f, 0.95f), VisualRandom.Range(0.9f, 1.1f));
                    else
                        BloodSounds.Play(BloodSounds.Kind.FleshHit, VisualRandom.Range(0.6f, 0.9f), VisualRandom.Range(0.9f, 1.05f));
                }
            }
            if (!frozen && finale < 0.5f)
            {
                bloodTimer -= dt;
                if (bloodTimer <= 0f)
                {
                    // Blood rate by state: 0.28 seconds at stage 0, 0.16 at stage 1, 0.08 at stage
                    // 2 and above, and 0.07 once dying. Each has ±30% jitter.
                    float interval = dying > 0f ? 0.07f : stage == 1 ? 0.16f : stage == 0 ? 0.28f : 0.08f;
                    bloodTimer = interval * VisualRandom.Range(0.7f, 1.3f);
                    SpawnBlood(stage, dying > 0f);
                }
                if (dying <= 0f)
                    Afterimages(dt);
            }
            // Melting needs the finale past MeltStart and pauses while frozen.
            if (finale > MeltStart && !frozen)
                Melt(finale, c, ex, ey, dt);
        }

        /// <summary>
        /// Three regimes. Before dying the body wobbles faster with each stage. While dying and
        /// before the finale it limps in step with the manager's limp phase. In the finale it
        /// slumps by MeltStart, then flattens to at least 3% height and widens up to 1.85 times.
        /// </summary>
        private void ShapeBerserk(int stage, float dying, float finale, float remaining, Vector3 c, float ex, float ey, bool frozen)
        {
            float sx = 1f, sy = 1f, tilt = 0f;
            Vector3 offset = Vector3.zero;
            if (dying <= 0f)
            {
                float twist = stage == 1 ? 0.035f * Mathf.Sin(age * 5.5f) : stage >= 2 ? 0.08f * Mathf.Sin(age * 10f) : 0f;
                sy = 1f + twist;
                sx = 1f - twist * 0.5f;
                if (stage >= 2)
                    offset = VisualRandom.InsideUnitCircle() * 0.015f * ey;
            }
            else if (finale <= 0f)
            {
                // The first share of each limp cycle lifts and leans back. The rest presses down,
                // squashes and leans forward. A phase lower than last frame's marks a new cycle
                // and triggers LimpStep.
                float ph = (float)SelfStabManager.LimpPhase((Fix)remaining);
                float share = (float)SelfStabTuning.LimpStepShare;
                if (ph < share)
                {
                    float lift = Mathf.Sin(ph / share * Mathf.PI);
                    tilt = -10f * lift - dying * 6f;
                    sy = 1f + 0.06f * lift;
                    sx = 1f - 0.03f * lift;
                    offset = new Vector3(0f, 0.06f * ey * lift, 0f);
                }
                else
                {
                    float down = Mathf.Sin((ph - share) / (1f - share) * Mathf.PI);
                    tilt = 5f * down - dying * 6f;
                    sy = 1f - 0.1f * down;
                    sx = 1f + 0.06f * down;
                }
                if (lastLimp >= 0f && ph < lastLimp && !frozen)
                    LimpStep();
                lastLimp = ph;
                sy *= Mathf.Lerp(1f, 0.85f, dying);
            }
            else
            {
                // Slump eases over finale 0 to MeltStart, tilting -6 to -20 degrees and squashing
                // to 62% height.
                float slump = EaseOut(Mathf.Clamp01(finale / MeltStart));
                tilt = Mathf.Lerp(-6f, -20f, slump);
                sy = Mathf.Lerp(0.85f, 0.62f, slump);
                sx = Mathf.Lerp(1f, 1.12f, slump);
                if (finale > MeltStart)
                {
                    float t = Mathf.Clamp01((finale - MeltStart) / (1 - MeltStart));
                    float k = EaseInOut(t);
                    float tremor = Mathf.Sin(age * 15f) * 0.05f * (1f - t) + Mathf.Sin(age * 7f) * 0.03f * (1f - t);
                    tilt = Mathf.Lerp(tilt, 0f, k);
                    sy *= Mathf.Max(0.03f, 1f - 0.97f * k + tremor);
                    sx *= 1f + 0.85f * k - tremor * 0.5f;
                    float m = Mathf.Clamp01(t * 1.3f);
                    Color dark = new Color(0.32f, 0.01f, 0.05f, 1f);
                    // Runs after UpdateBerserk's own SetColors in the same frame, so during the
                    // melt these darkening colours are the ones that show.
                    SetColors(Color.Lerp(BodyDying, dark, m), Color.Lerp(ShadeDying, new Color(0.12f, 0f, 0.02f, 1f), m), Color.Lerp(ReflBerserk, new Color(0.8f, 0.2f, 0.25f, 1f), m));
                }
            }
            SetShape(sx, sy, tilt, offset, c, ey);
        }

        /// <summary>
        /// A footprint stain, three small blobs, a splat and a small wobble at each limp step.
        /// </summary>
        private void LimpStep()
        {
            Vector3 feet = PlayerPos() + Vector3.down * 0.45f;
            BloodStain.TryCreate(feet, VisualRandom.Range(0.35f, 0.5f));
            for (int i = 0; i < 3; i++)
                BloodFx.Blob(feet, new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(1f, 3f)), VisualRandom.Range(0.12f, 0.22f),
                    slimeRen.sortingLayerID, slimeRen.sortingOrder + 4);
            BloodSounds.Play(BloodSounds.Kind.Splat, 0.9f, 0.6f);
            BloodSounds.Play(BloodSounds.Kind.FleshHit, 0.85f, VisualRandom.Range(0.85f, 1.0f));
            Jiggle(0.05f);
        }

        /// <summary>
        /// beatPulse 2 is above the usual 1. The aura clamps it to 1, but the hilt glow uses it
        /// unclamped. It decays at 4 per second in UpdateAura, so it lasts half a second.
        /// </summary>
        private void LastHeartbeat()
        {
            lastBeatDone = true;
            beatPulse = 2f;
            Vector3 pos = PlayerPos();
            BloodSounds.Play(BloodSounds.Kind.Heartbeat, 1f, 0.7f);
            BloodSounds.Play(BloodSounds.Kind.Collapse, 0.9f, 1f);
            BloodFx.Ring(pos, 0.8f, 5f, new Color(1f, 0.1f, 0.25f, 1f), BloodFx.EffectLayer, 20, 0.6f);
            BloodFx.Flash(pos, 4f, BloodFx.EffectLayer, 19, 0.6f);
            IceVisuals.ShakeCamera(0.5f);
        }

        /// <summary>
        /// Nothing happens while the body is hidden. The first call creates the pool at the body's
        /// bottom and plays the start sounds. The pool widens from 0.7 to 2 times the body width.
        /// The ghost leaves once, at 45% melt progress.
        /// </summary>
        private void Melt(float finale, Vector3 c, float ex, float ey, float dt)
        {
            if (!SlimeVisible)
                return;
            float t = Mathf.Clamp01((finale - MeltStart) / (1 - MeltStart));
            // Bottom and top of the body ellipse in world space. halfWidth is the world x extent
            // of ex under the current scale and rotation.
            Vector3 bottom = spriteT.TransformPoint(new Vector3(c.x, c.y - ey, 0f));
            Vector3 top = spriteT.TransformPoint(new Vector3(c.x, c.y + ey, 0f));
            float halfWidth = Mathf.Abs(spriteT.TransformVector(new Vector3(ex, 0f, 0f)).x);
            int lid = slimeRen.sortingLayerID;
            int ord = slimeRen.sortingOrder;
            if (!meltStarted)
            {
                meltStarted = true;
                meltPool = MeltPool.Create(bottom, slimeRen.sortingLayerID, slimeRen.sortingOrder - 2);
                BloodSounds.Play(BloodSounds.Kind.Melt, 1f, 0.8f);
                BloodSounds.Play(BloodSounds.Kind.Gurgle, 1f, 0.75f);
                BloodSounds.Play(BloodSounds.Kind.Squelch, 0.8f, 0.6f);
                Jiggle(0.12f);
            }
            meltPool?.Grow(halfWidth * 2f * (0.7f + 1.3f * EaseOut(t)));
            if (!soulSent && t > 0.45f)
            {
                soulSent = true;
                SoulGhost.Spawn(slimeRen, spriteT, mat, origBody, origShade, origRefl);
                BloodSounds.Play(BloodSounds.Kind.Whoosh, 0.9f, 0.5f);
            }
            meltTimer -= dt;
            // Spawns one batch per 0.025 seconds of elapsed time, so the output does not depend on
            // frame rate. A 0.05 second frame runs the loop twice.
            while (meltTimer <= 0f)
            {
                meltTimer += 0.025f;
                float side = VisualRandom.Range(-1f, 1f);
                Vector3 at = bottom + new Vector3(side * halfWidth * 0.95f, VisualRandom.Range(0f, 0.6f) * (top.y - bottom.y), 0f);
                if (VisualRandom.Range(0f, 1f) < 0.55f)
                    BloodFx.Trickle(at, lid, ord + 4, VisualRandom.Range(0.18f, 0.3f));
                else
                    BloodFx.Drip(at, lid, ord + 4, VisualRandom.Range(0.16f, 0.28f));
                if (VisualRandom.Range(0f, 1f) < 0.6f)
                {
                    Vector3 bubbleAt = Vector3.Lerp(bottom, top, VisualRandom.Range(0.1f, 0.9f)) + new Vector3(VisualRandom.Range(-0.8f, 0.8f) * halfWidth, 0f, 0f);
                    var bubble = Debris.Spawn(BloodArt.BlobSmall, bubbleAt, VisualRandom.Range(0.1f, 0.24f), BloodFx.Shade(), lid, ord + 3);
                    bubble.Velocity = Vector2.up * VisualRandom.Range(0.3f, 1.2f);
                    bubble.Pulse = true;
                    bubble.MaxLife = VisualRandom.Range(0.25f, 0.45f);
                }
                if (VisualRandom.Range(0f, 1f) < 0.22f)
                {
                    var steam = Debris.Spawn(IceArt.Glow, top + new Vector3(VisualRandom.Range(-1f, 1f) * halfWidth, 0f, 0f), VisualRandom.Range(0.6f, 1.1f),
                        new Color(0.45f, 0.08f, 0.1f, 0.3f), lid, ord + 5);
                    steam.Velocity = new Vector2(VisualRandom.Range(-0.4f, 0.4f), VisualRandom.Range(1f, 2.2f));
                    steam.Drag = 0.8f;
                    steam.Growth = 1.1f;
                    steam.FadeIn = 0.15f;
                    steam.FadeStart = 0.25f;
                    steam.MaxLife = VisualRandom.Range(0.8f, 1.3f);
                }
            }
            meltSoundTimer -= dt;
            if (meltSoundTimer <= 0f)
            {
                meltSoundTimer = VisualRandom.Range(0.18f, 0.35f);
                // Half the time a squelch, otherwise gurgle or splat with equal odds, so each is a
                // quarter.
                BloodSounds.Kind kind = VisualRandom.Range(0f, 1f) < 0.5f ? BloodSounds.Kind.Squelch
                    : VisualRandom.Range(0f, 1f) < 0.5f ? BloodSounds.Kind.Gurgle : BloodSounds.Kind.Splat;
                BloodSounds.Play(kind, VisualRandom.Range(0.4f, 0.75f), VisualRandom.Range(0.8f, 1.2f));
            }
        }

        /// <summary>
        /// Plays the death burst, stops the heart loop and closes the melt pool. It then casts 8
        /// units straight down in the game's fixed-point physics. If it hits a live object, it
        /// leaves a splat there.
        /// </summary>
        private void FinalBurst()
        {
            if (slimeRen == null)
                return;
            Vector3 pos = PlayerPos();
            int layer = BloodFx.EffectLayer;
            BloodFx.Flash(pos, 5f, layer, 30, 0.8f);
            BloodFx.Ring(pos, 0.5f, 7f, new Color(1f, 0.12f, 0.3f, 1f), layer, 31, 0.5f);
            BloodFx.Ring(pos, 0.3f, 10f, new Color(0.45f, 0.04f, 0.4f, 0.9f), layer, 31, 0.7f);
            for (int i = 0; i < 24; i++)
            {
                Vector2 dir = VisualRandom.InsideUnitCircle().normalized;
                BloodFx.Blob(pos, dir * VisualRandom.Range(4f, 9f) + Vector2.up * 3f, VisualRandom.Range(0.18f, 0.4f), layer, 32);
            }
            for (int i = 0; i < 6; i++)
                BloodFx.Smoke(pos, 1.6f, layer, 29);
            if (heartLoop != null)
                heartLoop.Stop();
            meltPool?.Finish();
            BloodSounds.Play(BloodSounds.Kind.DeathSplatter, 1f, 1f);
            BloodSounds.Play(BloodSounds.Kind.BloodSplatter, 0.9f, 1f);
            BloodSounds.Play(BloodSounds.Kind.Boom, 0.4f, 0.7f);
            IceVisuals.ShakeCamera(0.6f);

            RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(new Vec2((Fix)pos.x, (Fix)pos.y), Vec2.down, (Fix)8L);
            // Stops after the effects when nothing is hit or the hit object is gone.
            if (!(bool)hit || hit.pp.fixTrans == null || hit.pp.fixTrans.IsDestroyed)
                return;
            GameObject remains = new GameObject("MitarelMod_DeathRemains");
            remains.transform.position = (Vector2)hit.nearPos;
            var stain = remains.AddComponent<SpriteRenderer>();
            stain.sprite = BloodArt.Splat;
            stain.sharedMaterial = IceArt.DefaultSpriteMaterial;
            stain.sortingLayerID = slimeRen.sortingLayerID;
            stain.sortingOrder = slimeRen.sortingOrder - 3;
            remains.transform.localScale = Vector3.one * 2.2f;
            IPhysicsCollider collider = hit.pp.monobehaviourCollider;
            // Falls back to straight up when the collider is gone or the normal comes out zero.
            Vector2 normal = collider != null && !collider.IsDestroyed
                ? (Vector2)Vec2.NormalizedSafe(PhysTools.NormalAtPoint(collider, hit.nearPos))
                : Vector2.up;
            if (normal == Vector2.zero)
                normal = Vector2.up;
            // Subtracting 90 degrees turns the splat's local up onto the surface normal. A flat
            // floor with normal (0, 1) gives rotation 0.
            remains.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f);
            // Keeps its world pose while attaching to the hit object, so the stain moves with it.
            remains.transform.SetParent(hit.pp.fixTrans.transform, true);
            remains.AddComponent<DeathRemains>();
        }

        /// <summary>
        /// Played when the stage rises. beatPulse 1.5 swells the aura and hilt glow for the next
        /// fraction of a second.
        /// </summary>
        private void StageLurch()
        {
            BloodFx.Burst(WoundPosition(), 14, 6f, 0.36f, slimeRen.sortingLayerID, slimeRen.sortingOrder + 4, default);
            BloodFx.Flash(PlayerPos(), 3f, BloodFx.EffectLayer, 20, 0.5f);
            BloodSounds.Play(BloodSounds.Kind.Heartbeat, 1f, 0.8f);
            BloodSounds.Play(BloodSounds.Kind.Stab, 0.5f, 0.6f);
            BloodSounds.Play(BloodSounds.Kind.Gush, 0.6f, 1.1f);
            Jiggle(0.12f);
            beatPulse = 1.5f;
            IceVisuals.ShakeCamera(0.35f);
        }

        /// <summary>
        /// Hidden below strength 0.01. The mask follows the slime's current sprite and flips.
        /// Colour is the original body lightened 15%. From stage 1 the eyes randomly drop to 30%:
        /// 3% of frames at stage 1, 10% at stage 2, 18% above. flicker itself ranges 0.7 to 1.
        /// </summary>
        private void UpdateEyes(int stage, float strength)
        {
            bool show = SlimeVisible && strength > 0.01f;
            eyes.enabled = show;
            if (!show)
                return;
            eyes.sprite = EyeMasks.Get(slimeRen.sprite);
            eyes.flipX = slimeRen.flipX;
            eyes.flipY = slimeRen.flipY;
            Color col = Color.Lerp(origBody, Color.white, 0.15f);
            float flicker = 0.85f + 0.15f * Mathf.Sin(age * 9f);
            if (stage >= 1)
            {
                float roll = VisualRandom.Range(0f, 1f);
                float chance = stage == 2 ? 0.1f : stage == 1 ? 0.03f : 0.18f;
                if (roll < chance)
                    flicker *= 0.3f;
            }
            col.a = strength * flicker;
            eyes.color = col;
        }

        /// <summary>
        /// While dying, blood only drips from the wound and sometimes blobs. Otherwise a main blob
        /// flies up and sideways at 5, 6 or 7 units per second by stage, sometimes with a mirrored
        /// smaller blob, a drip and a splat sound.
        /// </summary>
        private void SpawnBlood(int stage, bool dying)
        {
            int lid = slimeRen.sortingLayerID;
            int ord = slimeRen.sortingOrder + 4;
            Vector3 wound = WoundPosition();
            if (dying)
            {
                BloodFx.Drip(wound, lid, ord, VisualRandom.Range(0.25f, 0.4f));
                if (VisualRandom.Range(0f, 1f) < 0.4f)
                    BloodFx.Blob(wound, new Vector2(VisualRandom.Range(-1.5f, 1.5f), VisualRandom.Range(0f, 2f)), VisualRandom.Range(0.14f, 0.26f), lid, ord);
                return;
            }
            float speed = stage == 1 ? 6f : stage == 0 ? 5f : 7f;
            Vector2 dir = new Vector2(VisualRandom.Range(-1f, 1f), VisualRandom.Range(0.3f, 1f)).normalized;
            BloodFx.Blob(wound, dir * speed * VisualRandom.Range(0.6f, 1.1f), VisualRandom.Range(0.24f, 0.5f), lid, ord);
            if (VisualRandom.Range(0f, 1f) < 0.35f)
                BloodFx.Blob(wound, new Vector2(-dir.x, dir.y) * speed * VisualRandom.Range(0.5f, 0.9f), VisualRandom.Range(0.14f, 0.24f), lid, ord);
            if (VisualRandom.Range(0f, 1f) < 0.45f)
                BloodFx.Drip(wound + (Vector3)(VisualRandom.InsideUnitCircle() * 0.15f), lid, ord, VisualRandom.Range(0.3f, 0.45f));
            if (VisualRandom.Range(0f, 1f) < 0.3f)
                BloodSounds.Play(BloodSounds.Kind.Splat, 0.7f, 1f);
        }

        /// <summary>
        /// Leaves a fading copy of the slime sprite every 0.03 seconds while speed is between 12
        /// and 200. The copy shares the player material, so it shows whatever tint the material has
        /// at each moment.
        /// </summary>
        private void Afterimages(float dt)
        {
            if (!SlimeVisible || !hasLastPos || dt <= 0f)
                return;
            Vector3 pos = PlayerPos();
            Vector2 vel = (Vector2)(pos - lastPos) / dt;
            float speed = vel.magnitude;
            if (speed < 12f || speed > 200f)
                return;
            ghostTimer -= dt;
            if (ghostTimer > 0f)
                return;
            ghostTimer = 0.03f;
            GameObject ghost = new GameObject("BerserkGhost");
            ghost.transform.SetPositionAndRotation(slimeRen.transform.position, slimeRen.transform.rotation);
            ghost.transform.localScale = slimeRen.transform.lossyScale;
            var ren = ghost.AddComponent<SpriteRenderer>();
            ren.sprite = slimeRen.sprite;
            ren.flipX = slimeRen.flipX;
            ren.sharedMaterial = mat;
            ren.sortingLayerID = slimeRen.sortingLayerID;
            ren.sortingOrder = slimeRen.sortingOrder - 3;
            ghost.AddComponent<FadeGhost>();
            var streak = Debris.Spawn(BloodArt.Streak, pos - (Vector3)(vel.normalized * 0.4f) + (Vector3)(VisualRandom.InsideUnitCircle() * 0.35f),
                VisualRandom.Range(1.6f, 2.6f), new Color(1f, 0.15f, 0.32f, 0.85f), slimeRen.sortingLayerID, slimeRen.sortingOrder - 2);
            streak.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
            streak.MaxLife = 0.18f;
        }

        /// <summary>
        /// Hilt and glow show only while the knife is visible, inside and not dropped. The glow is
        /// scaled by the glow sprite's own size, so size is its width in knife-local units.
        /// beatPulse 1 gives 0.6 wide and 0.85 alpha.
        /// </summary>
        private void UpdateKnifeHilt()
        {
            if (knifeHilt == null)
                return;
            bool show = knife != null && knife.enabled && knifeInside && !knifeDropped;
            knifeHilt.enabled = show;
            knifeGlow.enabled = show;
            if (!show)
                return;
            knifeHilt.color = Color.white;
            float size = 0.35f + 0.25f * beatPulse;
            knifeGlow.transform.localScale = new Vector3(size / IceArt.Glow.bounds.size.x, size * 1.6f / IceArt.Glow.bounds.size.y, 1f);
            knifeGlow.color = new Color(1f, 0.12f, 0.25f, 0.45f + 0.4f * beatPulse);
        }

        /// <summary>
        /// Marks the knife dropped first, so later frames never place it again. With the body
        /// hidden it just hides. Otherwise a debris copy takes the knife's world pose and falls,
        /// spinning, for 1.2 seconds.
        /// </summary>
        private void DropKnife()
        {
            knifeDropped = true;
            if (!SlimeVisible)
            {
                knife.enabled = false;
                return;
            }
            var dropped = Debris.Spawn(BloodArt.Knife, knife.transform.position, 1f, Color.white, slimeRen.sortingLayerID, slimeRen.sortingOrder + 3);
            dropped.transform.rotation = knife.transform.rotation;
            dropped.transform.localScale = knife.transform.lossyScale;
            dropped.Velocity = new Vector2(VisualRandom.Range(-1.5f, 1.5f), 3f);
            dropped.Gravity = 22f;
            dropped.Spin = VisualRandom.Range(-400f, 400f);
            dropped.MaxLife = 1.2f;
            dropped.FadeStart = 0.7f;
            knife.enabled = false;
            BloodSounds.Play(BloodSounds.Kind.Draw, 0.5f, 0.6f);
        }

        /// <summary>
        /// Scales and leans the sprite while keeping the bottom of the body ellipse in place. It
        /// works out where that foot point lands under the base scale and under the new scale and
        /// rotation, then shifts the local position by the difference. Example: base y scale 1, ey
        /// 1.44, sy 0.8 gives feet at -1.44 and -1.152, so the sprite moves down 0.288. Jelly
        /// widens as it flattens.
        /// </summary>
        private void SetShape(float sx, float sy, float leanDeg, Vector3 offset, Vector3 c, float ey)
        {
            if (!canShape)
                return;
            shaped = true;
            float jelly = JellyValue();
            sx *= 1f + jelly;
            sy *= 1f - jelly;
            Vector3 ls = spriteT.localScale;
            float facing = Mathf.Sign(ls.x);
            Vector3 baseScale = new Vector3(facing * Mathf.Abs(baseLocalScale.x), baseLocalScale.y, 1f);
            Vector3 scaled = new Vector3(baseScale.x * sx, baseScale.y * sy, 1f);
            // Lean is mirrored by facing, so a positive lean tips the same way relative to the
            // face on either side.
            Quaternion rot = Quaternion.Euler(0f, 0f, leanDeg * facing);
            Vector3 foot = new Vector3(c.x, c.y - ey, 0f);
            Vector3 baseFoot = Vector3.Scale(baseScale, foot);
            Vector3 newFoot = rot * Vector3.Scale(scaled, foot);
            spriteT.localScale = new Vector3(scaled.x, scaled.y, ls.z);
            spriteT.localRotation = rot;
            spriteT.localPosition = baseLocalPos + baseFoot - newFoot + offset;
        }

        /// <summary>
        /// Moves this object, and with it the aura, to the player. It is the only place beatPulse
        /// decays, at 4 per second, so the pulse holds during a cancel. During the stab the aura
        /// darkens into AuraColor as t²; in berserk it dims with strength and dying, flickers by
        /// stage and turns purple toward stage 3.
        /// </summary>
        private void UpdateAura(float p, float dying, bool frozen, float dt)
        {
            transform.position = PlayerPos();
            beatPulse = Mathf.Max(0f, beatPulse - dt * 4f);
            float alpha;
            Color col;
            int stage = SelfStabManager.Stage(state.PlayerId);
            if (state.Phase == SelfStabManager.Phase.Stab)
            {
                float k = Mathf.Clamp01((float)state.StabTime / (float)SelfStabTuning.StabTime);
                col = Color.Lerp(new Color(0.1f, 0f, 0.05f, 1f), AuraColor, k * k);
                alpha = (0.25f + 0.35f * k + 0.2f * Mathf.Min(1f, beatPulse)) * (frozen ? 0.3f : 1f);
            }
            else
            {
                float fade = Mathf.Lerp(1f, 0.6f, 1f - p) * (1f - dying * 0.5f);
                float flicker = stage >= 1 ? VisualRandom.Range(stage == 1 ? 0.75f : 0.45f, 1f) : 1f;
                alpha = (0.32f + 0.3f * Mathf.Min(1f, beatPulse)) * fade * flicker * (frozen ? 0.3f : 1f);
                col = Color.Lerp(AuraColor, new Color(0.25f, 0.02f, 0.25f, 1f), Mathf.Min(stage, 3) / 3f);
            }
            aura.color = new Color(col.r, col.g, col.b, alpha);
            // Body size uses the sprite bounds times the base scale times the parent's y scale,
            // which ignores the squash from SetShape. The aura is at least 1.5 across before the
            // 2.6 to 3.1 multiplier.
            float bodySize = slimeRen.sprite != null
                ? Mathf.Max(slimeRen.sprite.bounds.size.x * Mathf.Abs(baseLocalScale.x), slimeRen.sprite.bounds.size.y * Mathf.Abs(baseLocalScale.y))
                    * Mathf.Abs(spriteT.parent != null ? spriteT.parent.lossyScale.y : 1f)
                : 1.5f;
            float size = Mathf.Max(1.5f, bodySize) * (2.6f + 0.5f * Mathf.Min(1f, beatPulse));
            Vector3 glowSize = IceArt.Glow.bounds.size;
            aura.transform.localScale = new Vector3(size / glowSize.x, size / glowSize.y, 1f);
            // In berserk the aura stays on even when the slime sprite is hidden.
            aura.enabled = SlimeVisible || state.Phase == SelfStabManager.Phase.Berserk;
            if (stage >= 2 && !frozen && VisualRandom.Range(0f, 1f) < dt * 6f)
                BloodFx.Smoke(PlayerPos(), 0.9f, slimeRen.sortingLayerID, slimeRen.sortingOrder - 3);
        }

        /// <summary>
        /// Creates a looping, non-spatial source on first use, or does nothing if the clip is
        /// missing. Pitch rises from 0.95 to 2.4 as remaining runs out: at f 0.5, 0.5^1.7 ≈ 0.308
        /// gives 1.396. The pulse timer drains at pitch rate, so visual beats keep time with the
        /// loop, about every 0.72 seconds at that pitch.
        /// </summary>
        private void UpdateHeartLoop(float remaining, bool frozen, float finale)
        {
            if (heartLoop == null)
            {
                AudioClip clip = BloodSounds.Clip(BloodSounds.Kind.HeartLoop);
                if (clip == null)
                    return;
                heartLoop = gameObject.AddComponent<AudioSource>();
                heartLoop.clip = clip;
                heartLoop.loop = true;
                heartLoop.playOnAwake = false;
                heartLoop.spatialBlend = 0f;
                heartLoop.Play();
            }
            float f = 1f - Mathf.Clamp01(remaining / (float)SelfStabTuning.BerserkTime);
            float pitch = 0.95f + 1.45f * Mathf.Pow(f, 1.7f);
            heartLoop.pitch = pitch;
            heartLoop.volume = Mathf.Clamp01(BloodSounds.GameVolume() * Mathf.Lerp(0.55f, 1f, f));
            // Paused while frozen. It resumes only while finale is below 1, and FinalBurst stops
            // it outright.
            if (frozen && heartLoop.isPlaying)
                heartLoop.Pause();
            else if (!frozen && !heartLoop.isPlaying && finale < 1f)
                heartLoop.UnPause();
            if (!frozen)
            {
                heartPulseTimer -= Time.deltaTime * pitch;
                if (heartPulseTimer <= 0f)
                {
                    heartPulseTimer = 1f;
                    beatPulse = 1f;
                    // The wound sprays on each beat only while the knife is still in and before
                    // the finale.
                    if (SlimeVisible && !knifeDropped && finale <= 0f)
                    {
                        Vector3 wound = WoundPosition();
                        Vector2 away = (Vector2)spriteT.TransformDirection(EntryDir()).normalized;
                        BloodFx.Spray(wound, away + Vector2.up * 0.3f, 5, slimeRen.sortingLayerID, slimeRen.sortingOrder + 5);
                        BloodFx.Drip(wound, slimeRen.sortingLayerID, slimeRen.sortingOrder + 5, 0.26f);
                        if (VisualRandom.Range(0f, 1f) < 0.5f)
                            IceVisuals.Twinkle(knife.transform.position, 0.6f, slimeRen.sortingLayerID, slimeRen.sortingOrder + 6);
                    }
                }
            }
        }

        /// <summary>
        /// Used only during the stab. Each beat also sets beatPulse to 1 for the squash and aura.
        /// </summary>
        private void Heartbeat(float interval, float volume, float pitch = 1f)
        {
            beatTimer -= Time.deltaTime;
            if (beatTimer > 0f)
                return;
            beatTimer = interval;
            beatPulse = 1f;
            BloodSounds.Play(BloodSounds.Kind.Heartbeat, volume, pitch);
        }

        /// <summary>
        /// Does nothing when Init found no shadow colour property, so a material that cannot be
        /// restored is never changed.
        /// </summary>
        private void SetColors(Color body, Color shade, Color refl)
        {
            if (!colorsSaved || mat == null)
                return;
            mat.SetColor(ShadowId, body);
            mat.SetColor(MainId, shade);
            mat.SetColor(ReflId, refl);
        }

        /// <summary>
        /// Smoothstep on a clamped input: slope zero at both ends.
        /// </summary>
        private static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Quadratic ease-out on a clamped input.
        /// </summary>
        private static float EaseOut(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// Cubic ease-in on a clamped input.
        /// </summary>
        private static float EaseIn(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }

        /// <summary>
        /// Quadratic ease-in-out on a clamped input. EaseInOut(0.727) ≈ 0.851.
        /// </summary>
        private static float EaseInOut(float t)
        {
            t = Mathf.Clamp01(t);
            return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
        }

        /// <summary>
        /// Back ease-out with overshoot constant 1.70158. It is not clamped, so callers clamp t. It
        /// gives 0 at t 0 and 1 at t 1, and peaks near 1.1 at t ≈ 0.58.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float a = t - 1f;
            return 1f + 2.70158f * a * a * a + 1.70158f * a * a;
        }
    }
}
