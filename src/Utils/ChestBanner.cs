using UnityEngine;

namespace ValheimHouseholds.Utils
{
    /// <summary>
    /// Big, transient center-screen banner matching FreezeBanner's visual style,
    /// but instead of pinning to ConfigValues.LocalIsFrozen it fades after the
    /// given duration. Used for chest completion celebrations and contribution
    /// feedback.
    /// </summary>
    public class ChestBanner : MonoBehaviour
    {
        /// <summary>
        /// The most recently awakened instance on the local client.
        /// </summary>
        public static ChestBanner Instance { get; private set; }

        private string _message = "";
        /// <summary>
        /// A negative value marks the banner as never shown; with an empty message OnGUI exits
        /// before comparing it.
        /// </summary>
        private float _hideAt = -1f;

        private GUIStyle _mainStyle;
        private GUIStyle _shadowStyle;

        private void Awake()
        {
            // A later instance replaces this static reference; it is never cleared when an
            // instance is destroyed.
            Instance = this;
        }

        public void ShowBanner(string message, float duration)
        {
            _message = message;
            // Unscaled time keeps the countdown running while the game is paused or its time scale
            // is changed.
            _hideAt = Time.unscaledTime + duration;
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(_message))
                return;

            // Clearing the message lets later frames exit at the cheaper empty-message check.
            if (Time.unscaledTime >= _hideAt)
            {
                _message = "";
                return;
            }

            EnsureStyles();

            var messageContent = new GUIContent(_message);
            Vector2 mainSize = _mainStyle.CalcSize(messageContent);
            float y = Screen.height * 0.15f;
            Rect mainRect = new Rect(
                (Screen.width - mainSize.x) / 2f,
                y,
                mainSize.x,
                mainSize.y);

            // Shadow offset by 2px then main on top, matching FreezeBanner's pattern
            GUI.Label(new Rect(mainRect.x + 2, mainRect.y + 2, mainRect.width, mainRect.height), messageContent, _shadowStyle);
            GUI.Label(mainRect, messageContent, _mainStyle);
        }

        private void EnsureStyles()
        {
            if (_mainStyle != null) return;
            // The font scales with screen height from a 1080-pixel base: 56 px at 1080, 28 px at
            // 540 and 112 px at 2160. The size is fixed when first built, so later resolution
            // changes do not rescale it.
            int fontSize = Mathf.RoundToInt(56f * (Screen.height / 1080f));
            _mainStyle = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = fontSize
            };
            // Gold, distinct from FreezeBanner's red, so the two banners aren't
            // visually confusable.
            _mainStyle.normal.textColor = new Color(1f, 0.85f, 0.2f);

            _shadowStyle = new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = fontSize
            };
            _shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
        }
    }
}
