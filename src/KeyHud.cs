/*
 * Shows key hints under the energy display for the boss or the pacted player during a level, and
 * supplies the German or English texts for them. LateUpdate builds a label under the current
 * EnergyUI once that text has been laid out, and builds again when the EnergyUI instance changes.
 * After that it refreshes the lines every frame while they are shown. L caches the language choice
 * and rechecks it at most once per second.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace SelteRel;

// Tastenreihe unter der Energieleiste.
// Deutsch/Englisch aus der Spielsprache (L.En).
internal class KeyHud : MonoBehaviour
{
    /// <summary>
    /// The EnergyUI the label was built under. A different instance triggers a rebuild.
    /// </summary>
    private EnergyUI builtOn;
    private TextMeshProUGUI text;

    private void LateUpdate()
    {
        EnergyUI energy = EnergyUI.instance;
        if (energy == null)
        {
            return;
        }
        BossState state = BossState.Instance;
        bool show = SemiFunc.RunIsLevel() && (state.LocalIsBoss || state.LocalIsPacted);
        if (text == null || builtOn != energy)
        {
            // Nothing is built while the hints are hidden, and a failed build is retried the next
            // frame.
            if (!show || !Build(energy))
            {
                return;
            }
        }
        if (text.enabled != show)
        {
            text.enabled = show;
        }
        if (show)
        {
            text.text = Lines(state);
        }
    }

    /// <summary>
    /// Returns false until the energy text has a laid-out height. Otherwise it places the label's
    /// top-left corner at the lowest and leftmost point among the text bounds and the bottom-left
    /// corners of all child images. It then moves it 4 units lower and adds the configured offsets.
    /// </summary>
    private bool Build(EnergyUI energy)
    {
        TextMeshProUGUI source = energy.GetComponent<TextMeshProUGUI>();
        if (source == null || source.textBounds.size.y <= 0f)
        {
            return false;
        }
        float minX = source.textBounds.min.x;
        float minY = source.textBounds.min.y;
        Vector3[] corners = new Vector3[4];
        foreach (Image image in energy.GetComponentsInChildren<Image>())
        {
            image.rectTransform.GetWorldCorners(corners);
            // corners[0] is the bottom-left world corner. It is converted into the energy object's
            // local space so it compares with textBounds.
            Vector3 local = energy.transform.InverseTransformPoint(corners[0]);
            minX = Mathf.Min(minX, local.x);
            minY = Mathf.Min(minY, local.y);
        }
        GameObject go = new GameObject("SelteRel_Tasten", new Type[] { typeof(RectTransform) });
        go.layer = energy.gameObject.layer;
        go.transform.SetParent(energy.transform, false);
        text = go.AddComponent<TextMeshProUGUI>();
        text.font = source.font;
        text.fontSharedMaterial = source.fontSharedMaterial;
        // The hint text uses 45% of the energy font size.
        text.fontSize = source.fontSize * 0.45f;
        text.color = source.color;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.overflowMode = TextOverflowModes.Overflow;
        text.richText = true;
        text.raycastTarget = false;
        RectTransform rect = text.rectTransform;
        rect.pivot = new Vector2(0f, 1f);
        // The box has a fixed size, and overflow mode lets longer lists spill past it.
        rect.sizeDelta = new Vector2(420f, 200f);
        rect.localPosition = new Vector3(minX + Plugin.HudOffsetX.Value, minY - 4f + Plugin.HudOffsetY.Value, 0f);
        builtOn = energy;
        Plugin.Log.LogInfo(string.Format("[SelteRel][HUD] Tastenanzeige bei {0}, Schrift {1:0}", rect.localPosition, text.fontSize));
        return true;
    }

    private static string Lines(BossState s)
    {
        // The guide line and the ability key always appear. The other lines depend on the
        // out-of-body state, being in one's own room, and owning the radio.
        string lines = BossGuide.Line() + Line(Plugin.WheelKey.Value.ToUpperInvariant(), L.T("Fähigkeiten", "Abilities"));
        if (!OutOfBodyController.Active)
        {
            lines += Line(Plugin.OutOfBodyKey.Value.ToString(), L.T("Boss-Raum", "Boss room"));
        }
        if (OutOfBodyController.InOwnRoom)
        {
            lines += Line(Plugin.RedRoomLockKey.Value.ToString(), OutOfBodyController.BossDoorLocked ? L.T("Tür öffnen", "Unlock door") : L.T("Tür abschließen", "Lock door"));
        }
        if (s.LocalIsPacted && BossShop.Instance.Has(Ability.Radio))
        {
            lines += Line(Plugin.RadioKey.Value.ToString(), L.T("Funk", "Radio"), BossShop.RadioOn);
        }
        return lines;
    }

    /// <summary>
    /// Formats one hint as a bold key in orange brackets. lit draws the label in bold white, and
    /// the radio line uses it while the radio is on.
    /// </summary>
    private static string Line(string key, string label, bool lit = false)
    {
        return "<b><color=orange>[</color>" + key + "<color=orange>]</color></b> " + (lit ? "<color=white><b>" + label + "</b></color>" : label) + "\n";
    }

    /// <summary>
    /// Readable form of the Expression5 binding with the device name omitted. Falls back to "8"
    /// when no binding string is available.
    /// </summary>
    internal static string DreamKey()
    {
        InputManager input = InputManager.instance;
        string path = input != null ? input.GetKeyString(InputKey.Expression5) : null;
        if (!string.IsNullOrEmpty(path))
        {
            return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice, null);
        }
        return "8";
    }
}

/// <summary>
/// Chooses between the mod's German and English texts from the game locale or the system language.
/// </summary>
internal static class L
{
    private static bool en;
    /// <summary>
    /// Next recheck time, in unscaled seconds. The value -1 forces a check on first use.
    /// </summary>
    private static float next = -1f;

    internal static bool En
    {
        get
        {
            // Rechecks at most once per unscaled second, so a paused game still picks up changes.
            if (Time.unscaledTime >= next || next < 0f)
            {
                next = Time.unscaledTime + 1f;
                en = !German();
            }
            return en;
        }
    }

    /// <summary>
    /// Uses the selected game locale once RunManager exists and localization has finished
    /// initialising, and any code starting with "de" counts as German. Before that, or on an empty
    /// code or an exception, it uses the system language.
    /// </summary>
    private static bool German()
    {
        try
        {
            if (RunManager.instance == null || !LocalizationSettings.InitializationOperation.IsDone)
            {
                return Application.systemLanguage == SystemLanguage.German;
            }
            Locale locale = LocalizationSettings.SelectedLocale;
            string code = locale != null ? locale.Identifier.Code : null;
            if (!string.IsNullOrEmpty(code))
            {
                return code.StartsWith("de");
            }
        }
        catch
        {
        }
        return Application.systemLanguage == SystemLanguage.German;
    }

    internal static string T(string de, string en)
    {
        if (!En)
        {
            return de;
        }
        return en;
    }
}
