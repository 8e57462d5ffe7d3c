/*
 * Lets a MagnetGun hold a second target beside its main one and throws that target on its own,
 * with blood-themed visuals for the grab and for the slam. DoubleMagnet finds the target with a
 * circle cast near the fire point and keeps either a BoplBody item or a live SlimeController. Hold
 * moves that target toward a spot offset from the primary held position by the aim input, and
 * FireSecond launches it and clears it. The magnet's private fields are read through the
 * Patch_MagnetGun_Double accessors. BloodMagnetLook is attached on grab and draws a tether while
 * HasSecond is true. BloodSlam spawns effects for a slam's charge and impact, scaled by power.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MiraVia.Abilities.SelfStab
{
    // ============================================================
    // ==  ÇİFT MIKNATIS  ==
    // MagnetGun ikinci bir nesne (item ya da canlı slime) tutabilir.
    // İkinci tutulan, birincinin yanında, nişan yönüne dik bir aralıkla
    // durur; ok tuşuyla kendi başına fırlatılır.
    // Tutulurken parlak kan bağı + kıvılcımlar gösterilir (BloodMagnetLook).
    // Çekiç slam'ı için kan patlaması, yarıklar ve sesler (BloodSlam).
    // ============================================================
    internal sealed class DoubleMagnet : MonoBehaviour
    {
        // --- istatistikler ---
        internal static int Grabs = 0;          // ikinci tutuş sayısı
        /// <summary>
        /// Incremented in FireSecond only when a live item or slime was actually launched; like
        /// Grabs it is static and shared by every instance.
        /// </summary>
        internal static int SecondThrows = 0;   // ok tuşuyla fırlatılan ikinci tutulan
        internal static int Throws = 0;

        // ikinci mıknatısta canlı bir tutulan var mı
        public bool HasSecond
        {
            get
            {
                // True when either reference is set and not destroyed, so a destroyed target
                // counts as empty without a call to Release.
                return (Item != null && !Item.IsDestroyed)
                    || (Slime != null && !Slime.IsDestroyed);
            }
        }

        // ikinci tutulan şimdi nerede
        public Transform SecondTransform
        {
            get
            {
                // When both references are live, Item wins over Slime, matching the order Hold and
                // FireSecond check them in.
                if (Item != null && !Item.IsDestroyed) return Item.transform;
                if (Slime != null && !Slime.IsDestroyed) return Slime.transform;
                return null;
            }
        }

        /// <summary>
        /// Cleared together by Release; TryGrab fills one of them and leaves the other as it was.
        /// </summary>
        public BoplBody Item;        // tutulan item
        public SlimeController Slime; // veya canli slime (ikisinden biri dolu)

        /// <summary>
        /// Fixed at grab time from the object's layer; when true, Hold skips pushing the item out
        /// of walls.
        /// </summary>
        public bool IsSpell;         // spell layer'ındaki item (duvardan itilmez)
        /// <summary>
        /// Starts at the grabbed body's position so the first lerp in Hold begins where the object
        /// was, then is written back to the body every Hold.
        /// </summary>
        public Vec2 Pos;             // tutulanın serbest pozisyonu

        public void Release()
        {
            // Only the references are dropped; nothing is called on the released body itself.
            Item = null;
            Slime = null;
            IsSpell = false;
        }

        /// <summary>
        /// One buffer shared by all instances; CircleCastAll returns how many entries are valid,
        /// and only those are scanned.
        /// </summary>
        private static PhysicsParent[] buffer = new PhysicsParent[64];

        public void TryGrab(MagnetGun magnet, Vec2 firepoint)
        {
            var phys = DetPhysics.Get();
            PlayerBody body = Patch_MagnetGun_Double.BodyRef(magnet);
            // The pickup radius follows the player's scale, e.g. radius 2 at scale 1.5 casts a
            // circle of radius 3; without a body the scale is one.
            var pscale = body != null ? body.fixtrans.Scale : BoplFixedMath.Fix.One;
            BoplBody held = Patch_MagnetGun_Double.HeldItemRef(magnet);
            var heldSlime = Patch_MagnetGun_Double.HeldSlimeRef(magnet);
            var heldHole = Patch_MagnetGun_Double.HeldHoleRef(magnet);
            var info = Patch_MagnetGun_Double.InfoRef(magnet);
            SlimeController shooter = info.slimeController;
            // The hurtbox is switched off only for the cast and then set back to exactly its
            // previous enabled state.
            bool hadHurt = magnet.hurtbox != null && magnet.hurtbox.enabled;
            if (magnet.hurtbox != null) magnet.hurtbox.enabled = false;
            int count = phys.CircleCastAll(firepoint, magnet.pickupRadius * pscale,
                magnet.onlyPickup, ref buffer);
            if (magnet.hurtbox != null) magnet.hurtbox.enabled = hadHurt;
            int wall = LayerMask.NameToLayer("wall");
            int pLayer = LayerMask.NameToLayer("Player");
            int heavy = LayerMask.NameToLayer("RigidBodyAffector");
            int spellL = LayerMask.NameToLayer("spell");
            // Starting at MaxValue lets the first valid candidate win; comparing squared distances
            // keeps the nearest hit, and on a tie the earlier hit stays.
            var best = BoplFixedMath.Fix.MaxValue;
            BoplBody bestB = null;
            SlimeController bestS = null;
            for (int i = 0; i < count; i++)
            {
                FixTransform ft = buffer[i].fixTrans;
                // Destroyed or inactive objects and the magnet's own object are never candidates.
                if (ft == null || ft.IsDestroyed || !ft.gameObject.activeSelf) continue;
                if (ft.gameObject == magnet.gameObject) continue;
                var go = ft.gameObject;
                int lay = go.layer;
                // Walls, the RigidBodyAffector layer and anything FreezeBridge reports frozen are
                // never taken.
                if (lay == wall || lay == heavy || FreezeBridge.IsFrozen(go)) continue;
                BoplBody bodyB = null;
                SlimeController bodyS = null;
                // On the Player layer an object with a BounceBall is treated as an item; anything
                // else must be a spawned slime that is neither the shooter nor the one the primary
                // magnet already holds.
                if (lay == pLayer)
                {
                    if (go.GetComponent<BounceBall>() != null)
                        bodyB = go.GetComponent<BoplBody>();
                    else
                    {
                        bodyS = go.GetComponent<SlimeController>();
                        if (bodyS == null || bodyS.IsDestroyed || !bodyS.HasSpawned
                            || bodyS == shooter || bodyS == heldSlime) continue;
                    }
                }
                else
                    bodyB = go.GetComponent<BoplBody>();
                // Items are rejected if destroyed, already the primary held item, the held hole's
                // object, or held by a different magnet gun; an item held by this same magnet is
                // still eligible unless it is the primary one.
                if (bodyB != null && (bodyB.IsDestroyed || bodyB == held
                    || (heldHole != null && go == heldHole.gameObject)
                    || (bodyB.IsBeingHeld() && bodyB.magnetGunHolder != null
                        && bodyB.magnetGunHolder != magnet))) continue;
                else if (bodyB == null && bodyS == null) continue;
                var d = Vec2.SqrMagnitude(ft.position - firepoint);
                if (d < best) { best = d; bestB = bodyB; bestS = bodyS; }
            }
            // With no candidate nothing changes: no counter, no state, no effects.
            if (bestB == null && bestS == null) return;
            Grabs++;
            if (bestB != null)
            {
                Item = bestB;
                IsSpell = bestB.gameObject.layer == spellL;
                Pos = bestB.position;
                bestB.angularVelocity = magnet.angVelOnLockedItem;
                // The third argument is false only when the item is on the weapon layer.
                bestB.Hold(3L, magnet, bestB.gameObject.layer != LayerMask.NameToLayer("weapon"));
            }
            else
            {
                Slime = bestS;
                Pos = bestS.body.position;
                // A slime is taken from whoever held it, ungrounded, has its next physics update
                // skipped and gets a short ragdoll tied to this magnet, so it stops moving on its
                // own.
                bestS.MagnetSteal(magnet);
                bestS.playerPhysics.UnGround(true, true);
                bestS.playerPhysics.skipNextUpdate = true;
                bestS.ApplyRagDoll(magnet.smallRagdollDuration, Vec2.zero, false, true, magnet);
            }
            // Grab visuals run for both item and slime grabs.
            BloodMagnetLook.Grabbed(this);
        }

        // tutuluyken: hedef konuma lerp, hız sıfır; çok uzaklaşırsa bırak
        public void Hold(MagnetGun magnet, Vec2 firepoint, BoplFixedMath.Fix dt)
        {
            Vec2 target = TargetPos(magnet);
            // Measures from the live item, else the slime body, else Pos, and releases when the
            // squared distance exceeds four times maxLockDist, e.g. maxLockDist 9 releases beyond
            // a squared distance of 36.
            if (Vec2.SqrMagnitude(
                (Item != null && !Item.IsDestroyed ? Item.position
                  : (Slime != null && !Slime.IsDestroyed ? Slime.body.position : Pos))
                - firepoint) > magnet.maxLockDist * (BoplFixedMath.Fix)4L) { Release(); return; }
            // Pos moves a fixed fraction toward the target each call, e.g. factor 0.5 from 0
            // toward 4 gives 2, then 3, then 3.5.
            Pos = Vec2.Lerp(Pos, target, magnet.heldPosLerpFactor01);
            if (Item != null && !Item.IsDestroyed)
            {
                // An item that has been deactivated is let go rather than moved.
                if (!Item.gameObject.activeInHierarchy) { Release(); return; }
                Item.position = Pos;
                // Velocity is zeroed after placing the item so physics cannot carry it away from
                // Pos.
                Item.velocity = Vec2.zero;
                // tutulurken BounceBall sayacını ve bomba geri sayımını durdur
                var bb = Item.GetComponent<BounceBall>();
                // Only one timer is adjusted, BounceBall first; it uses the player's fixed delta
                // time, while a grenade's delay is pushed back by dt times PlayerTimeScale.
                if (bb != null && !bb.IsDestroyed)
                    bb.timeSinceActivation -= GameTime.FixedDeltaTime(
                        Patch_MagnetGun_Double.InfoRef(magnet).playerId, dt);
                else
                {
                    var gren = Item.GetComponent<Grenade>();
                    if (gren != null)
                        gren.selfDestructDelay += dt * GameTime.PlayerTimeScale;
                }
                // The hold is re-applied every step with 2L, unlike the 3L used at grab time.
                Item.Hold(2L, magnet, true);
                // Non-spell items are pushed out of walls after being placed, since the lerped Pos
                // can lie inside geometry.
                if (!IsSpell)
                {
                    var ic = Item.GetComponent<IPhysicsCollider>();
                    if (ic != null)
                        DetPhysics.Get().MoveObjectOutOfWalls(ic);
                }
            }
            else if (Slime != null && !Slime.IsDestroyed)
            {
                // A slime is pinned by setting its body position, refreshing a small ragdoll each
                // step and skipping its own next physics update.
                if (!Slime.gameObject.activeInHierarchy) { Release(); return; }
                Slime.body.position = Pos;
                Slime.ApplyRagDoll(magnet.smallRagdollDuration,
                    Vec2.zero, false, false);
                Slime.playerPhysics.skipNextUpdate = true;
            }
            else { Release(); return; }
        }

        /// <summary>
        /// Adds to the primary held position MulByI of the normalized aim input, scaled by
        /// MagnetSecondGap and by the player's scale.
        /// </summary>
        private Vec2 TargetPos(MagnetGun magnet)
        {
            Vec2 dir = Vec2.NormalizedSafe(Patch_MagnetGun_Double.InputRef(magnet));
            PlayerBody b = Patch_MagnetGun_Double.BodyRef(magnet);
            BoplFixedMath.Fix sc = b != null ? b.fixtrans.Scale : BoplFixedMath.Fix.One;
            return Patch_MagnetGun_Double.HeldPosRef(magnet)
                 + Vec2.MulByI(dir) * SelfStabTuning.MagnetSecondGap * sc;
        }

        // ok tuşu: ikinci tutulanı verilen yönde (biraz saptırılmış) fırlat;
        // güç layer'a göre MagnetGun'un fırlatma kurallarıyla aynı
        public void FireSecond(MagnetGun magnet, Vec2 dir)
        {
            // The launch direction is the normalized input complex-multiplied by a vector built
            // from MagnetSecondSpread, which turns the throw away from the pressed direction.
            Vec2 flight = Vec2.ComplexMul(Vec2.NormalizedSafe(dir),
                new Vec2(SelfStabTuning.MagnetSecondSpread));
            if (Item != null && !Item.IsDestroyed)
            {
                var go = Item.gameObject;
                var force = magnet.FireForce;
                bool direct = false;
                // Layer checks come first, so a Projectile-layer missile gets double FireForce
                // rather than missile handling; e.g. FireForce 10 becomes 20 on that layer, and
                // spell items scale it by their own Scale.
                if (go.layer == LayerMask.NameToLayer("Projectile"))
                    force *= (BoplFixedMath.Fix)2L;
                else if (go.layer == LayerMask.NameToLayer("Player"))
                    force = magnet.FireRockForce;
                else if (go.layer == LayerMask.NameToLayer("spell"))
                    force *= Item.Scale;
                else if (go.GetComponent<Missile>() != null)
                {
                    // A missile is turned to face the flight and given a velocity, with no added
                    // force.
                    Item.up = flight;
                    Item.velocity = magnet.FireMissileForce * flight;
                    direct = true;
                }
                else if (go.GetComponent<Mine>() != null)
                {
                    // Mines, too, get their velocity set directly and no force on top.
                    Item.velocity = magnet.FireForceMines * flight;
                    direct = true;
                }
                // Only items that did not get a velocity directly receive a force, so nothing is
                // both set and pushed.
                if (!direct) Item.AddForce(force * flight);
                SecondThrows++;
            }
            else if (Slime != null && !Slime.IsDestroyed)
            {
                // A slime is thrown through a ragdoll pushed by FireRagdollForce along the flight,
                // followed by velocity-based raycasts.
                Vec2 rag = magnet.FireRagdollForce * flight;
                Slime.ApplyRagDoll(magnet.fireRagdollDuration, rag, true, true);
                Slime.playerPhysics.VelocityBasedRaycasts(true, (BoplFixedMath.Fix)0.0001);
                SecondThrows++;
            }
            // Runs even when nothing live was held, so the magnet always ends empty.
            Release();
        }
    }

    // İkinci mıknatısın görünümü: sahipten ikinci tutulana PARLAK KAN BAĞI +
    // uçta parıltı + bağ boyunca kıvılcımlar
    internal sealed class BloodMagnetLook : MonoBehaviour
    {
        /// <summary>
        /// Set by Grabbed; LateUpdate treats a null reference as nothing held.
        /// </summary>
        private DoubleMagnet dm;
        private SpriteRenderer tether, core, spark;
        private float t, sparkTimer;

        public static void Grabbed(DoubleMagnet dm)
        {
            // Reuses an existing component, so repeated grabs keep one look per object.
            var l = dm.GetComponent<BloodMagnetLook>() ?? dm.gameObject.AddComponent<BloodMagnetLook>();
            l.dm = dm;
            // tutuş patlaması: kan halkası + kırmızı flaş + tıslama
            var p = dm.SecondTransform;
            // The burst and flash appear only when a live second target exists; the sounds below
            // play regardless.
            if (p != null)
            {
                BloodFx.Ring(p.position, 0.4f, 6f, new Color(1f, 0.15f, 0.3f, 0.95f),
                    BloodFx.EffectLayer, 31, 0.3f);
                BloodFx.Flash(p.position, 2f, BloodFx.EffectLayer, 30, 0.6f);
            }
            BloodSounds.Play(BloodSounds.Kind.Hiss, 0.8f, 1.3f);
            BloodSounds.Play(BloodSounds.Kind.Squelch, 0.6f, 1.4f);
        }

        public static void Throw(Vector3 pos, Vector2 dir)
        {
            // Ring and ten embers start 1.2 units ahead along dir, and each ember's velocity is
            // dir plus random spread, scaled to 8 to 16.
            BloodFx.Ring(pos + (Vector3)dir * 1.2f, 0.5f, 9f,
                new Color(1f, 0.15f, 0.3f, 0.9f), BloodFx.EffectLayer, 31, 0.3f);
            for (int i = 0; i < 10; i++)
                BloodFx.Ember(pos + (Vector3)dir * 1.2f,
                    (dir + FreezeRay.VisualRandom.InsideUnitCircle() * 0.6f)
                        * FreezeRay.VisualRandom.Range(8f, 16f), BloodFx.EffectLayer, 32);
            BloodSounds.Play(BloodSounds.Kind.Whoosh, 1f, 0.8f);
        }

        private SpriteRenderer Make(string name, Sprite sprite, int order)
        {
            var go = new GameObject(name);
            // Parented without keeping world position, so each renderer follows this object and
            // inherits its scale.
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sharedMaterial = FreezeRay.IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = BloodFx.EffectLayer;
            sr.sortingOrder = order;
            return sr;
        }

        private void LateUpdate()
        {
            // The three renderers are created once, on the first LateUpdate.
            if (tether == null)
            {
                tether = Make("DoubleMagnetTether", FreezeRay.IceArt.BeamGlow, 28);
                core = Make("DoubleMagnetCore", FreezeRay.IceArt.BeamGlow, 29);
                spark = Make("DoubleMagnetSpark", FreezeRay.IceArt.Glow, 30);
            }
            Transform target = dm != null && dm.HasSecond ? dm.SecondTransform : null;
            bool active = target != null && gameObject.activeInHierarchy;
            core.enabled = spark.enabled = active;
            tether.enabled = active;
            // Renderers are hidden whenever there is no live second target or this object is
            // inactive.
            if (!active) return;
            t += Time.deltaTime;
            Vector3 a = transform.position, b = target.position;
            Vector3 between = b - a;
            float dist = between.magnitude;
            // Below 0.05 units the renderers stay enabled but keep last frame's placement.
            if (dist < 0.05f) return;
            // The midpoint jitters by up to 0.08 units each frame so the tether shimmers.
            Vector3 mid = (a + b) * 0.5f + (Vector3)(FreezeRay.VisualRandom.InsideUnitCircle() * 0.08f);
            float angle = Mathf.Atan2(between.y, between.x) * Mathf.Rad2Deg;
            // The product of two sines lies between -1 and 1, so flick ranges from 0.4 to 1.0 and
            // modulates alpha and spark size.
            float flick = 0.7f + 0.3f * Mathf.Sin(t * 41f) * Mathf.Sin(t * 17f);
            // iki katman: dış kırmızı parıltı + iç açık çekirdek
            foreach (var part in new[] { tether, core })
            {
                part.transform.position = mid;
                part.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            }
            // Lengths are divided by this object's x scale, clamped to 0.001 against division by
            // zero; e.g. distance 2 at scale 1 gives a local x scale of 16.
            var ls = Mathf.Max(0.001f, transform.lossyScale.x);
            tether.transform.localScale = new Vector3(
                dist / 0.125f / ls, 0.55f, 1f);
            tether.color = new Color(1f, 0.12f, 0.25f, 0.65f * flick);
            core.transform.localScale = new Vector3(
                dist / 0.125f / ls, 0.16f, 1f);
            core.color = new Color(1f, 0.85f, 0.85f, 0.9f * flick);
            spark.transform.position = b;
            // The spark aims for a world size of 1.2 to 1.5 units, divided by the Glow sprite's
            // width and the parent scale.
            float sparkSize = (1.2f + 0.3f * flick) / FreezeRay.IceArt.Glow.bounds.size.x / ls;
            spark.transform.localScale = new Vector3(sparkSize, sparkSize, 1f);
            spark.color = new Color(1f, 0.15f, 0.3f, 0.6f * flick);
            // kan kıvılcımı akıyor
            sparkTimer -= Time.deltaTime;
            // One ember every 0.05 seconds at a random point along the tether; the timer only
            // counts down while the tether is active.
            if (sparkTimer <= 0f)
            {
                sparkTimer = 0.05f;
                BloodFx.Ember(Vector3.Lerp(a, b, FreezeRay.VisualRandom.Range(0f, 1f)),
                    FreezeRay.VisualRandom.InsideUnitCircle() * 4f, BloodFx.EffectLayer, 31);
            }
        }
    }

    // ============================================================
    // == SLAM'IN KAN PATLAMASI ==
    // Yüklenirken slam'ın çevresinde kırmızı halkalar ve kıvılcımlar;
    // çarpınca güçle büyüyen kan patlaması, yerde yarıklar ve lekeler,
    // saçılan parçalar, kan sütunları ve yatay şok dalgaları.
    // ============================================================
    internal static class BloodSlam
    {
        internal static int Hits = 0;
        internal static float LastPower;
        /// <summary>
        /// Reset at the start of every HitAt and counts each crack and branch that was actually
        /// created.
        /// </summary>
        internal static int LastCracks;

        // yüklenirken: slamın çevresi kıpkırmızı netleşir
        public static void Charged(MeteorSmash slam)
        {
            var sr = slam.GetComponent<SpriteRenderer>();
            // Effects draw on the slam sprite's layer three orders above it, or on the effect
            // layer at order 30 without a sprite.
            int layer = sr != null ? sr.sortingLayerID : BloodFx.EffectLayer;
            int order = sr != null ? sr.sortingOrder + 3 : 30;
            Vector3 p = slam.transform.position;
            BloodFx.Ring(p, 0.8f, 7f, new Color(1f, 0.12f, 0.3f, 1f), layer, order, 0.35f);
            BloodFx.Ring(p, 0.5f, 4f, new Color(0.5f, 0.04f, 0.45f, 0.9f), layer, order, 0.5f);
            BloodFx.Flash(p, 3f, layer, order, 0.7f);
            for (int i = 0; i < 10; i++)
                BloodFx.Ember(p, FreezeRay.VisualRandom.InsideUnitCircle().normalized
                    * FreezeRay.VisualRandom.Range(5f, 9f), layer, order + 1);
            BloodSounds.Play(BloodSounds.Kind.Heartbeat, 1f, 0.8f);
            BloodSounds.Play(BloodSounds.Kind.Draw, 0.7f, 0.7f);
            FreezeRay.IceVisuals.ShakeCamera(0.3f);
            // yükleme görseli bileşeni yoksa eklenir
            if (slam.GetComponent<BloodSlamCharge>() == null)
                slam.gameObject.AddComponent<BloodSlamCharge>();
        }

        // slam yere çarpınca
        public static void Hit(MeteorSmash slam, float power = 1f)
        {
            // Uses the slam's current position; power below 1 is raised to 1 in HitAt.
            HitAt(slam.transform.position, power);
        }

        // verilen noktada slam patlaması; power ile büyür (en az 1)
        public static void HitAt(Vector3 pos, float power)
        {
            int layer = BloodFx.EffectLayer;
            // Strength is at least 1, so power 0.5 gives the same blast as power 1.
            float strength = Mathf.Max(1f, power);
            BloodFx.Flash(pos, 7f * strength, layer, 30, 0.9f);
            BloodFx.Ring(pos, 0.8f, 12f * strength, new Color(1f, 0.12f, 0.3f, 1f), layer, 31, 0.45f);
            BloodFx.Ring(pos, 0.6f, 8f * strength, new Color(0.5f, 0.04f, 0.45f, 0.9f), layer, 31, 0.6f);
            BloodFx.Ring(pos, 0.4f, 16f * strength, new Color(1f, 0.85f, 0.9f, 0.85f), layer, 32, 0.25f);
            // The burst scales linearly in count and by square root in speed, e.g. strength 2
            // gives 92 particles at about 18.4.
            BloodFx.Burst(pos, Mathf.RoundToInt(46 * strength), 13f * Mathf.Sqrt(strength),
                0.45f, layer, 33, Vector2.up * 0.5f);
            // yerde yarıklar
            LastCracks = 0;
            float groundY; Vector2 normal; Transform host;
            // Probes from 0.8 above the impact for up to 3.5 units; cracks and stains appear only
            // when ground is found.
            if (BloodFx.GroundBelow(pos + Vector3.up * 0.8f, 3.5f, out groundY, out normal, out host))
            {
                // perp runs along the surface and center sits slightly into the ground along the
                // normal.
                var perp = new Vector2(normal.y, -normal.x);
                var center = new Vector2(pos.x, groundY) - normal * 0.06f;
                float perpA = Mathf.Atan2(perp.y, perp.x) * Mathf.Rad2Deg;
                // Crack count is 6 plus 4 per strength, e.g. 10 at strength 1 and 14 at strength
                // 2.
                int n = Mathf.RoundToInt(6 + 4 * strength);
                for (int i = 0; i < n; i++)
                {
                    float a;
                    // Even cracks lie along the surface, indices divisible by 4 one way and the
                    // rest the other, each with up to 22 degrees of jitter; odd cracks fan 30 to
                    // 150 degrees below perp, spread by index.
                    if (i % 2 == 0)
                    {
                        a = perpA + (i % 4 == 0 ? 0f : 180f) + (i % 4 == 0 ? -1f : 1f) * FreezeRay.VisualRandom.Range(4f, 22f);
                    }
                    else
                    {
                        float frac = (i + FreezeRay.VisualRandom.Range(0f, 1f)) / n;
                        a = perpA - Mathf.Lerp(30f, 150f, frac);
                    }
                    // Even surface cracks are drawn 1.3 times longer and odd ones 0.9 times.
                    var len = FreezeRay.VisualRandom.Range(1.1f, 2.1f) * Mathf.Sqrt(strength)
                            * (i % 2 == 0 ? 1.3f : 0.9f);
                    // Each crack starts 0.012 later than the previous one, so they spread outward
                    // in sequence; a null result skips its branches.
                    var crack = BloodCrack.Create(center, a, len,
                        FreezeRay.VisualRandom.Range(0.13f, 0.22f) * (0.8f + 0.2f * strength),
                        host, i * 0.012f);
                    if (crack == null) continue;
                    LastCracks++;
                    // 2 dal her birinin
                    for (int b = 0; b < 2; b++)
                    {
                        // The two branches start at 35 to 60 percent and 75 to 95 percent of the
                        // created crack's length.
                        float frac = b == 0 ? FreezeRay.VisualRandom.Range(0.35f, 0.6f)
                                            : FreezeRay.VisualRandom.Range(0.75f, 0.95f);
                        var cp = center + (Vector2)(Quaternion.Euler(0f, 0f, a) * Vector3.right) * (crack.Length * frac);
                        var ba = a + (FreezeRay.VisualRandom.Range(0f, 1f) < 0.5f ? -1f : 1f)
                               * FreezeRay.VisualRandom.Range(25f, 55f);
                        // Branches are 30 to 55 percent as long, 0.55 times as thick, angled 25 to
                        // 55 degrees to a random side, and start 0.06 after their parent.
                        var branch = BloodCrack.Create(cp, ba, crack.Length * FreezeRay.VisualRandom.Range(0.3f, 0.55f),
                            crack.Thickness * 0.55f, host, 0.06f + i * 0.012f);
                        if (branch != null) LastCracks++;
                    }
                }
                // yerde kan lekeleri
                for (int i = 0; i < 3; i++)
                    BloodStain.TryCreate(
                        new Vector3(pos.x + FreezeRay.VisualRandom.Range(-1.2f, 1.2f) * strength * 0.5f,
                                    groundY, 0f),
                        FreezeRay.VisualRandom.Range(0.5f, 0.8f));
            }
            // saçılan toprak parçaları
            int debris = Mathf.RoundToInt(6 * strength);
            // Debris count is 6 per strength, thrown sideways in proportion to strength and upward
            // in proportion to its square root.
            for (int i = 0; i < debris; i++)
            {
                var d = FreezeRay.Debris.Spawn(FreezeRay.IceArt.RandomChunk(),
                    pos + Vector3.down * 0.3f, FreezeRay.VisualRandom.Range(0.25f, 0.45f),
                    new Color(0.55f, 0.38f, 0.32f, 1f), layer, 32);
                d.Velocity = new Vector2(FreezeRay.VisualRandom.Range(-6f, 6f) * strength,
                    FreezeRay.VisualRandom.Range(6f, 12f) * Mathf.Sqrt(strength));
                d.Gravity = 26f;
                d.Spin = FreezeRay.VisualRandom.Range(-400f, 400f);
                d.MaxLife = 1.1f; d.FadeStart = 0.7f;
            }
            // dikine kan sütunu
            int streaks = Mathf.RoundToInt(8 * strength);
            // Streaks point up within 18 degrees of vertical and shoot upward faster with
            // strength.
            for (int i = 0; i < streaks; i++)
            {
                var d = FreezeRay.Debris.Spawn(BloodArt.Streak,
                    pos + new Vector3(FreezeRay.VisualRandom.Range(-0.4f, 0.4f), 0f, 0f),
                    FreezeRay.VisualRandom.Range(1.6f, 2.6f) * Mathf.Sqrt(strength),
                    new Color(0.95f, 0.1f, 0.25f, 0.9f), layer, 33);
                d.transform.rotation = Quaternion.Euler(0f, 0f, 90f + FreezeRay.VisualRandom.Range(-18f, 18f));
                d.Velocity = new Vector2(FreezeRay.VisualRandom.Range(-2f, 2f),
                    FreezeRay.VisualRandom.Range(14f, 22f) * Mathf.Sqrt(strength));
                d.Gravity = 30f; d.MaxLife = 0.6f;
            }
            // yatay kan şok dalgaları (iki yana)
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Each side gets nine blobs flung toward that side plus one streak that travels,
                // grows and slows along it.
                for (int i = 0; i < 9; i++)
                {
                    var v = new Vector2(sign * FreezeRay.VisualRandom.Range(9f, 20f),
                        FreezeRay.VisualRandom.Range(2f, 7f));
                    BloodFx.Blob(pos + Vector3.down * 0.3f, v, FreezeRay.VisualRandom.Range(0.2f, 0.42f), layer, 33);
                }
                var wave = FreezeRay.Debris.Spawn(BloodArt.Streak, pos + new Vector3(sign * 0.6f, -0.35f, 0f),
                    2.6f, new Color(1f, 0.15f, 0.32f, 0.9f), layer, 32);
                // The wave faces its travel direction: 0 degrees to the right, 180 to the left.
                wave.transform.rotation = Quaternion.Euler(0f, 0f, sign > 0 ? 0f : 180f);
                wave.Velocity = new Vector2(sign * 16f, 0f); wave.Drag = 4f;
                wave.GrowX = 2f; wave.MaxLife = 0.35f;
            }
            BloodFx.Smoke(pos, 3f, layer, 28);
            // The third argument falls as strength grows, 0.8 at strength 1 and 0.7 at strength 2.
            BloodSounds.Play(BloodSounds.Kind.Boom, 1f, 0.9f - 0.1f * strength);
            BloodSounds.Play(BloodSounds.Kind.Crunch, 1f, 0.7f);
            BloodSounds.Play(BloodSounds.Kind.DeathSplatter, 0.5f + 0.2f * strength, 1.15f);
            // Shake grows with strength, e.g. 1.15 at strength 1 and 1.5 at strength 2.
            FreezeRay.IceVisuals.ShakeCamera(0.8f + 0.35f * strength);
        }
    }
}
