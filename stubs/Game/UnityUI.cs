// Stand-in for Unity's UI (UnityEngine.UI, RectTransform, UnityEvents) and Jotunn's GUIManager:
// the UI holds its state (texts, buttons' listeners, scroll position), and the layout rebuild
// computes a content's height from its rows. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() => _listeners.ToList().ForEach(l => l());
    }
}

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, offsetMin, offsetMax;
        internal float height;
        /// <summary>
        /// The rect has zero position and width and carries only the height stored in this stub,
        /// whereas Unity computes it from the anchors, offsets, pivot and parent size.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, 0f, height);

        internal override void CopyTo(Transform copy)
        {
            base.CopyTo(copy);
            ((RectTransform)copy).height = height;
        }
    }

    public class Font : Object
    {
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        MiddleLeft,
        MiddleCenter
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class CanvasGroup : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
        public TextAnchor alignment;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        protected override void OnCloned()
        {
            base.OnCloned();
            onClick = new ButtonClickedEvent();
        }
    }

    public struct ColorBlock
    {
        /// <summary>
        /// This stub gives an all-default struct, while Unity's default block has a white normal
        /// color and a color multiplier of one.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock();
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
        public float verticalNormalizedPosition;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
        public float spacing;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit, verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight = -1f, preferredHeight = -1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>A vertical group stacks its active rows: padding, their heights and the spacing between.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            VerticalLayoutGroup group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            ContentSizeFitter fitter = layoutRoot.GetComponent<ContentSizeFitter>();
            // Only a vertical group with a preferred-size vertical fitter gets sized, and only
            // from row heights; Unity rebuilds every layout group and fitter under the root,
            // widths included, and honors minimum sizes.
            if (group == null || fitter == null || fitter.verticalFit != ContentSizeFitter.FitMode.PreferredSize) return;
            List<Transform> rows = layoutRoot.Children.Where(c => c.gameObject.activeSelf).ToList();
            float height = group.padding.top + group.padding.bottom + group.spacing * System.Math.Max(0, rows.Count - 1);
            foreach (Transform row in rows)
            {
                LayoutElement element = row.GetComponent<LayoutElement>();
                height += element != null && element.preferredHeight >= 0f ? element.preferredHeight : ((RectTransform)row).height;
            }
            layoutRoot.height = height;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());
        public static GameObject CustomGUIFront { get; } = new GameObject("CustomGUIFront", typeof(RectTransform));
        public static bool InputBlocked { get; private set; }

        public Font AveriaSerif = new Font { name = "AveriaSerif" };
        public Font AveriaSerifBold = new Font { name = "AveriaSerifBold" };
        public Color ValheimOrange = new Color(1f, 0.63f, 0.24f);

        /// <summary>
        /// This stub always gives false, whereas Jotunn's reports whether the game runs without a
        /// graphics device.
        /// </summary>
        public static bool IsHeadless() => false;
        public static void BlockInput(bool block) => InputBlocked = block;

        private static GameObject Element(string name, Transform parent, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            ((RectTransform)go.transform).height = height;
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Only the height is used; Jotunn's panel also takes the anchors, position, width and
        /// dragging.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable = true) =>
            Element("Woodpanel", parent, height);

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, height);
            go.AddComponent<Text>().text = text;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Element("Button", parent, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, anchorMin, anchorMax, position, AveriaSerif, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize, float handleDistanceToBorder,
            ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            GameObject go = Element("ScrollView", parent, height);
            ScrollRect scroll = go.AddComponent<ScrollRect>();
            scroll.content = (RectTransform)Element("Content", go.transform, 0f).transform;
            return go;
        }
    }
}
