using UnityEngine;
using UnityEngine.UI;

namespace OnTogetherMods.Shared
{
    // A clear UI canvas kept over a mod window, so the game's own UI under it takes no clicks.
    // Built the way IconBar builds the row's blocker.
    internal sealed class ClickBlocker
    {
        private readonly GameObject _blocker;
        private readonly RectTransform _area;

        public ClickBlocker(string name)
        {
            _blocker = new GameObject(name);
            _blocker.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_blocker);
            Canvas canvas = _blocker.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The highest sorting order, above the game's canvases.
            canvas.sortingOrder = 32767;
            _blocker.AddComponent<GraphicRaycaster>();
            // The same clear area at the canvas's bottom left as the row's.
            _area = IconBar.AddArea(_blocker.transform, "Area");
            _blocker.SetActive(false);
        }

        /// <summary>The rect is in screen pixels from the top left.</summary>
        public void Update(bool shown, Rect screenRect)
        {
            if (_blocker == null)
            {
                return;
            }
            if (shown)
            {
                // The canvas counts y up from the bottom.
                _area.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
                _area.sizeDelta = screenRect.size;
            }
            if (_blocker.activeSelf != shown)
            {
                _blocker.SetActive(shown);
            }
        }

        public void Destroy()
        {
            if (_blocker != null)
            {
                Object.Destroy(_blocker);
            }
        }

        /// <summary>Whether the mouse is inside a rect in screen pixels from the top left.</summary>
        public static bool MouseIn(Rect screenRect)
        {
            Vector3 position = Input.mousePosition;
            return screenRect.Contains(new Vector2(position.x, Screen.height - position.y));
        }
    }
}
