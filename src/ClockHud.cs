using UnityEngine;

namespace TimeControl;

/// <summary>
/// Small always-on-screen label in the top-center that renders the current time of day
/// as a 7-phase word. Display-only: nothing here affects the day/night cycle. We use
/// OnGUI rather than a uGUI canvas so the label doesn't depend on Valheim's UI
/// initialization order.
/// </summary>
internal class ClockHud : MonoBehaviour
{
    // Phase boundaries as fractions of a full day, sorted ascending. The i-th entry is the
    // exclusive upper bound of word[i] in the corresponding Words array. Last threshold is
    // a little over 1.0 so the very end of the day always lands on Midnight rather than
    // depending on float-edge behavior at exactly 1f.
    //
    //   [0.00, 0.03)  Midnight
    //   [0.03, 0.20)  Night
    //   [0.20, 0.30)  Dawn
    //   [0.30, 0.45)  Morning
    //   [0.45, 0.55)  Midday
    //   [0.55, 0.70)  Afternoon
    //   [0.70, 0.80)  Dusk
    //   [0.80, 0.97)  Night
    //   [0.97, 1.01)  Midnight
    private static readonly float[] Thresholds =
    {
        0.03f, 0.20f, 0.30f, 0.45f, 0.55f, 0.70f, 0.80f, 0.97f, 1.01f
    };

    // Aligned 1:1 with Thresholds[]: Words[i] is shown while progress < Thresholds[i].
    private static readonly string[] Words =
    {
        "Midnight", "Night", "Dawn", "Morning", "Midday", "Afternoon", "Dusk", "Night", "Midnight"
    };

    // Layout. Top-center, narrow strip just below the top edge.
    private const float LabelWidth = 300f;
    private const float LabelTop = 12f;
    private const float LabelHeight = 30f;

    /// <summary>
    /// -1 is never a valid bucket, so the first call always fills _cachedText.
    /// </summary>
    private int _lastBucket = -1;
    private string _cachedText = "";

    // Appearance, resolved from config. Re-resolved only when a setting actually changes
    // (see AppearanceChanged) so OnGUI itself stays allocation-free.
    private GUIStyle? _style;
    private Color _resolvedColor = Color.white;
    /// <summary>
    /// Out-of-range sentinels (here and for size and style) differ from any real setting, so the
    /// first AppearanceChanged returns true.
    /// </summary>
    private ClockTextColor _lastColor = (ClockTextColor)(-1);
    /// <summary>
    /// Null, not "", so the default empty hex still counts as a change on the first call.
    /// </summary>
    private string? _lastHex;
    private int _lastSize = -1;
    private FontStyle _lastStyle = (FontStyle)(-1);
    private string? _lastFont;
    private Font? _customFont;
    /// <summary>
    /// Only the first exception is logged for this component's lifetime; later ones are swallowed
    /// silently.
    /// </summary>
    private bool _errorLogged;

    /// <summary>
    /// Unity calls OnGUI several times per frame, once per GUI event. That is why text and
    /// appearance are cached rather than rebuilt here.
    /// </summary>
    private void OnGUI()
    {
        try
        {
            if (!TimeControlConfig.ShowClock.Value) return;
            EnvMan env = EnvMan.instance;
            if (env == null) return;

            // GUI.skin is only usable inside OnGUI, hence lazy creation here. It must precede
            // ApplyAppearance, which dereferences _style.
            if (_style == null) BuildStyle();
            if (AppearanceChanged()) ApplyAppearance();

            // Example: a fraction of 0.5 is below 0.55 but not below 0.45, so it falls in bucket
            // 4, "Midday".
            int bucket = BucketFor(env.GetDayFraction());
            if (bucket != _lastBucket)
            {
                _lastBucket = bucket;
                _cachedText = Words[bucket];
            }
            // Centred horizontally. At a screen width of 1920, x = (1920 - 300) / 2 = 810.
            Rect r = new Rect((Screen.width - LabelWidth) * 0.5f, LabelTop, LabelWidth, LabelHeight);
            // Restored in finally so later OnGUI drawing is not left tinted.
            Color prev = GUI.color;
            try
            {
                // Black drop shadow first, then the word in the configured color.
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                // The shadow sits 1px right and down, under the main label drawn next.
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), _cachedText, _style);
                GUI.color = _resolvedColor;
                GUI.Label(r, _cachedText, _style);
            }
            finally { GUI.color = prev; }
        }
        catch (System.Exception ex)
        {
            // Display-only; never let a handler bug crash the client's UI loop.
            if (!_errorLogged)
            {
                _errorLogged = true;
                TimeControlConfig.Log?.LogError($"[TimeControl] ClockHud.OnGUI failed (further errors suppressed): {ex}");
            }
        }
    }

    private static int BucketFor(float fraction)
    {
        // Negative input maps to "Midnight" (bucket 0). An input of 1.0 or more becomes 0.99999,
        // which falls in the last bucket (< 1.01), also "Midnight".
        float f = Mathf.Clamp(fraction, 0f, 0.99999f);
        for (int i = 0; i < Thresholds.Length; i++)
        {
            // The first threshold above f wins, which relies on Thresholds being sorted ascending.
            if (f < Thresholds[i]) return i;
        }
        // Float-safety: f is clamped below 1 so this shouldn't hit in practice.
        return Words.Length - 1;
    }

    private void BuildStyle()
    {
        _style = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter
        };
        // Defaults only; real color/size/style are applied from config in ApplyAppearance on
        // the first OnGUI and again whenever a setting changes.
        _style.normal.textColor = Color.white;
    }

    private bool AppearanceChanged()
    {
        ClockTextColor c = TimeControlConfig.ClockColor.Value;
        string hex = TimeControlConfig.ClockColorHex.Value;
        int size = TimeControlConfig.ClockFontSize.Value;
        FontStyle st = TimeControlConfig.ClockFontStyle.Value;
        string font = TimeControlConfig.ClockFont.Value;
        if (c == _lastColor && hex == _lastHex && size == _lastSize && st == _lastStyle && font == _lastFont) return false;
        // Values are recorded before ApplyAppearance runs. If that throws, it is not retried until
        // some setting changes again.
        _lastColor = c; _lastHex = hex; _lastSize = size; _lastStyle = st; _lastFont = font;
        return true;
    }

    private void ApplyAppearance()
    {
        // Color: a valid hex string wins over the enum; otherwise map the enum.
        string hex = TimeControlConfig.ClockColorHex.Value;
        // Trimmed so that surrounding spaces in the config file do not make a valid hex fall back
        // to the enum.
        if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex.Trim(), out Color parsed))
        {
            _resolvedColor = parsed;
        }
        else
        {
            _resolvedColor = MapColor(TimeControlConfig.ClockColor.Value);
        }

        int size = TimeControlConfig.ClockFontSize.Value;
        // ApplyAppearance only runs after AppearanceChanged, by which point BuildStyle has already
        // set _style.
        _style!.fontSize = size;
        _style.fontStyle = TimeControlConfig.ClockFontStyle.Value;

        // Font: destroy any previous dynamic font we created, then either leave the style's
        // font alone ("Default" / empty -> built-in skin font) or build an OS font by name.
        if (_customFont != null) { Destroy(_customFont); _customFont = null; }
        string fontName = TimeControlConfig.ClockFont.Value;
        if (string.IsNullOrEmpty(fontName) || fontName == TimeControlConfig.DefaultFontName)
        {
            _style.font = null;
            return;
        }
        Font? f = Font.CreateDynamicFontFromOSFont(fontName, size);
        if (f == null)
        {
            TimeControlConfig.Log?.LogWarning($"[TimeControl] Clock font '{fontName}' unavailable on this machine; using default.");
            _style.font = null;
            return;
        }
        // Kept so the next appearance change can Destroy it, instead of leaking one Font per
        // change.
        _customFont = f;
        _style.font = f;
    }

    /// <summary>
    /// Any value not listed, White included, renders white.
    /// </summary>
    private static Color MapColor(ClockTextColor c) => c switch
    {
        ClockTextColor.Yellow => Color.yellow,
        ClockTextColor.Orange => new Color(1f, 0.55f, 0f),
        ClockTextColor.Red => Color.red,
        ClockTextColor.Green => Color.green,
        ClockTextColor.Cyan => Color.cyan,
        ClockTextColor.Blue => new Color(0.3f, 0.5f, 1f),
        ClockTextColor.Pink => new Color(1f, 0.45f, 0.75f),
        ClockTextColor.Black => Color.black,
        ClockTextColor.Gray => Color.gray,
        _ => Color.white,
    };
}
