/*
 * Dresses a spike in blood art and keeps it animated. Attach adds the component and sets the
 * branch and side flags before Start runs. Start swaps the sprite, moves a branch's renderers just
 * behind its parent spike and adds a tip glow. A non-branch spike then plays its arrival effects,
 * while a branch hides until its simulation reports it has emerged. Each LateUpdate re-checks
 * emergence for branches, tints the renderers with a pulse, places the glow and drips from the
 * tip. On a main spike it also grows a gash for each branch registered with AddBranch once that
 * branch passes the branch delay.
 */
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.SelfStab
{
    // The blood look of a spike: the main spike gets the blade art, branch spikes the thorn art.
    // Branch and side renderers stay hidden until the simulation says they have emerged; each
    // branch that extends leaves a dark gash on the main blade. A glow sits at the tip and blood
    // drips from it, and frozen spikes drop the glow.
    internal sealed class BloodSpikeLook : MonoBehaviour
    {
        /// <summary>
        /// Captured once in Start, including inactive children. baseColors and baseEnabled share
        /// its indices. The glow is created afterwards, so it is not in this array.
        /// </summary>
        private SpriteRenderer[] rens;
        private Color[] baseColors;
        private bool[] baseEnabled;
        private SpriteRenderer main;
        private SpriteRenderer glow;
        private bool branch;
        private bool side;
        private bool sinking;
        private float t;
        private float dripTimer;
        /// <summary>
        /// Starts true so that Start's first SetShown(false) gets past the no-change early return
        /// and actually hides the branch.
        /// </summary>
        private bool shown = true;
        /// <summary>
        /// Either -1 or +1. It comes from the branch simulation's side, or is chosen at random for
        /// side spikes, and flips a branch thorn when negative.
        /// </summary>
        private int curl = 1;
        private BranchSpike branchSim;
        private SideSpike sideSim;
        private readonly List<BranchSpike> branches = new List<BranchSpike>();
        private readonly List<Rupture> ruptures = new List<Rupture>();

        /// <summary>
        /// Tracks one gash per branch. Age drives the snap animation, Drip counts down to the next
        /// drop, and Length is the full world length.
        /// </summary>
        private sealed class Rupture
        {
            public BranchSpike Branch;
            public SpriteRenderer Ren;
            public float Age;
            public float Drip;
            public float Length;
        }

        // Census counters.
        internal static int Blades;
        internal static int Thorns;
        internal static int Ruptures;
        internal static int SideShown;
        /// <summary>
        /// Set to the gap between the parent spike's order and this branch's main order after the
        /// shift in Start. That gap is 2 when main is among rens.
        /// </summary>
        internal static int BranchBehind;

        /// <summary>
        /// Does nothing if the spike already has this component. The flags are set right after
        /// AddComponent, and Unity defers Start, so Start sees them.
        /// </summary>
        public static void Attach(SpikeAttack spike, bool branch, bool side = false)
        {
            if (spike == null || spike.GetComponent<BloodSpikeLook>() != null) return;
            var look = spike.gameObject.AddComponent<BloodSpikeLook>();
            look.branch = branch;
            look.side = side;
        }

        // Registers a branch of this spike, so the blade can rupture where it surfaces.
        public void AddBranch(BranchSpike b)
        {
            // Nulls and duplicates are ignored. Branches may register at any time, because the
            // list is scanned on every LateUpdate.
            if (b != null && !branches.Contains(b)) branches.Add(b);
        }

        private void Start()
        {
            main = GetComponent<SpriteRenderer>();
            rens = GetComponentsInChildren<SpriteRenderer>(true);
            baseColors = new Color[rens.Length];
            baseEnabled = new bool[rens.Length];
            for (int i = 0; i < rens.Length; i++)
            {
                baseColors[i] = rens[i].color;
                baseEnabled[i] = rens[i].enabled;
            }
            // If the object itself has no renderer, the first child renderer stands in as main.
            if (main == null && rens.Length > 0) main = rens[0];
            branchSim = GetComponent<BranchSpike>();
            sideSim = GetComponent<SideSpike>();
            if (branchSim != null) curl = branchSim.Side;
            else if (side) curl = VisualRandom.Range(0f, 1f) < 0.5f ? -1 : 1;
            if (main != null && main.sprite != null)
            {
                // The art is picked only by the branch flag. If the art lookup returns null, the
                // original sprite and color stay and neither counter is bumped.
                var sprite = branch ? SeppukuSpikeArt.Thorn(main.sprite) : SeppukuSpikeArt.Blade(main.sprite);
                if (sprite != null)
                {
                    main.sprite = sprite;
                    main.sharedMaterial = IceArt.DefaultSpriteMaterial;
                    main.color = Color.white;
                    main.flipX = branch && curl < 0;
                    if (branch) Thorns++; else Blades++;
                }
            }
            // A branch is drawn just behind the spike it grows from.
            var back = branchSim != null && branchSim.Main != null
                ? branchSim.Main.GetComponent<SpriteRenderer>() : null;
            // Every renderer shifts by the same delta, so their relative order holds and main
            // lands 2 below the parent. For example, parent 10 and main 15 give a delta of -7, so
            // main goes to 8 and a child at 16 goes to 9.
            if (back != null && main != null)
            {
                int delta = back.sortingOrder - 2 - main.sortingOrder;
                foreach (var r in rens)
                {
                    r.sortingLayerID = back.sortingLayerID;
                    r.sortingOrder += delta;
                }
                BranchBehind = back.sortingOrder - main.sortingOrder;
            }
            // The glow is parented to the spike so it follows it. For the same reason it inherits
            // the spike's scale, which the glow sizing divides back out.
            var go = new GameObject("BloodSpikeGlow");
            go.transform.SetParent(transform, false);
            glow = go.AddComponent<SpriteRenderer>();
            glow.sprite = IceArt.Glow;
            glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
            glow.sortingLayerID = main != null ? main.sortingLayerID : 0;
            glow.sortingOrder = main != null ? main.sortingOrder + 1 : 10;
            // A non-branch spike plays its arrival effects here and returns. This component never
            // hides it.
            if (!branch)
            {
                var tip = Tip();
                BloodFx.Burst(tip, 18, 9f, 0.38f, layer: BloodFx.EffectLayer, order: 31, bias: -(Vector2)transform.up * 0.6f);
                BloodFx.Spray(tip, -(Vector2)transform.up, 12, layer: BloodFx.EffectLayer, order: 32);
                BloodSounds.Play(BloodSounds.Kind.BloodSplatter, 0.75f, 1.05f);
                BloodSounds.Play(BloodSounds.Kind.FleshHit, 0.9f, 0.8f);
                // Six twinkles fall evenly from the spike's position to the tip, since i/5 runs
                // from 0 to 1.
                for (int i = 0; i < 6; i++)
                    IceVisuals.Twinkle(Vector3.Lerp(transform.position, tip, i / 5f), 0.9f, glow.sortingLayerID, glow.sortingOrder + 2);
                return;
            }
            // Branch mode: hidden until the simulation says it has emerged.
            shown = true;
            // If the spike has already emerged at this point, nothing changes and OnEmerge does
            // not fire. It only fires for a spike that was hidden first.
            SetShown(SimShown);
        }

        // Emergence is read from the spike's own simulation state.
        private bool SimShown
        {
            get
            {
                // A branch emerges once its simulated time reaches the branch delay. Anything with
                // neither simulation counts as emerged.
                if (branchSim != null)
                    return branchSim.Time >= SelfStabTuning.SpikeBranchDelay;
                return sideSim == null || sideSim.Out > Fix.Zero; // the prongs, the moment they uncurl
            }
        }

        private void SetShown(bool on)
        {
            // Because of this early return, OnEmerge fires only on a hidden-to-shown change.
            if (on == shown) return;
            shown = on;
            for (int i = 0; i < rens.Length; i++)
                if (rens[i] != null) rens[i].enabled = on && baseEnabled[i];
            if (glow != null) glow.enabled = on;
            if (on) OnEmerge();
        }

        private void OnEmerge()
        {
            if (side)
            {
                SideShown++;
                // The point lies 0.4 extents along up, on the side opposite the tip, which Tip
                // places along -up.
                var p = transform.position + transform.up * Extent() * 0.4f;
                BloodFx.Burst(p, 8, 5f, 0.22f, layer: BloodFx.EffectLayer, order: 31, bias: -(Vector2)transform.up * 0.8f);
                BloodFx.Spray(p, -(Vector2)transform.up, 5, layer: BloodFx.EffectLayer, order: 32);
                BloodSounds.Play(BloodSounds.Kind.FleshHit, 0.45f, VisualRandom.Range(1.05f, 1.3f));
            }
            else
            {
                BloodFx.Spray(Tip(), -(Vector2)transform.up, 4, layer: BloodFx.EffectLayer, order: 32);
            }
        }

        /// <summary>
        /// Returns the larger half-size of main's world bounds, or 0 without main.
        /// </summary>
        private float Extent()
        {
            if (main == null) return 0f;
            var b = main.bounds;
            return Mathf.Max(b.extents.x, b.extents.y);
        }

        private Vector3 Tip()
        {
            if (main == null) return transform.position;
            // The tip lies 0.85 extents from the bounds centre along -up. An extent of 2 puts it
            // 1.7 units away.
            return main.bounds.center - transform.up * Extent() * 0.85f;
        }

        private void LateUpdate()
        {
            if (rens == null) return;
            float dt = Time.deltaTime;
            t += dt;
            // Only branches re-check emergence on every frame.
            if (branch) SetShown(SimShown);
            if (!shown) return; // hidden: nothing to draw
            // Setting sinking means the sheathing burst and squelch play once per spike.
            if (sideSim != null && !sinking && sideSim.Time >= SelfStabTuning.SideSpikeLife)
            {
                // The prongs sheathing: a small burst and a wet squelch.
                sinking = true;
                BloodFx.Burst(transform.position + transform.up * Extent() * 0.3f, 6, 3.5f, 0.2f,
                    layer: BloodFx.EffectLayer, order: 31, bias: (Vector2)transform.up * 0.5f);
                BloodSounds.Play(BloodSounds.Kind.Squelch, 0.35f, VisualRandom.Range(0.9f, 1.2f));
            }
            // While frozen, the glow and gashes are hidden, main keeps its last color and the tip
            // stops dripping. Other renderers are still tinted.
            bool frozen = FreezeBridge.IsFrozen(gameObject);
            glow.enabled = !frozen;
            // The 1.3 rad phase offset keeps branches out of step with the main spike's pulse.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 6f + (branch ? 1.3f : 0f));
            if (!frozen && main != null)
                main.color = Color.Lerp(Color.white, new Color(1f, 0.8f, 0.84f, 1f), pulse * 0.35f);
            var tint = Color.Lerp(new Color(0.85f, 0.32f, 0.38f, 1f), new Color(1f, 0.5f, 0.55f, 1f), pulse * 0.4f);
            for (int i = 0; i < rens.Length; i++)
            {
                if (rens[i] == null || rens[i] == glow || rens[i] == main) continue;
                var c = baseColors[i];
                // The tint multiplies the colors captured at Start, so it never compounds from
                // frame to frame. Alpha is kept as it was.
                rens[i].color = new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
            }
            UpdateRuptures(frozen, pulse, dt);
            if (frozen) return;
            var tip = Tip();
            glow.transform.position = tip;
            // The glow spans 0.8, 1.1 or 1.8 units for side, branch or main spikes, times 0.8 to
            // 1.2. Dividing by the glow sprite's width and the parent's x scale gives the local
            // scale, so a main spike at pulse 0.5 gets a glow 1.8 wide.
            float size = (side ? 0.8f : branch ? 1.1f : 1.8f) * (0.8f + 0.4f * pulse)
                / IceArt.Glow.bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            glow.transform.localScale = new Vector3(size, size, 1f);
            glow.color = new Color(1f, 0.1f, 0.25f, 0.55f + 0.3f * pulse);
            dripTimer -= dt;
            if (dripTimer <= 0f)
            {
                // The tip drips every 0.25 to 0.5 s. Branches are 1.6 times slower, at 0.4 to 0.8
                // s.
                dripTimer = VisualRandom.Range(0.25f, 0.5f) * (branch ? 1.6f : 1f);
                BloodFx.Drip(tip, glow.sortingLayerID, glow.sortingOrder + 1, branch ? 0.2f : 0.3f);
            }
        }

        // Each branch leaves its own rupture on the blade the instant it extends.
        private void UpdateRuptures(bool frozen, float pulse, float dt)
        {
            // Only a main spike with a renderer grows gashes.
            if (branch || main == null) return;
            foreach (var b in branches)
            {
                // A branch qualifies once it is alive and past the same delay that SimShown uses
                // to reveal branches.
                if (b == null || !b.Alive || b.Time < SelfStabTuning.SpikeBranchDelay) continue;
                if (ruptures.Exists(r => r.Branch == b)) continue;
                var r = MakeRupture(b);
                // Null comes back when the sprite or hitbox is missing. No record is added, so the
                // branch is retried on the next frame.
                if (r == null) continue;
                ruptures.Add(r);
                Ruptures++;
                var p = r.Ren.transform.position;
                // Outward is the branch's -up direction, the way its tip points.
                var outward = -(Vector2)b.transform.up;
                BloodFx.Burst(p, 12, 6.5f, 0.26f, layer: BloodFx.EffectLayer, order: 32, bias: outward * 0.7f);
                BloodFx.Spray(p, outward, 7, layer: BloodFx.EffectLayer, order: 32);
                BloodSounds.Play(BloodSounds.Kind.FleshHit, 0.7f, VisualRandom.Range(0.85f, 1.05f));
            }
            float lx = Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            float ly = Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.y));
            foreach (var r in ruptures)
            {
                if (r.Ren == null) continue;
                r.Ren.enabled = !frozen;
                if (frozen) continue;
                r.Age += dt;
                // The first factor ramps from 0 to 1 over 0.09 s. The second is a wobble that
                // fades as e^(-9·age), and the third adds up to 4% of pulse. At age 0.09 the
                // wobble is about 1 + 0.45·0.445·0.259 ≈ 1.05, so the gash briefly overshoots.
                float k = Mathf.Clamp01(r.Age / 0.09f)
                    * (1f + 0.45f * Mathf.Exp(-r.Age * 9f) * Mathf.Sin(r.Age * 32f)) // the snap
                    * (1f + 0.04f * pulse);
                float len = r.Length * k;
                // The gash is turned close to 90°, so its local x runs along the spike's y. Each
                // axis is divided by the crossing scale to keep a world length of len.
                r.Ren.transform.localScale = new Vector3(len / ly, len / lx, 1f);
                r.Drip -= dt;
                if (r.Drip <= 0f)
                {
                    // Each gash drips every 0.45 to 1 s.
                    r.Drip = VisualRandom.Range(0.45f, 1f);
                    BloodFx.Drip(r.Ren.transform.position, r.Ren.sortingLayerID, r.Ren.sortingOrder + 1, 0.18f);
                }
            }
        }

        // The gash is placed on the blade in the spike's local space: starting at the branch base,
        // it steps outward along the branch direction until it reaches the blade's edge, and is
        // turned along the edge's tangent there.
        private BloodSpikeLook.Rupture MakeRupture(BranchSpike b)
        {
            var sprite = main.sprite;
            var atk = GetComponent<SpikeAttack>();
            // Without a sprite, a SpikeAttack or its hitbox, no gash is made.
            if (sprite == null || atk == null || atk.GetHitbox() == null) return null;
            var bounds = sprite.bounds;
            float lh = Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.y));
            float lw = Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            float ext = (float)atk.GetHitbox().CalcExtents().y;
            // The start point is the branch base: BaseAlong of the hitbox half-height below
            // centre, converted to local units by the y scale.
            var start = new Vector2(bounds.center.x, -ext * (float)BranchSpike.BaseAlong / lh);
            // The branch direction in the spike's local space. It is normalised because the
            // inverse transform also undoes scale.
            var radial = ((Vector2)transform.InverseTransformVector(-b.transform.up)).normalized;
            float halfMax = Mathf.Max(0.0001f, bounds.extents.x);
            float h = Mathf.Max(0.0001f, bounds.size.y);
            // v is the height across the sprite, from 0 at the bottom to 1 at the top. A point
            // counts as inside if it lies within the blade's half-width profile at that height.
            bool Inside(Vector2 q)
            {
                float v = (q.y - bounds.min.y) / h;
                return v >= 0f && v <= 1f
                    && Mathf.Abs(q.x - bounds.center.x) <= SeppukuSpikeArt.BladeHalfWidth(v) * halfMax;
            }
            var edge = start;
            // If the base is already outside the blade, the gash sits at the base itself.
            if (Inside(start))
            {
                float step = halfMax * 0.02f;
                // Steps of 2% of the half-width, at most 399 of them, which reach about 8
                // half-widths. The last point still inside is kept.
                for (int i = 1; i < 400; i++)
                {
                    var q = start + radial * (step * i);
                    if (!Inside(q)) break;
                    edge = q;
                }
            }
            // The floor of 0.05 keeps the negative power below finite near the bottom of the
            // blade.
            float edgeV = Mathf.Clamp((edge.y - bounds.min.y) / h, 0.05f, 1f);
            // The same tangent the blade edge has at that height, as a normalised local offset.
            float tx = 0.432f * Mathf.Pow(edgeV, -0.28f) * halfMax / h * Mathf.Sign(edge.x - bounds.center.x + 0.0001f);
            // Turned along the blade edge.
            var go = new GameObject("SeppukuRupture");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(edge.x, edge.y, 0f);
            // A tx of 0 gives exactly 90°, and a tx of 0.108 gives about 83.8°, tilting the gash
            // with the edge slope.
            go.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(1f, tx) * Mathf.Rad2Deg);
            var ren = go.AddComponent<SpriteRenderer>();
            ren.sprite = SeppukuSpikeArt.Gash;
            ren.sharedMaterial = IceArt.DefaultSpriteMaterial;
            ren.sortingLayerID = main.sortingLayerID;
            ren.sortingOrder = main.sortingOrder + 2;
            // The gash starts at zero size so it never flashes at full length before
            // UpdateRuptures grows it.
            go.transform.localScale = Vector3.zero;
            // The length is the blade's world width times the branch scale times 1.25, the same
            // factors ShowInHands uses for the held gash.
            float length = bounds.size.x * lw * (float)SelfStabTuning.SpikeBranchScale * 1.25f;
            return new Rupture { Branch = b, Ren = ren, Length = length };
        }
    }
}
