/*
 * Sets up a flat button whose colors all come from Palette, with one flag choosing between the
 * primary and secondary look.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>Flat button in a primary or secondary style.</summary>
internal sealed class FlatAction : Button {
    internal FlatAction(string text, bool primary) {
        Text = text;
        FlatStyle = FlatStyle.Flat;
        // Primary buttons have no border and show only their fill; secondary ones get a 1 px
        // outline in the Border color.
        FlatAppearance.BorderSize = primary ? 0 : 1;
        FlatAppearance.BorderColor = Palette.Border;
        FlatAppearance.MouseOverBackColor = primary ? Palette.AccentFillHover : Palette.CardHover;
        BackColor = primary ? Palette.AccentFill : Palette.Card;
        ForeColor = primary ? Color.White : Palette.Text;
        Font = new Font("Segoe UI Semibold", 10.5f);
        Cursor = Cursors.Hand;
        Height = 44;
    }
}
