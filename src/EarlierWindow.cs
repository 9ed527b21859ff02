/*
 * Lets the user decide what happens to an earlier installation: replace or remove it, optionally
 * after saving a copy of its projects, or install the new version alongside it. The decision is
 * left in Choice with DialogResult set to OK. Closing or Cancel sets no Choice. RefreshChoice
 * recomputes the destination path, the status texts and which buttons are enabled, and it runs
 * after each change the user makes. When a copy is wanted, removal stays disabled until CheckSize
 * has produced an estimate on a worker thread and EarlierInstall.Destination accepts the
 * destination.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HullCFD
{
    sealed class EarlierWindow : Form
    {
        /// <summary>
        /// Stays null until Install alongside, or a Proceed click that passes revalidation, fills
        /// it just before setting DialogResult to OK.
        /// </summary>
        internal EarlierChoice Choice;
        readonly CheckBox copy;
        readonly Label destination, summary;
        readonly Button change, check, proceed, alongside, cancel;
        readonly EarlierInstall earlier;
        readonly bool removingOnly;
        /// <summary>
        /// The message callback drops every message; FormClosing sets this host's Cancelled flag to
        /// ask a running estimate to stop.
        /// </summary>
        readonly Host reader = new Host(message => { });
        /// <summary>
        /// Null until CheckSize succeeds, and reset to null at the start of every check.
        /// </summary>
        ProjectCopy estimate;
        /// <summary>
        /// checking is true while the estimate runs on a worker thread; closing records that a
        /// close was asked for during that time.
        /// </summary>
        bool checking, closing;
        /// <summary>
        /// Starts at the user's Documents folder and changes only through the Change dialog.
        /// </summary>
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        /// <summary>
        /// Recomputed from folder on each refresh; Proceed passes it on as CopyPath.
        /// </summary>
        string path;

        internal EarlierWindow(EarlierInstall plan, bool removeOnly)
        {
            earlier = plan;
            removingOnly = removeOnly;
            Text = removeOnly ? "Remove earlier Hull Resistance CFD" : "Earlier Hull Resistance CFD installation";
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(Host.Self);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(780, 590);
            MinimumSize = new Size(355, 310);
            Load += delegate { SetupAppearance.FitToDesktop(this); };

            copy = new CheckBox { Text = "Save a copy of my projects first", Checked = true, AutoSize = true };
            destination = new Label { AutoSize = true };
            summary = new Label { AutoSize = true };
            change = new Button { Text = "Change…", AutoSize = true };
            check = new Button { Text = "Check project size", AutoSize = true };
            proceed = new Button { AutoSize = true };
            alongside = new Button { Text = "Install alongside it", AutoSize = true };
            cancel = new Button { Text = "Cancel", AutoSize = true };
            var outer = new Panel { Name = "replacementBody", Dock = DockStyle.Fill, AutoScroll = true };
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                Padding = new Padding(18, 12, 18, 4), ColumnCount = 1 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Control title = SetupAppearance.Banner(this, "Setup");
            var heading = new Label { Name = "stepHeading", Text = removeOnly
                    ? "Remove the earlier version"
                    : "Choose how to install Hull Resistance CFD",
                AutoSize = true, Dock = DockStyle.Fill };
            SetupAppearance.Style(this, heading, 1.4F, FontStyle.Bold);
            var notice = SetupAppearance.Notice();
            notice.Text = removeOnly
                ? "The compiled HullCFD installation and its projects will stay on this PC."
                : "An earlier version is installed. You can replace it or keep both"
                + " versions, with separate projects and shortcuts.";
            // In remove-only mode the alongside paragraph becomes an empty string, leaving only
            // the removal paragraph.
            var warning = new Label { AutoSize = true, Text =
                    (removeOnly ? string.Empty :
                        "Installing alongside uses a separate Ubuntu and OpenFOAM environment."
                        + " Allow 12 GiB of additional free space. Open the new version with"
                        + " HullCFD (compiled)." + Environment.NewLine + Environment.NewLine)
                    + "Removing the earlier version deletes its private engine, projects, cases,"
                    + " meshes and results, Windows files, shortcuts and registration. Choose"
                    + " whether to save its projects before removal." };
            // Visible only when the earlier installation was found; each click toggles the hidden
            // list below and swaps this link's text.
            var showLocations = new LinkLabel { Name = "showLocations",
                Text = "Show items found on this PC", AutoSize = true, Visible = earlier.Found };
            var locations = new TextBox { Text = string.Join(Environment.NewLine,
                    earlier.RemovalLocations()),
                AccessibleName = "Items found on this PC", ReadOnly = true, Multiline = true,
                WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Height = 88, Visible = false };
            showLocations.LinkClicked += delegate {
                locations.Visible = !locations.Visible;
                showLocations.Text = locations.Visible
                    ? "Hide items found on this PC" : "Show items found on this PC"; };
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            actions.Controls.Add(change);
            actions.Controls.Add(check);
            var buttons = new FlowLayoutPanel { Name = "replacementActions", AutoSize = true,
                Dock = DockStyle.Fill, Padding = new Padding(18, 8, 18, 12), WrapContents = true };
            proceed.Text = removeOnly ? "Remove earlier version" : "Replace the earlier version";
            alongside.Visible = !removeOnly;
            buttons.Controls.Add(proceed);
            buttons.Controls.Add(alongside);
            buttons.Controls.Add(cancel);
            var help = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            var log = new LinkLabel { Name = "earlierLog", Text = "Show log", AutoSize = true };
            var helpLink = new LinkLabel { Name = "earlierHelp", Text = "Installation help",
                AutoSize = true };
            log.LinkClicked += delegate { SetupWindow.ShowLog(this); };
            helpLink.LinkClicked += delegate { SetupWindow.ShowHelp(this); };
            help.Controls.Add(log);
            help.Controls.Add(helpLink);
            Control[] rowValues = { title, heading, notice, warning, showLocations, locations,
                copy, destination, actions, summary, help };
            // Each control gets a new auto-sized row, and RowStyles.Count - 1 is the index of the
            // row just added, so the array order is the top-to-bottom order.
            foreach (Control row in rowValues) {
                row.Margin = new Padding(3, 6, 3, 6);
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                grid.Controls.Add(row, 0, grid.RowStyles.Count - 1);
            }
            outer.Controls.Add(grid);
            Controls.Add(SetupAppearance.WithFooter(outer, buttons));
            // A maximum width makes the AutoSize labels wrap instead of growing past the panel,
            // and height 0 leaves their height unlimited. With an outer width of 780 and a
            // 17-pixel scroll bar: 780 - 36 - 17 - 10 = 717. The width never drops below 240.
            outer.ClientSizeChanged += delegate {
                int width = Math.Max(240, outer.ClientSize.Width - grid.Padding.Horizontal
                    - SystemInformation.VerticalScrollBarWidth - 10);
                foreach (Label label in new[] { heading, notice, warning, destination, summary })
                    label.MaximumSize = new Size(width, 0); };
            change.Click += delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog {
                    SelectedPath = folder, Description = "Choose a folder for the verified project ZIP." }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) { folder = dialog.SelectedPath; RefreshChoice(); }
                }
            };
            check.Click += async delegate { await CheckSize(); };
            copy.CheckedChanged += delegate { RefreshChoice(); };
            cancel.Click += delegate { Close(); };
            alongside.Click += delegate {
                Choice = new EarlierChoice { Alongside = true };
                DialogResult = DialogResult.OK;
            };
            proceed.Click += delegate {
                // Revalidates the folder, space and destination at click time; if that fails,
                // proceed is now disabled and the click does nothing.
                RefreshChoice();
                if (!proceed.Enabled) return;
                // With saving off, CopyPath stays null; with it on, the path last computed by
                // RefreshChoice is passed.
                Choice = new EarlierChoice { CopyPath = copy.Checked ? path : null };
                DialogResult = DialogResult.OK;
            };
            // Closing is refused while a size check runs. The flag makes CheckSize discard its
            // result and close the window when the check ends, and the reader is asked to stop.
            FormClosing += delegate (object sender, FormClosingEventArgs args) {
                if (!checking) return;
                closing = true;
                reader.Cancelled = true;
                args.Cancel = true;
            };
            // Enter and Escape both trigger Cancel, so neither key can start replacement or
            // removal.
            AcceptButton = cancel;
            CancelButton = cancel;
            RefreshChoice();
        }

        /// <summary>
        /// Proceed starts out enabled only when saving is off. With saving on, it is enabled only
        /// once an estimate exists, no check is running and EarlierInstall.Destination returns
        /// without throwing. Any exception, including the missing-folder one, becomes the summary
        /// text and leaves proceed disabled.
        /// </summary>
        void RefreshChoice()
        {
            bool save = copy.Checked;
            alongside.Enabled = !checking;
            change.Enabled = check.Enabled = save && !checking;
            copy.Enabled = !checking;
            proceed.Enabled = !checking && !save;
            if (!save) {
                destination.Text = "Removing the earlier version will also delete its projects"
                    + " and results without a backup.";
                summary.Text = "Choose Cancel to keep the earlier version as it is.";
                return;
            }
            try {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    throw new IOException("Choose an existing destination folder.");
                path = ProjectCopy.AvailableName(folder);
                destination.Text = "Save the verified project copy to " + path;
                long available = ProjectCopy.Free(path);
                summary.Text = checking
                    ? "Reading the earlier workspace. No files are being removed."
                    : estimate == null
                        ? "Choose Check project size to review the copy before removal. Available: "
                            + ProjectCopy.Format(available) + "."
                        : "Projects: " + ProjectCopy.Format(estimate.Bytes) + ". Space needed while"
                            + " copying: " + ProjectCopy.Format(estimate.Required + 1048576L)
                            + ". Available: " + ProjectCopy.Format(available) + ".";
                if (!checking && estimate != null) {
                    // Called for its exception: if it throws, the catch shows the message and the
                    // next line never enables proceed. The last argument is true unless the window
                    // is in remove-only mode.
                    EarlierInstall.Destination(path, estimate.Required + 1048576L, !removingOnly);
                    proceed.Enabled = true;
                }
            } catch (Exception error) { summary.Text = error.Message; }
        }

        /// <summary>
        /// The estimate runs on a thread-pool thread, and the await resumes on the UI thread, so
        /// fields and controls are touched only there. The second RefreshChoice, after checking is
        /// set and estimate is cleared, disables the controls and shows the reading message.
        /// </summary>
        async Task CheckSize()
        {
            RefreshChoice();
            checking = true;
            estimate = null;
            RefreshChoice();
            string failure = null;
            try {
                var result = await Task.Run(() => EstimateCopy());
                if (closing) return;
                estimate = result;
            } catch (Exception error) {
                if (closing) return;
                failure = error.Message;
            } finally {
                // Runs on success and failure alike: a close asked for during the check is done
                // now; otherwise the controls are re-enabled and a failure's message is shown.
                checking = false;
                if (closing) Close();
                else { RefreshChoice(); if (failure != null) summary.Text = failure; }
            }
        }

        /// <summary>
        /// Runs on the worker thread and passes the shared reader, whose Cancelled flag FormClosing
        /// can set.
        /// </summary>
        ProjectCopy EstimateCopy() { return earlier.Estimate(reader); }
    }
}
