// Stand-in for the game's AbilityGrid (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The ability-select grid. Awake builds one AbilityGridEntry (a child with a RectTransform and an Image) per
/// entry of abilityIcons (set by the host; else SteamManager.instance.abilityIcons), laid out row-major in
/// `columns` columns, and a selection circle if none is set; Init marks the selection.
/// </summary>
public partial class AbilityGrid : MonoBehaviour
{
    public NamedSpriteList abilityIcons;
    public int columns = 5;
    public float nonSelectedScale = 0.8f;
    public float selectedScale = 1f;
    public RectTransform selectionCircle;
    public int selectedIndex;
    public AbilityGridEntry[] grid = new AbilityGridEntry[0];
    public int rows;
    public float entrySize = 100f;
    public bool usesKeyboardAndMouse = true;

    public int SelectedIcon => Mathf.Clamp(selectedIndex, 0, Mathf.Max(0, grid.Length - 1));

    public void Awake()
    {
        var source = abilityIcons != null ? abilityIcons : SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        var rect = transform as RectTransform;
        if (rect == null) rect = gameObject.AddComponent<RectTransform>();
        var list = new List<AbilityGridEntry>();
        if (source != null)
        {
            for (int i = 0; i < source.sprites.Count; i++)
            {
                var go = new GameObject("AbilityGridEntry " + i);
                var rt = go.AddComponent<RectTransform>();
                rt.SetParent(rect, false);
                var e = go.AddComponent<AbilityGridEntry>();
                e.rectTrans = rt;
                e.image = go.AddComponent<Image>();
                e.image.sprite = source.sprites[i].sprite;
                e.ability = source.sprites[i];
                e.index = i;
                list.Add(e);
            }
        }
        grid = list.ToArray();
        int cols = Mathf.Max(1, columns);
        rows = (grid.Length + cols - 1) / cols;
        if (rect.rect.width > 0f) entrySize = rect.rect.width / cols;
        for (int i = 0; i < grid.Length; i++) grid[i].rectTrans.anchoredPosition = new Vector2((i % cols) * entrySize, -(i / cols) * entrySize);
        if (selectionCircle == null)
        {
            var go = new GameObject("SelectionCircle");
            selectionCircle = go.AddComponent<RectTransform>();
            selectionCircle.SetParent(rect, false);
        }
        Init();
    }

    /// <summary>Marks the selected entry (its scale) and puts the selection circle on it.</summary>
    public void Init()
    {
        for (int i = 0; i < grid.Length; i++)
        {
            var rt = grid[i].rectTrans;
            float s = i == SelectedIcon ? selectedScale : nonSelectedScale;
            rt.localScale = new Vector3(s, s, 1f);
        }
        if (selectionCircle != null && grid.Length > 0) selectionCircle.anchoredPosition = grid[SelectedIcon].rectTrans.anchoredPosition;
    }
}
