/*
 * Colour constants with channels from 0 to 1 and full alpha unless given. GameUIRoot uses Green,
 * Amber and Red for the light label, Gold for the status line, PanelDark behind the light,
 * ButtonConfirm for its buttons and TextMain for its texts.
 */
using UnityEngine;

/// <summary>
/// Colores de la UI uGUI de produccion, compartidos por LoginScreen, AvatarSelectionScreen y
/// GameUIRoot.
/// </summary>
public static class UITheme
{
    public static readonly Color TextMain = new Color(0.95f, 0.97f, 1f);
    public static readonly Color TextDim = new Color(0.62f, 0.68f, 0.76f);
    public static readonly Color Gold = new Color(1f, 0.78f, 0.16f);
    public static readonly Color Amber = new Color(1f, 0.62f, 0.02f);
    public static readonly Color Green = new Color(0.25f, 1f, 0.45f);
    public static readonly Color Red = new Color(1f, 0.32f, 0.28f);
    /// <summary>
    /// The panel colours keep a little transparency (alpha 0.94 and 0.92), so what lies behind them
    /// shows faintly.
    /// </summary>
    public static readonly Color PanelDark = new Color(0.03f, 0.04f, 0.06f, 0.94f);
    public static readonly Color PanelSoft = new Color(0.09f, 0.11f, 0.15f, 0.92f);
    public static readonly Color ButtonConfirm = new Color(0.08f, 0.62f, 0.3f);
    public static readonly Color ButtonNeutral = new Color(0.2f, 0.24f, 0.3f);
    public static readonly Color CardNormal = new Color(0.12f, 0.15f, 0.2f);
    public static readonly Color CardSelected = new Color(0.08f, 0.8f, 1f);
}
