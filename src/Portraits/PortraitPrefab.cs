using UnityEngine;

namespace ValheimTwitch.Portraits;

/// <summary>
/// Builds the portrait wall piece at runtime: a clone of the game's wood wall with the
/// craftable/destructible bits stripped, plus a picture quad on one face, for the hammer's
/// Furniture build tab. No asset bundle needed — the clone keeps the wall's own collider.
/// </summary>
internal static class PortraitPrefab
{
    public const string PrefabName = "VT_Portrait";
    internal const float PieceScale = 0.5f;
    internal const float PictureFill = 0.8f;

    private static GameObject _prefab;
    private static Texture2D _placeholder;

    internal static GameObject Prefab => _prefab;

    /// <summary>
    /// Clones a wood wall from the scene into the portrait prefab, once. Falls back to a plain tile
    /// when no wood wall prefab is found.
    /// </summary>
    public static GameObject EnsurePrefab(ZNetScene scene)
    {
        // Built once per session; later calls return the cached prefab whatever scene is passed.
        if (_prefab != null) return _prefab;

        var template = FindWoodWallTemplate(scene);
        if (template == null)
        {
            ValheimTwitchPlugin.Log.LogWarning("[Portraits] No wood wall prefab found; building a plain fallback tile.");
            _prefab = CreateFallbackPrefab();
            return _prefab;
        }

        // Instantiate with ZNetView initialisation disabled so the clone doesn't register as a live network object.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        // The finally block restores the flag even if Instantiate throws, so later network objects
        // still initialise.
        try { go = Object.Instantiate(template); }
        finally { ZNetView.m_forceDisableInit = false; }
        go.name = PrefabName;

        // Strip what would make this a craftable, destructible wall.
        foreach (var existing in go.GetComponentsInChildren<Piece>(true)) Object.Destroy(existing);
        foreach (var wnt in go.GetComponentsInChildren<WearNTear>(true)) Object.Destroy(wnt);

        // Halve the depth of the wall's children.
        foreach (Transform t in go.transform)
            t.localScale = new Vector3(t.localScale.x, t.localScale.y, t.localScale.z * PieceScale);

        // Measure the wall so the picture can be placed on its face.
        var bounds = MeasureBounds(go.transform);

        // Picture pane just in front of the wall's back face.
        var pane = GameObject.CreatePrimitive(PrimitiveType.Quad);
        pane.name = "image";
        Object.Destroy(pane.GetComponent<Collider>());
        pane.transform.SetParent(go.transform, false);
        // The 0.01 offset keeps the pane off the wall surface so the two don't flicker together.
        pane.transform.localPosition = new Vector3(bounds.center.x, bounds.center.y, bounds.min.z - 0.01f);
        // A fixed fraction of the wall face.
        float innerW = bounds.size.x * PictureFill, innerH = bounds.size.y * PictureFill;
        pane.transform.localScale = new Vector3(innerW, innerH, 1f);

        // Scales the whole piece uniformly, so a 2 m wall becomes 1 m.
        go.transform.localScale = Vector3.one * PieceScale;

        var icon = template.GetComponent<Piece>()?.m_icon;
        var piece = go.AddComponent<Piece>();
        piece.m_name = "VT Portrait";
        piece.m_description = "Twitch viewer portrait (ValheimTwitch). Place it, then press E on it to pick the viewer.";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_icon = icon != null ? icon : IconSprite();
        piece.m_placeEffect = new EffectList();
        piece.m_canRotate = true;

        // Persistent, so the placed piece and its viewer strings are saved with the world. The
        // clone is still active here, so initialisation is disabled again while the view is added.
        ZNetView.m_forceDisableInit = true;
        var nview = go.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        nview.m_type = ZDO.ObjectType.Default;
        nview.m_persistent = true;
        var portrait = go.AddComponent<Portrait>();
        portrait.ViewerName = "";
        portrait.Url = "";

        // The prefab itself stays inactive, so its Portrait never runs Start, Update or OnEnable
        // and never joins Instances.
        go.SetActive(false); // stays parked as a prefab
        SetLayer(go);
        Object.DontDestroyOnLoad(go);
        _prefab = go;
        ValheimTwitchPlugin.Log.LogInfo($"[Portraits] Portrait piece cloned from '{template.name}'.");
        return go;
    }

    /// <summary>
    /// Union of the mesh renderers' world-bounds corners, projected into the root's local space.
    /// </summary>
    private static Bounds MeasureBounds(Transform root)
    {
        // These start at the extremes so that the first corner sets both min and max.
        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var wb = mr.bounds;
            // All eight corners are transformed because the world box need not line up with the
            // root's axes. Bit 0 picks x, bit 1 y and bit 2 z, so i = 5 is (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? wb.min.x : wb.max.x,
                    (i & 2) == 0 ? wb.min.y : wb.max.y,
                    (i & 4) == 0 ? wb.min.z : wb.max.z);
                var lc = root.InverseTransformPoint(corner);
                min = Vector3.Min(min, lc);
                max = Vector3.Max(max, lc);
            }
        }
        var b = new Bounds();
        b.SetMinMax(min, max);
        ValheimTwitchPlugin.Log.LogInfo($"[Portraits] Wall bounds (local): centre {b.center:F2}, size {b.size:F2}.");
        return b;
    }

    /// <summary>First known wood wall prefab, else any prefab whose name contains "wood_wall".</summary>
    private static GameObject FindWoodWallTemplate(ZNetScene scene)
    {
        if (scene == null) return null;
        // Names are tried in order and the first hit wins. After that, the first prefab whose name
        // contains "wood_wall" (case-sensitive) in m_prefabs order is used.
        foreach (var prefabName in new[] { "wood_wall_1x1", "wood_wall_half", "wood_wall_1", "wood_wall" })
        {
            var prefab = scene.GetPrefab(prefabName);
            if (prefab != null) return prefab;
        }
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab != null && prefab.name.Contains("wood_wall")) return prefab;
        }
        return null;
    }

    /// <summary>A plain box-collider tile with a picture quad, used when no wood wall is available.</summary>
    private static GameObject CreateFallbackPrefab()
    {
        var go = new GameObject(PrefabName);
        // A 1 x 1 tile 0.06 deep, with the picture filling 0.9 of it at the centre.
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.06f);

        var pane = GameObject.CreatePrimitive(PrimitiveType.Quad);
        pane.name = "image";
        Object.Destroy(pane.GetComponent<Collider>());
        pane.transform.SetParent(go.transform, false);
        pane.transform.localScale = new Vector3(0.9f, 0.9f, 1f);

        var piece = go.AddComponent<Piece>();
        piece.m_name = "VT Portrait";
        piece.m_description = "Twitch viewer portrait (ValheimTwitch). Place it, then press E on it to pick the viewer.";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_icon = IconSprite();
        piece.m_placeEffect = new EffectList();
        piece.m_canRotate = true;

        // The tile is active here, so the view is added with initialisation disabled.
        ZNetView.m_forceDisableInit = true;
        var nview = go.AddComponent<ZNetView>();
        ZNetView.m_forceDisableInit = false;
        nview.m_type = ZDO.ObjectType.Default;
        nview.m_persistent = true;
        go.AddComponent<Portrait>();

        go.SetActive(false);
        SetLayer(go);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>
    /// Gives the picture pane a copy of the wood wall's own material, with its tiling reset and the
    /// placeholder as texture.
    /// </summary>
    internal static void ApplyMaterials(ZNetScene scene)
    {
        // This needs EnsurePrefab to have run; otherwise it does nothing.
        if (_prefab == null) return;
        var pane = _prefab.transform.Find("image");
        var paneRenderer = pane != null ? pane.GetComponent<MeshRenderer>() : null;
        if (paneRenderer == null) return;

        var template = FindWoodWallTemplate(scene);
        Material source = null;
        if (template != null)
        {
            foreach (var mr in template.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.sharedMaterial != null && mr.sharedMaterial.HasProperty("_MainTex"))
                {
                    source = mr.sharedMaterial;
                    break;
                }
            }
        }
        if (source == null)
        {
            ValheimTwitchPlugin.Log.LogWarning("[Portraits] No wood wall material found; the picture may not render correctly.");
            return;
        }

        // Copying the material leaves the wall's shared material untouched. Tiling is reset so the
        // picture covers the quad exactly once.
        var material = new Material(source);
        ResetTiling(material);
        material.mainTexture = PlaceholderTexture();
        paneRenderer.sharedMaterial = material;
        ValheimTwitchPlugin.Log.LogInfo($"[Portraits] Picture material cloned from the wood wall ('{source.name}', shader '{source.shader.name}').");
    }

    private static void ResetTiling(Material material)
    {
        material.SetTextureScale("_MainTex", Vector2.one);
        material.SetTextureOffset("_MainTex", Vector2.zero);
        // This property exists only on some shaders, so it is set only when present.
        if (material.HasProperty("_MainTex_ST"))
            material.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));
    }

    /// <summary>Plain grey texture shown while no viewer picture is assigned.</summary>
    internal static Texture2D PlaceholderTexture()
    {
        // Created once and shared by every portrait without a picture.
        if (_placeholder == null)
        {
            _placeholder = new Texture2D(2, 2);
            _placeholder.SetPixels(new[] { Color.grey, Color.grey, Color.grey, Color.grey });
            _placeholder.Apply();
        }
        return _placeholder;
    }

    private static Texture2D _tileTexture;
    private static Sprite _icon;

    /// <summary>The 64×64 hammer-menu icon: brown border around the grey picture face.</summary>
    internal static Texture2D TileTexture()
    {
        if (_tileTexture == null)
        {
            // A 6 px border, so the border rows and columns are x or y < 6 and >= 58, leaving a 52
            // x 52 face.
            const int size = 64, margin = 6;
            var t = new Texture2D(size, size);
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool frame = x < margin || x >= size - margin || y < margin || y >= size - margin;
                    px[y * size + x] = frame ? new Color(0.42f, 0.30f, 0.17f) : new Color(0.62f, 0.62f, 0.58f);
                }
            }
            t.SetPixels(px);
            t.Apply();
            _tileTexture = t;
        }
        return _tileTexture;
    }

    private static Sprite IconSprite()
    {
        if (_icon == null)
        {
            var t = TileTexture();
            // Pixels-per-unit equals the width, so the sprite is one unit wide.
            _icon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
        }
        return _icon;
    }

    private static void SetLayer(GameObject go)
    {
        // NameToLayer returns -1 for an unknown layer, and then the layer is left unchanged. Only
        // the root is set; children keep their own layers.
        int layer = LayerMask.NameToLayer("piece");
        if (layer >= 0) go.layer = layer;
    }
}
