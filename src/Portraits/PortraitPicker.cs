/*
 * A singleton panel for choosing which viewer a portrait shows. Portrait.Interact calls Open,
 * which builds the panel once, refills its rows from PortraitManager's roster, shows it and frees
 * the cursor. A row button or Blank calls AssignViewer on the target and then Close. Update closes
 * the panel on Escape, when there is no local player, or when the player is too far from the
 * portrait. _target doubles as the open flag, so Close must clear it for IsOpen and Update to see
 * the panel as shut.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimTwitch.Portraits;

/// <summary>
/// In-game viewer picker: a panel listing the cached viewers. Opened by interacting with a portrait
/// frame; choosing a name assigns it (the assignment syncs through the ZDO so everyone sees the portrait).
/// </summary>
internal class PortraitPicker : MonoBehaviour
{
    /// <summary>
    /// Compared in Update against the world distance between the local player and the target
    /// portrait; anything past 12 units closes the picker.
    /// </summary>
    private const float CloseDistance = 12f; // auto-close when the player wanders off
    private const float PanelWidth = 500f;
    private const float PanelHeight = 520f;
    private const float RowHeight = 44f;

    private static PortraitPicker _instance;
    /// <summary>
    /// This tracks whether a target is set, not whether the panel GameObject is active; Close
    /// clears _target.
    /// </summary>
    internal static bool IsOpen => _instance != null && _instance._target != null;

    private Portrait _target;
    private GameObject _panel;
    private ScrollRect _scroll;
    private readonly List<GameObject> _rows = new List<GameObject>();

    /// <summary>
    /// The first access creates a GameObject kept across scene loads, so one picker and its built
    /// panel are reused for every portrait.
    /// </summary>
    internal static PortraitPicker Instance
    {
        get
        {
            if (_instance == null)
            {
                var go = new GameObject("VTPortraitPicker");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<PortraitPicker>();
            }
            return _instance;
        }
    }

    internal void Open(Portrait target)
    {
        // Returning here happens before _target is set, so on a headless instance IsOpen stays
        // false and Update does nothing.
        if (GUIManager.IsHeadless()) return;
        _target = target;
        BuildIfNeeded();
        RebuildRows();
        _panel.SetActive(true);
        // Game input is blocked and the cursor unlocked so rows can be clicked; Close undoes both
        // and relocks the cursor.
        GUIManager.BlockInput(true);
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
    }

    private void Close()
    {
        _target = null;
        if (_panel != null) _panel.SetActive(false);
        GUIManager.BlockInput(false);
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    private void Update()
    {
        // While closed, Update skips all work, which also keeps the _target.transform read below
        // from running on null.
        if (_target == null) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        var player = Player.m_localPlayer;
        // A missing local player closes the panel too, because there is no position to measure
        // from.
        if (player == null || Vector3.Distance(player.transform.position, _target.transform.position) > CloseDistance)
            Close();
    }

    private void BuildIfNeeded()
    {
        // The panel is built on the first Open only; later opens just rebuild the rows.
        if (_panel != null) return;
        var gui = GUIManager.Instance;
        var canvas = GUIManager.CustomGUIFront.transform;
        _panel = gui.CreateWoodpanel(canvas, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight, draggable: false);
        _panel.name = "VTPortraitPickerPanel";
        _panel.AddComponent<CanvasGroup>();
        _panel.AddComponent<UIGroupHandler>().m_groupPriority = 10000;

        var title = gui.CreateText("VT Portrait", _panel.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero,
            gui.AveriaSerifBold, 30, gui.ValheimOrange, true, Color.black, PanelWidth - 40f, 40f, false);
        title.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
        // Stretched across the top edge with 20 units of side inset, from 70 to 30 units below the
        // top, so the title is 40 units tall.
        Place(title, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(20f, -70f), new Vector2(-20f, -30f));

        var hint = gui.CreateText("Choose the viewer shown on this portrait", _panel.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero,
            gui.AveriaSerif, 16, Color.white, false, Color.black, PanelWidth - 40f, 26f, false);
        hint.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
        Place(hint, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(20f, -100f), new Vector2(-20f, -74f));

        var scrollGo = gui.CreateScrollView(_panel.transform, false, true, 10f, 6f, ColorBlock.defaultColorBlock,
            new Color(0f, 0f, 0f, 0.25f), PanelWidth - 60f, PanelHeight - 200f);
        // Stretches over the whole panel, inset 30 at the sides, 92 from the bottom to clear the
        // buttons (y 30 to 76) and 112 from the top to sit below the hint (ending at -100).
        Place(scrollGo, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0.5f, 0.5f), new Vector2(30f, 92f), new Vector2(-30f, -112f));
        _scroll = scrollGo.GetComponentInChildren<ScrollRect>();

        var blankButton = gui.CreateButton("Blank", _panel.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, 120f, 46f);
        Place(blankButton, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-270f, 30f), new Vector2(-150f, 76f));
        // Empty name and URL make Portrait show the placeholder texture, the same state as an
        // unassigned portrait.
        blankButton.GetComponent<Button>().onClick.AddListener(() => { if (_target != null) _target.AssignViewer("", ""); Close(); });

        var closeButton = gui.CreateButton("Close", _panel.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, 120f, 46f);
        Place(closeButton, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-140f, 30f), new Vector2(-20f, 76f));
        closeButton.GetComponent<Button>().onClick.AddListener(Close);

        var escHint = gui.CreateText("[Esc] Close", _panel.transform, new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero,
            gui.AveriaSerif, 14, Color.white, false, Color.black, 200f, 24f, false);
        escHint.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
        Place(escHint, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 24f), new Vector2(224f, 48f));
    }

    /// <summary>
    /// Anchors and pivot are set before the offsets, which are measured from those anchors; the
    /// scale is reset to one.
    /// </summary>
    private static void Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 offsetMin, Vector2 offsetMax)
    {
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
        rt.localScale = Vector3.one;
    }

    private void RebuildRows()
    {
        // The rows are rebuilt on every Open, so viewers added to the roster since the last
        // opening appear.
        foreach (var row in _rows) Destroy(row);
        _rows.Clear();

        var gui = GUIManager.Instance;
        var content = _scroll.content;

        var roster = PortraitManager.Instance?.GetRoster() ?? new List<PortraitManager.PortraitData>();

        // The layout group and size fitter are added on the first rebuild and reused after that;
        // the fitter grows the content to fit all the rows, which lets the scroll view scroll.
        var layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.spacing = 6f;
        layout.padding = new RectOffset(8, 8, 6, 6);
        var fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        foreach (var entry in roster)
        {
            // Capture per-iteration copies for the closure.
            var name = entry.Name;
            var url = entry.Url;
            // The viewer the portrait already shows is marked, e.g. "Ann" becomes "Ann  (shown)".
            string label = _target != null && name == _target.ViewerName ? $"{name}  (shown)" : name;
            var row = gui.CreateButton(label, content.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero,
                PanelWidth - 90f, RowHeight - 6f);
            row.name = "VTPortraitRow_" + name;
            row.SetActive(true);
            var le = row.GetComponent<LayoutElement>() ?? row.AddComponent<LayoutElement>();
            le.minHeight = RowHeight - 6f;
            le.preferredHeight = RowHeight - 6f;
            // The listener uses the per-iteration name and url copies taken above, so each button
            // assigns its own viewer.
            row.GetComponent<Button>().onClick.AddListener(() => { if (_target != null) _target.AssignViewer(name, url); Close(); });
            _rows.Add(row);
        }
        // An empty roster gets a text line instead of rows; it goes into _rows so the next rebuild
        // destroys it.
        if (roster.Count == 0)
        {
            var empty = gui.CreateText("No viewers registered yet.\nSend a viewer_portrait command from Streamer.bot.",
                content.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, gui.AveriaSerif, 16, Color.white,
                false, Color.black, PanelWidth - 120f, 60f, false);
            _rows.Add(empty);
        }
        // Layout is forced now so the content height in the log is current and the scroll position
        // of 1 puts the list at the top.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        _scroll.verticalNormalizedPosition = 1f;
        ValheimTwitchPlugin.Log.LogInfo($"[Portraits] Picker list: {roster.Count} viewer row(s), content height {content.rect.height:F0}.");
    }
}
