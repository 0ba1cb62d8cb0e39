/*
 * Holds the shared RGB colors for the controls. FlatAction and PowerButton use the Fill and
 * FillHover pairs as resting and hovered backgrounds, while PowerButton draws its aura, ring track
 * and progress ring in Accent, Green or Red, adding its own alpha for the fainter layers.
 */
using System.Drawing;
using System.Windows.Forms;

internal static class Palette {
    internal static readonly Color Background = Color.FromArgb(11, 13, 18);
    internal static readonly Color Card = Color.FromArgb(21, 24, 33);
    internal static readonly Color CardHover = Color.FromArgb(30, 34, 43);
    internal static readonly Color Border = Color.FromArgb(38, 43, 54);
    /// <summary>
    /// Text is also the color of PowerButton's keyboard focus ring.
    /// </summary>
    internal static readonly Color Text = Color.FromArgb(236, 239, 244);
    internal static readonly Color Muted = Color.FromArgb(154, 163, 178);
    internal static readonly Color Accent = Color.FromArgb(76, 141, 255);
    internal static readonly Color Green = Color.FromArgb(52, 199, 123);
    internal static readonly Color Red = Color.FromArgb(255, 90, 95);
    internal static readonly Color Amber = Color.FromArgb(245, 181, 68);
    internal static readonly Color AccentFill = Color.FromArgb(37, 99, 235);
    internal static readonly Color AccentFillHover = Color.FromArgb(29, 78, 216);
    internal static readonly Color GreenFill = Color.FromArgb(30, 127, 76);
    internal static readonly Color GreenFillHover = Color.FromArgb(22, 107, 63);
    internal static readonly Color RedFill = Color.FromArgb(217, 48, 54);
    internal static readonly Color RedFillHover = Color.FromArgb(185, 28, 28);
}
