// Stand-in for Jotunn's GUI manager (Jotunn.Managers): the canvas the mod's windows hang under, the
// wood panel and scroll view it builds them from, and the game's input block.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static GameObject _front;

        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                return _front;
            }
        }

        /// <summary>True while a window keeps the player's keys and mouse from the game.</summary>
        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool block) => InputBlocked = block;

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>
        /// draggable is ignored and no wood image is added; Jotunn gives the panel its wood sprite
        /// and, when draggable, a handler for dragging it.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform));
            Place(panel, parent, anchorMin, anchorMax, position, width, height);
            return panel;
        }

        /// <summary>
        /// The scrollbar and colour arguments are ignored: no scrollbars are built.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
            float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor,
            float width, float height)
        {
            var view = new GameObject("Scroll View", typeof(RectTransform), typeof(ScrollRect));
            Place(view, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            var viewport = new GameObject("Viewport", typeof(RectTransform));
            viewport.transform.SetParent(view.transform, false);
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport.transform, false);
            view.GetComponent<ScrollRect>().content = (RectTransform)content.transform;
            return view;
        }

        private static void Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
        }
    }
}
