/*
 * Adds a component to the game's ability grid that lays its icons out again inside a scrolling
 * window. Install attaches it once per grid. Build reads the grid's private fields through Harmony
 * field refs, computes an icon size, and moves the icons and the selection circle under a content
 * rect inside a masked viewport. It adds a scrollbar when there are more rows than fit. Each
 * LateUpdate keeps the selected row in view, applies mouse-wheel scrolling, and eases the scroll
 * offset, icon scales and selection circle toward their targets before moving the scrollbar thumb.
 */
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MiraVia.UI
{
    /// <summary>
    /// Yetenek seciminde ikon izgarasi icin en fazla 10 satirlik bir gorunum penceresi acar: satirlar
    /// yumusakca kayar, secili ikon buyur, secim isareti ikona dogru kayar ve bir gosterge cubugu kac
    /// satir oldugunu belli eder.
    ///
    /// Bu ekrana ayni adli komponent kuran baska bir mod varsa hicbir sey yapmayiz.
    /// </summary>
    internal sealed class AbilityGridScroll : MonoBehaviour
    {
        // Gorunen satir sayisi; daha cok satir varsa kayma devreye girer.
        public const int VisibleRows = 10;

        // private AbilityGrid alanlari; oyun guncellemede isim ve yapiyi degistirirse acikca patlar.
        private static readonly AccessTools.FieldRef<AbilityGrid, AbilityGridEntry[]> gridRef =
            AccessTools.FieldRefAccess<AbilityGrid, AbilityGridEntry[]>("grid");
        private static readonly AccessTools.FieldRef<AbilityGrid, int> rowsRef =
            AccessTools.FieldRefAccess<AbilityGrid, int>("rows");
        /// <summary>
        /// Build writes the computed icon size back into the grid through this ref.
        /// </summary>
        private static readonly AccessTools.FieldRef<AbilityGrid, float> entrySizeRef =
            AccessTools.FieldRefAccess<AbilityGrid, float>("entrySize");
        private static readonly AccessTools.FieldRef<AbilityGrid, bool> keyboardMouseRef =
            AccessTools.FieldRefAccess<AbilityGrid, bool>("usesKeyboardAndMouse");

        // Ikonlari yerlestirirken eklenen kayma.
        private static readonly Vector2 GridPadding = new Vector2(126f, -122f);

        /// <summary>
        /// Used through Approach, where each frame moves a fraction 1 − exp(−k·dt) of the remaining
        /// distance. At 60 fps and k = 14, that fraction is about 0.21.
        /// </summary>
        const float ScrollSharpness = 14f;   // satir kaymasinin yaklasma hizi
        const float CircleSharpness = 22f;   // secim isaretinin atlama yerine yaklasma hizi
        const float GrowSharpness = 18f;     // secili ikonun buyumesi (olcek)
        const float BarWidth = 22f;          // gostergenin genisligi

        private AbilityGrid owner;
        private AbilityGridEntry[] entries;
        private RectTransform content;          // satirlarin kaydigi pencere icindeki govde
        private RectTransform track, thumb;     // gosterge cubugu
        /// <summary>
        /// The content's starting position. LateUpdate adds the scroll offset to it.
        /// </summary>
        private Vector2 contentBase;

        /// <summary>
        /// rows comes from the grid, and visibleRows is capped at VisibleRows.
        /// </summary>
        private int columns, rows, visibleRows;
        private float entrySize;
        private int firstRow;                   // pencerenin en ustunde gorunen satir
        private float offset;                   // fiilen uygulanan kaydirma miktari (yumusatilmis)
        /// <summary>
        /// The value -1 makes the first LateUpdate check the row of the selection.
        /// </summary>
        private int lastSelected = -1;
        private bool snap = true;               // ilk kez ve menu acilirken kayma yok, orada durur

        private Vector2 circlePos;
        /// <summary>
        /// Scale multiplier for each icon on top of nonSelectedScale, where 1 is normal size.
        /// </summary>
        private float[] grow;

        public int FirstRow { get { return firstRow; } }
        /// <summary>
        /// For example, 14 rows with 10 visible allow firstRow values from 0 to 4.
        /// </summary>
        public int MaxFirstRow { get { return Mathf.Max(0, rows - visibleRows); } }

        // Baska bir mod bu ekrana AbilityGridScroll adli kendi komponentini kurduysa ona karismayiz.
        private static bool OtherModInstalled(AbilityGrid grid)
        {
            foreach (var m in grid.GetComponents<MonoBehaviour>())
            {
                // Only the type name is compared, so a component with the same name from another
                // assembly blocks Install.
                if (m != null && m.GetType().Name == "AbilityGridScroll" && m.GetType() != typeof(AbilityGridScroll))
                    return true;
            }
            return false;
        }

        public static void Install(AbilityGrid grid)
        {
            // A grid that already has this component is skipped, so no second copy is added.
            if (grid == null || grid.GetComponent<AbilityGridScroll>() != null || OtherModInstalled(grid)) return;
            var gridEntries = gridRef(grid);
            // Build needs at least one entry and the selection circle, because it reads entries[0]
            // and moves the circle.
            if (gridEntries == null || gridEntries.Length == 0 || grid.selectionCircle == null) return;

            var s = grid.gameObject.AddComponent<AbilityGridScroll>();
            try { s.Build(grid, gridEntries); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Yetenek listesi kaydirma kurulamadi: " + e);
                // Destroy removes only this component. Any layout changes Build made before the
                // exception stay in place.
                Destroy(s);
            }
        }

        // Menu yeniden dolduruldugunda gorunum yumusatma olmadan secime otursun.
        public void SnapToSelection() { snap = true; lastSelected = -1; }

        // Gorunumu satir bazinda kaydir.
        public void ScrollBy(int rowsDelta) { firstRow = Mathf.Clamp(firstRow + rowsDelta, 0, MaxFirstRow); }

        private void Build(AbilityGrid grid, AbilityGridEntry[] gridEntries)
        {
            owner = grid;
            entries = gridEntries;
            var parent = grid.transform as RectTransform;
            var panel = parent.rect;
            columns = Mathf.Max(1, grid.columns);
            rows = Mathf.Max(1, rowsRef(grid));
            visibleRows = Mathf.Min(rows, VisibleRows);

            // Ikon boyu: panel alaninin %90'i gorunen ikonlara paylastirilir.
            entrySize = Mathf.Sqrt(panel.width * panel.height * 0.9f / (columns * visibleRows));
            entrySizeRef(grid) = entrySize;

            var window = NewRect("MitarelMod_GridViewport", parent);
            // The viewport takes the circle's old sibling position before the circle moves into
            // the content rect.
            window.SetSiblingIndex(grid.selectionCircle.GetSiblingIndex());
            content = NewRect("MitarelMod_GridContent", window);
            contentBase = content.anchoredPosition;

            // Secim isareti de satirlarla birlikte kayar.
            grid.selectionCircle.SetParent(content, false);

            grow = new float[entries.Length];
            for (var i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                e.rectTrans.SetParent(content, false);
                // Row-major order: with 5 columns, entry 7 goes to row 1, column 2.
                var r = i / columns;
                var c = i % columns;
                e.rectTrans.anchoredPosition = GridPadding
                    + new Vector2(c * entrySize - panel.width / 2, -r * entrySize + panel.height / 2);
                grow[i] = 1f;
                ApplyScale(i);
            }

            // Gorunur alanin ust ve alt siniri ilk ikonun merkezinden hesaplanir; disari tasan kisim kesilir.
            var firstCenterY = VisualCenter(entries[0]).y;
            // The clip area runs from 0.64 of an entry above the first icon's centre to 0.55 below
            // the centre of the last visible row.
            var innerLower = firstCenterY - (visibleRows - 1) * entrySize;
            var innerUpper = firstCenterY + entrySize * 0.64f;
            var maskBottom = innerLower - entrySize * 0.55f;
            var mask = window.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
            // RectMask2D padding is left, bottom, right, top. The negative side values widen the
            // mask sideways, and only the top and bottom clip.
            mask.padding = new Vector4(-400f, maskBottom - panel.yMin, -400f, panel.yMax - innerUpper);
            mask.softness = new Vector2Int(0, Mathf.RoundToInt(entrySize * 0.08f));

            // The scrollbar sits 0.75 of an entry to the right of the last icon in the first row.
            if (rows > visibleRows)
                BuildScrollbar(parent, VisualCenter(entries[Mathf.Min(columns, entries.Length) - 1]).x + entrySize * 0.75f,
                    innerUpper, maskBottom);
        }

        private static RectTransform NewRect(string name, RectTransform parent)
        {
            // The new rect stretches to fill its parent and shares its pivot, so local positions
            // match the parent's.
            var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = parent.pivot;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        // Ikonun gorunen (olceklenmis) merkezi; pivot ortada olmayabilir.
        private Vector2 VisualCenter(AbilityGridEntry e)
        {
            var rt = e.rectTrans;
            var size = Vector2.Scale(rt.rect.size, rt.localScale);
            // For example, a pivot of (0, 1) on an unscaled 100×100 icon moves the centre by (+50,
            // −50).
            return (Vector2)rt.localPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - rt.pivot, size);
        }

        private void BuildScrollbar(RectTransform parent, float x, float top, float bottom)
        {
            // The track is shortened by a quarter of an entry at each end.
            float inset = entrySize * 0.25f;
            track = NewBar("MitarelMod_GridScrollbar", parent, new Color(0f, 0f, 0f, 0.22f));
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0.5f);
            track.sizeDelta = new Vector2(BarWidth, top - bottom - inset * 2f);
            track.localPosition = new Vector3(x, (top + bottom) / 2f, 0f);

            thumb = NewBar("Thumb", track, new Color(1f, 1f, 1f, 0.9f));
            thumb.anchorMin = thumb.anchorMax = new Vector2(0.5f, 1f);
            // With a top pivot, a negative y moves the thumb down from the top of the track.
            thumb.pivot = new Vector2(0.5f, 1f);
        }

        private static RectTransform NewBar(string name, RectTransform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            var img = go.AddComponent<UnityEngine.UI.Image>();
            img.sprite = RoundSprite();
            img.type = UnityEngine.UI.Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = false;
            return rt;
        }

        /// <summary>
        /// Built once and kept across asset unloads.
        /// </summary>
        private static Sprite roundSprite;
        // Yumusak kenarli beyaz daire; 15px kenarlarla dilimlenip cubuk ve tutamacin yuvarlak uclarini verir.
        private static Sprite RoundSprite()
        {
            if (roundSprite != null) return roundSprite;
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);

            var pixels = new Color[n * n];
            for (var y = 0; y < n; y++)
            {
                for (var x = 0; x < n; x++)
                {
                    var rx = x + 0.5f - (n / 2f);
                    var ry = y + 0.5f - (n / 2f);
                    // Alpha is 1 up to 15 px from the centre and fades to 0 over the last pixel,
                    // which gives an antialiased edge.
                    var cov = Mathf.Clamp01((n / 2f) - Mathf.Sqrt(rx * rx + ry * ry));
                    pixels[y * n + x] = new Color(1f, 1f, 1f, cov);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Borders of 15 px keep the rounded ends intact while the middle stretches.
            roundSprite = Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(15f, 15f, 15f, 15f));
            roundSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return roundSprite;
        }

        private void ApplyScale(int i)
        {
            var rt = entries[i].rectTrans;
            var ir = rt.rect;
            var side = owner.nonSelectedScale * grow[i] * entrySize;
            // Dividing by the rect size makes the icon span side units whatever its own rect size
            // is.
            rt.localScale = new Vector3(side / ir.width, side / ir.height, 1f);
        }

        // Kare hizindan bagimsiz ustel yaklasma katsayisi.
        private static float Approach(float k, float dt)
        {
            return 1f - Mathf.Exp(-k * dt);
        }

        // LateUpdate: oyunun AbilityGrid guncellemesi once calissin, gorunumu sonra duzeltelim.
        private void LateUpdate()
        {
            // Nothing runs before Build succeeds or while the grid is disabled.
            if (owner == null || content == null || !owner.enabled) return;
            float dt = Time.unscaledDeltaTime;

            var now = Mathf.Clamp(owner.SelectedIcon, 0, entries.Length - 1);
            if (keyboardMouseRef(owner) && Mouse.current != null)
            {
                float wheel = Mouse.current.scroll.ReadValue().y;
                // Each frame with wheel movement past the threshold scrolls by one row. Scrolling
                // up lowers firstRow.
                if (wheel > 0.01f) firstRow--;
                else if (wheel < -0.01f) firstRow++;
            }

            // Secim degistiyse secili satir gorunur aralikta kalsin.
            if (now != lastSelected)
            {
                var row = now / columns;
                if (row < firstRow) firstRow = row;
                else if (row > firstRow + visibleRows - 1) firstRow = row - visibleRows + 1;
                lastSelected = now;
            }

            firstRow = Mathf.Clamp(firstRow, 0, MaxFirstRow);
            var target = firstRow * entrySize;
            offset = snap ? target : Mathf.Lerp(offset, target, Approach(ScrollSharpness, dt));
            // Within half a unit the offset jumps to the target, so the easing ends.
            if (Mathf.Abs(offset - target) < 0.5f) offset = target;
            content.anchoredPosition = contentBase + new Vector2(0f, offset);

            // For example, selectedScale 1.2 and nonSelectedScale 0.8 give 1.5, so the selected
            // icon's side becomes 1.2 entry sizes.
            var selectedGrow = owner.nonSelectedScale > 0.0001f ? owner.selectedScale / owner.nonSelectedScale : 1f;
            var growT = snap ? 1f : Approach(GrowSharpness, dt);
            for (var i = 0; i < entries.Length; i++)
            {
                if (entries[i] == null) continue;
                grow[i] = Mathf.Lerp(grow[i], i == now ? selectedGrow : 1f, growT);
                ApplyScale(i);
            }

            // The icons and the circle are both children of the content rect, so their positions
            // share one space.
            var circleTarget = entries[now].rectTrans.anchoredPosition;
            circlePos = snap ? circleTarget : Vector2.Lerp(circlePos, circleTarget, Approach(CircleSharpness, dt));
            owner.selectionCircle.anchoredPosition = circlePos;

            UpdateScrollbar();
            // Only the first frame after a snap request jumps straight to the targets.
            snap = false;
        }

        private void UpdateScrollbar()
        {
            if (track == null) return;
            var trackHeight = track.rect.height;
            // For example, a 500-unit track with 10 of 20 rows visible gets a 250-unit thumb,
            // never less than 44.
            var thumbHeight = Mathf.Max(trackHeight * visibleRows / rows, 44f);
            // Uses the eased offset, so the thumb follows the scrolling smoothly.
            var t = MaxFirstRow > 0
                ? Mathf.Clamp01(offset / (MaxFirstRow * entrySize))
                : 0f;
            thumb.sizeDelta = new Vector2(BarWidth, thumbHeight);
            thumb.anchoredPosition = new Vector2(0f, -(trackHeight - thumbHeight) * t);
        }
    }
}
