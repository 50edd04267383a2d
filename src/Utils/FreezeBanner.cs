/*
 * Each OnGUI pass, while the local freeze flag is set and the banner text config is bound, draws
 * the configured message centred horizontally near the top of the screen, with an optional smaller
 * subtitle under it. EnsureStyles creates the four GUIStyles once but reapplies font sizes and
 * colours on every pass, so resolution and colour changes show on the next frame. ResolveColor
 * caches the parsed colour under its hex string. Each label is drawn twice: first a 70%-alpha
 * black shadow offset by 2 pixels, then the coloured text on top.
 */
using UnityEngine;

namespace ValheimHouseholds.Utils
{
    /// <summary>
    /// Draws a large "THE WORLD IS FROZEN" banner at the center of the screen
    /// whenever ConfigValues.LocalIsFrozen is true; does nothing while unfrozen.
    /// </summary>
    public class FreezeBanner : MonoBehaviour
    {
        private GUIStyle _mainStyle;
        private GUIStyle _shadowStyle;
        private GUIStyle _subtitleStyle;
        private GUIStyle _subtitleShadowStyle;

        // Cached per-color so the hex is only parsed again when the configured
        // value actually changes.
        private Color _cachedColor = Color.white;
        /// <summary>
        /// Because this starts empty, the first call parses any non-empty hex. A configured empty
        /// string would match it and return the initial white.
        /// </summary>
        private string _cachedColorHex = "";

        private void OnGUI()
        {
            if (!ConfigValues.LocalIsFrozen)
                return;

            // Config entry not bound yet
            if (ConfigValues.FreezeBannerText == null)
                return;

            EnsureStyles();

            // A null config value falls back to fixed text.
            string message = ConfigValues.FreezeBannerText.Value ?? "WORLD FROZEN";
            string subtitle = ConfigValues.LocalBannerSubtitle;

            var messageContent = new GUIContent(message);
            Vector2 mainSize = _mainStyle.CalcSize(messageContent);
            // The banner's top edge sits at 15% of screen height; on a 1080-pixel screen, y is
            // 162.
            float y = Screen.height * 0.15f;
            Rect mainRect = new Rect(
                (Screen.width - mainSize.x) / 2f,
                y,
                mainSize.x,
                mainSize.y);

            // Shadow offset by 2px then main on top
            GUI.Label(new Rect(mainRect.x + 2, mainRect.y + 2, mainRect.width, mainRect.height), messageContent, _shadowStyle);
            GUI.Label(mainRect, messageContent, _mainStyle);

            if (!string.IsNullOrEmpty(subtitle))
            {
                var subContent = new GUIContent(subtitle);
                Vector2 subSize = _subtitleStyle.CalcSize(subContent);
                // The subtitle is centred on its own width and placed 6 pixels below the main
                // label's bottom edge.
                Rect subRect = new Rect(
                    (Screen.width - subSize.x) / 2f,
                    mainRect.yMax + 6f,
                    subSize.x,
                    subSize.y);

                GUI.Label(new Rect(subRect.x + 2, subRect.y + 2, subRect.width, subRect.height), subContent, _subtitleShadowStyle);
                GUI.Label(subRect, subContent, _subtitleStyle);
            }
        }

        private void EnsureStyles()
        {
            Color color = ResolveColor();

            // Sizes scale linearly from a 1080-pixel reference. At 1440 pixels, the main size is
            // round(72 × 1.333) = 96 and the subtitle is round(28 × 1.333) = 37.
            int fontSize = Mathf.RoundToInt(72f * (Screen.height / 1080f));
            int subtitleFontSize = Mathf.RoundToInt(28f * (Screen.height / 1080f));

            // Styles are created only once; shadow colours are set only here because they never
            // change.
            if (_mainStyle == null)
            {
                _mainStyle = new GUIStyle
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _shadowStyle = new GUIStyle
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                _shadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);

                _subtitleStyle = new GUIStyle
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Normal
                };
                _subtitleShadowStyle = new GUIStyle
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Normal
                };
                _subtitleShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            }

            // Font sizes are reassigned on every call, so a resolution change takes effect without
            // rebuilding the styles.
            _mainStyle.fontSize = fontSize;
            _shadowStyle.fontSize = fontSize;

            _subtitleStyle.fontSize = subtitleFontSize;
            _subtitleShadowStyle.fontSize = subtitleFontSize;

            _mainStyle.normal.textColor = color;

            Color subtitleColor = color;
            // The subtitle reuses the banner colour but forces alpha to 0.9, overriding any alpha
            // given in the hex.
            subtitleColor.a = 0.9f;
            _subtitleStyle.normal.textColor = subtitleColor;
        }

        private Color ResolveColor()
        {
            string hex = ConfigValues.FreezeBannerColor?.Value ?? "#FF3333";
            // On a cache hit the colour is returned without parsing. Both the success and failure
            // branches store the hex, so an invalid string is not parsed again every frame.
            if (hex == _cachedColorHex)
                return _cachedColor;

            if (ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                _cachedColor = color;
                _cachedColorHex = hex;
                return color;
            }

            // An unparsable hex falls back to a fixed red, which stays cached under that hex until
            // the config value changes.
            _cachedColor = new Color(1f, 0.2f, 0.2f);
            _cachedColorHex = hex;
            return _cachedColor;
        }
    }
}
