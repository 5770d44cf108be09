using System.Collections.Generic;
using UnityEngine;

namespace ValheimTwitch.Portraits;

/// <summary>
/// A wall portrait piece: an ordinary timber wall with a picture on one face. Holds the
/// assigned viewer (synced via ZDO) and swaps the picture when that viewer's portrait arrives. An
/// unassigned portrait shows a placeholder.
/// </summary>
public class Portrait : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Every enabled portrait, kept in step by OnEnable and OnDisable.
    /// </summary>
    internal static readonly List<Portrait> Instances = new List<Portrait>();

    /// <summary>Current assignment, mirrored from the ZDO.</summary>
    public string ViewerName;
    public string Url;

    private ZNetView _nview;
    private float _nextZdoPoll;

    // Interactable / Hoverable — place like any piece, then press E on it to pick.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only a plain press opens the picker; hold and alt are left unhandled.
        if (hold || alt) return false;
        PortraitPicker.Instance.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => "VT Portrait";

    public string GetHoverText()
    {
        string who = string.IsNullOrEmpty(ViewerName) ? "no viewer selected" : ViewerName;
        return $"VT Portrait\n{who}\n[<color=yellow><b>E</b></color>] Select viewer";
    }

    public float GetHoverOffset() => 0f;

    /// <summary>Picker callback: persist locally and through the ZDO. Runs on the interacting client.</summary>
    public void AssignViewer(string viewerName, string url)
    {
        // This is a no-op without a valid network view. Null is stored as "" to match the default
        // that PollZdo reads back, so the poll sees no change and does not refresh again.
        if (_nview == null) _nview = GetComponent<ZNetView>();
        if (_nview == null || !_nview.IsValid()) return;
        _nview.ClaimOwnership();
        var zdo = _nview.GetZDO();
        zdo.Set("HasFields", true);
        zdo.Set("HasFieldsPortrait", true);
        zdo.Set("Portrait.ViewerName", viewerName ?? "");
        zdo.Set("Portrait.Url", url ?? "");
        ViewerName = viewerName ?? "";
        Url = url ?? "";
        RefreshVisual();
    }

    internal void RefreshVisual()
    {
        // An empty Url shows the placeholder without requesting anything.
        if (string.IsNullOrEmpty(Url)) { ApplyTexture(null); return; }
        PortraitManager.Instance?.RequestTexture(Url, ApplyTexture);
    }

    private void ApplyTexture(Texture2D texture)
    {
        // Both prefab builders name the picture child "image". Renderer.material gives each
        // portrait its own material copy, so pictures don't leak between frames.
        var pane = transform.Find("image");
        var mr = pane != null ? pane.GetComponent<MeshRenderer>() : null;
        if (mr == null) return;
        mr.material.mainTexture = texture != null ? texture : PortraitPrefab.PlaceholderTexture();
    }

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    private void Start()
    {
        _nview = GetComponent<ZNetView>();
        RefreshVisual();
    }

    private void Update()
    {
        // Poll the two strings cheaply once a second to pick up assignments made on other clients.
        if (Time.time < _nextZdoPoll) return;
        // The ZDO is read at most once per second.
        _nextZdoPoll = Time.time + 1f;
        PollZdo();
    }

    private void PollZdo()
    {
        if (_nview == null) _nview = GetComponent<ZNetView>();
        var zdo = _nview?.GetZDO();
        if (zdo == null) return;
        string name = zdo.GetString("Portrait.ViewerName", "");
        string url = zdo.GetString("Portrait.Url", "");
        // Refreshes only on a real change, so textures are not requested again every second.
        if (name != ViewerName || url != Url)
        {
            ViewerName = name;
            Url = url;
            RefreshVisual();
        }
    }
}
