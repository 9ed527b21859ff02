/*
 * Keeps a small marquee window on screen while the session opens on a thread-pool task, so the UI
 * thread stays free to paint. A Host built around ShowStep logs each engine message and carries it
 * to the step label. The worker posts Close back to the UI thread when it finishes, whether it
 * succeeded or failed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HullCFD {
    /// <summary>
    /// The progress window of --open: it runs Session.Open(true) off the UI thread and closes when
    /// that ends, keeping any exception in Failure.
    /// </summary>
    internal sealed class LaunchWindow : Form {
        /// <summary>
        /// Written on the worker thread before the close is posted. It stays null after a
        /// successful open.
        /// </summary>
        internal Exception Failure;
        readonly Label step = new Label { Name = "launchStep", Text = "Opening HullCFD…", AutoSize = true };
        internal LaunchWindow() {
            Text = "MidaTia Hull Resistance CFD";
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
            ClientSize = new Size(480, 170); MinimumSize = new Size(320, 170); StartPosition = FormStartPosition.CenterScreen; BackColor = SystemColors.Window;
            Icon = Icon.ExtractAssociatedIcon(Host.Self);
            Load += delegate { SetupAppearance.FitToDesktop(this); };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 10, 18, 10) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (Control c in new Control[] { SetupAppearance.Banner(this, "Opening"), step, new ProgressBar { Anchor = AnchorStyles.Left | AnchorStyles.Right, Height = 18, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 35 } }) {
                // Each control gets its own auto-sized row and is placed at the index of the row
                // just added.
                c.Margin = new Padding(3, 3, 3, 6); grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); grid.Controls.Add(c, 0, grid.RowStyles.Count - 1);
            }
            Controls.Add(grid);
            var host = new Host(ShowStep);
            Shown += delegate {
                // The work starts only once the window is shown, so its handle already exists for
                // the BeginInvoke calls.
                Task.Run(delegate {
                    try { Program.StartLog(); Program.Exclusive(() => new Session(host).Open(true)); }
                    catch (Exception x) { Failure = x; Program.Log(x.Message); }
                    // If the window is already gone when Close is posted, the
                    // InvalidOperationException is ignored.
                    try { BeginInvoke(new Action(Close)); } catch (InvalidOperationException) { }
                });
            };
        }
        /// <summary>
        /// The Host's messages become the current step; the engine may still report after the
        /// window has closed.
        /// </summary>
        void ShowStep(string message) {
            Program.Log(message);
            // Messages are still logged after the window is gone. Only the label update is
            // skipped.
            if (IsDisposed || !IsHandleCreated) return;
            // The update runs on the UI thread and checks IsDisposed again, because the window can
            // close between posting and running.
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) step.Text = message; })); } catch (InvalidOperationException) { }
        }
    }
}
