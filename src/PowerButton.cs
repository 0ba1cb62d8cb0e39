/*
 * Draws a round power control that can be used from the keyboard and whose look follows a
 * LinkState set through SetState. SetState stores the state and starts the timer only for
 * transitional states. Each tick advances a spin angle and repaints. While the timer runs, OnPaint
 * draws a rotating arc, when connected it draws a full ring, and otherwise it draws no ring.
 * Colors come from Palette by state and hover, and Return or Space raise Click the way a mouse
 * press does.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>The circular power control; animates while the link settles.</summary>
internal sealed class PowerButton : Control {
    private float spin;
    private bool hover;
    private readonly Timer animation;

    /// <summary>
    /// Connecting, Reconnecting and Stopping are the only states that run the timer. OnPaint tests
    /// animation.Enabled rather than the state, so this method is what switches between the
    /// spinning arc and the static ring.
    /// </summary>
    internal void SetState(LinkState state) {
        State = state;
        animation.Enabled = state == LinkState.Connecting || state == LinkState.Reconnecting ||
                            state == LinkState.Stopping;
        Invalidate();
    }

    /// <summary>
    /// Assigning this field directly recolors the control on its next paint but leaves the timer as
    /// it was; SetState updates both.
    /// </summary>
    internal LinkState State;

    internal PowerButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Подключить VPN";
        animation = new Timer { Interval = 30 };
        // Each 30 ms tick advances 6 degrees, so one full turn takes 60 ticks, about 1.8 s. The
        // modulo keeps spin within 0 to 360.
        animation.Tick += (s, e) => { spin = (spin + 6f) % 360f; Invalidate(); };
        MouseEnter += (s, e) => { hover = true; Invalidate(); };
        MouseLeave += (s, e) => { hover = false; Invalidate(); };
        GotFocus += (s, e) => Invalidate();
        LostFocus += (s, e) => Invalidate();
    }

    /// <summary>
    /// Claiming Return and Space as input keys lets them reach the key events instead of being
    /// consumed by the form's dialog key handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) {
        if (keyData == Keys.Return || keyData == Keys.Space) {
            return true;
        }
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyUp(KeyEventArgs e) {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
    }

    private Color AccentFor() {
        if (State == LinkState.Connected) return Palette.Green;
        if (State == LinkState.Error) return Palette.Red;
        return Palette.Accent;
    }

    private Color FillFor(bool hovered) {
        if (State == LinkState.Connected) return hovered ? Palette.GreenFillHover : Palette.GreenFill;
        if (State == LinkState.Error) return hovered ? Palette.RedFillHover : Palette.RedFill;
        return hovered ? Palette.AccentFillHover : Palette.AccentFill;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color accent = AccentFor();
        // Fits the largest centered square with a 2 px margin. For a 200 by 160 control, size is
        // 160 and outer is 156 px square at (22, 2).
        int size = Math.Min(Width, Height);
        Rectangle outer = new Rectangle((Width - size) / 2 + 2, (Height - size) / 2 + 2, size - 4, size - 4);

        int glow = State == LinkState.Connected ? 46 : 22;
        using (SolidBrush aura = new SolidBrush(Color.FromArgb(glow, accent))) {
            g.FillEllipse(aura, outer);
        }

        // The ring sits 14 px inside the aura and the disc another 16 px inside the ring, so a 156
        // px outer gives a 128 px ring and a 96 px disc.
        Rectangle ringRect = Rectangle.Inflate(outer, -14, -14);
        using (Pen ringTrack = new Pen(Color.FromArgb(40, accent), 4f)) {
            g.DrawEllipse(ringTrack, ringRect);
        }
        if (animation.Enabled) {
            using (Pen ring = new Pen(accent, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                g.DrawArc(ring, ringRect, spin, 90f);
            }
        } else if (State == LinkState.Connected) {
            using (Pen ring = new Pen(accent, 4f)) {
                g.DrawEllipse(ring, ringRect);
            }
        }

        Rectangle disc = Rectangle.Inflate(ringRect, -16, -16);
        using (SolidBrush body = new SolidBrush(FillFor(hover))) {
            g.FillEllipse(body, disc);
        }

        if (Focused && ShowFocusCues) {
            using (Pen focus = new Pen(Palette.Text, 3f)) {
                g.DrawEllipse(focus, Rectangle.Inflate(disc, 6, 6));
            }
        }

        // The icon is a third of the disc, nudged 3 px down. The 280 degree arc starting at -50
        // leaves an 80 degree gap at the top. The line fills that gap, running from 7 px above the
        // icon box to just above its center.
        int iconSize = disc.Width / 3;
        Rectangle iconRect = new Rectangle(
            disc.X + (disc.Width - iconSize) / 2,
            disc.Y + (disc.Height - iconSize) / 2 + 3,
            iconSize,
            iconSize);
        using (Pen icon = new Pen(Color.White, 4.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            g.DrawArc(icon, iconRect, -50f, 280f);
            g.DrawLine(icon, iconRect.X + iconSize / 2, iconRect.Y - 7,
                iconRect.X + iconSize / 2, iconRect.Y + iconSize / 2 - 2);
        }
    }

    /// <summary>
    /// The timer is owned by this control and is released along with it.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            animation.Dispose();
        }
        base.Dispose(disposing);
    }
}
