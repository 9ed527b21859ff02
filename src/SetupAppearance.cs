using System;
using System.Drawing;
using System.Windows.Forms;

namespace HullCFD {
    /// <summary>
    /// The shared look of the Setup windows: banner, fonts, notice, footer and action buttons.
    /// </summary>
    internal static class SetupAppearance {
        /// <summary>
        /// Runs on Load, after DPI scaling: the form shrinks to the working area and stays on it.
        /// </summary>
        internal static void FitToDesktop(Form form) {
            Rectangle area = Screen.FromControl(form).WorkingArea;
            form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
            form.Location = new Point(Math.Max(area.Left, Math.Min(form.Left, area.Right - form.Width)), Math.Max(area.Top, Math.Min(form.Top, area.Bottom - form.Height)));
        }
        internal static Control Banner(Form form, string text) {
            var banner = new Label { Name = "banner", Text = "MidaTia Hull Resistance CFD  " + text, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 8),
                BackColor = SystemInformation.HighContrast ? SystemColors.Window : SetupWindow.Blue, ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : Color.White };
            Style(form, banner, 1.15f, FontStyle.Bold);
            return banner;
        }
        internal static void Style(Form form, Control control, float scale, FontStyle style) { control.Font = new Font(form.Font.FontFamily, form.Font.Size * scale, style); }
        internal static Label Notice() { return new Label { Name = "notice", AutoSize = true }; }
        /// <summary>
        /// The body fills the window above the footer, which stays docked at the bottom.
        /// </summary>
        internal static Control WithFooter(Control body, Control footer) {
            var frame = new Panel { Dock = DockStyle.Fill };
            body.Dock = DockStyle.Fill; footer.Dock = DockStyle.Bottom;
            // Docking runs from the last control added, so the footer takes its place first.
            frame.Controls.Add(body); frame.Controls.Add(footer);
            return frame;
        }
        internal static void ActionStyle(Button button, bool primary, Font font) {
            button.Font = primary ? font : null;
            button.UseVisualStyleBackColor = !primary || SystemInformation.HighContrast;
            if (primary && !SystemInformation.HighContrast) { button.BackColor = SetupWindow.Blue; button.ForeColor = Color.White; }
            else { button.BackColor = SystemColors.Control; button.ForeColor = SystemColors.ControlText; }
        }
    }
}
