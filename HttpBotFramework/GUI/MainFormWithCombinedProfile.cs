/*
 * A generic base window that runs an engine with settings taken from a config. On Load it creates
 * the config and the engine and awaits LoadFromConfigAsync. It then puts the config's profile
 * names into the profile input and builds and lays out the controls. Start validates the input
 * groups, copies the ticked profiles into the config, saves it, and starts the engine with four
 * callbacks. Stop awaits the engine and re-enables the inputs. The button caption is the only
 * state that decides which of the two a click does, and every engine callback reaches the controls
 * through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using HttpBotFramework.Configuration;
using HttpBotFramework.Engine;

namespace HttpBotFramework.GUI
{
    /// <summary>
    /// Base window of a bot: inputs and the Start button on the left, status and job lists on the
    /// right, progress in the status bar, as Utilities.UI.MainForm. The profile input comes from
    /// GetProfileInput, and the ticked profiles are kept in Config.SelectedProfileNames.
    /// </summary>
    public abstract class MainFormWithCombinedProfile<TEngine, TConfig> : Form where TEngine : BotEngineWithCombinedProfile<TConfig>, new() where TConfig : BotConfigurationWithCombinedProfile, new()
    {
        /// <summary>
        /// Created in Load, so it is null until the form has loaded.
        /// </summary>
        protected TConfig Config { get { return _Config; } }

        private TEngine _Engine;
        private TConfig _Config;

        /// <summary>
        /// Built in the constructor, so GetProfileInput returns it even before Load.
        /// </summary>
        private Inputs.ProfileInput _ProfileInput;
        private Panel _InputPanel;
        /// <summary>
        /// Returned by the subclass in CreateControls. Start validates and disables exactly these
        /// groups, so the profile input is checked only if the subclass puts it in this array.
        /// </summary>
        private Inputs.Base[] _InputGroupsAboveStartButton;
        private System.Windows.Forms.Button _StartButton;
        private ListView _StatusListview;
        private ListView _JobListview;

        protected abstract Inputs.Base[] CreateInputGroupsAboveStartButton();

        public abstract string Title { get; }

        /// <summary>
        /// allowMultipleProfiles lets several profiles be ticked; allowNoLogin adds the choice of
        /// an anonymous session.
        /// </summary>
        public MainFormWithCombinedProfile(bool allowMultipleProfiles, bool allowNoLogin)
        {
            // Created before InitializeComponent, so the profile input exists as soon as the form
            // does.
            _ProfileInput = new Inputs.ProfileInput(allowMultipleProfiles, allowNoLogin);
            InitializeComponent();
        }

        protected Inputs.ProfileInput GetProfileInput()
        {
            return _ProfileInput;
        }

        private async void MainForm_Load(object sender, EventArgs e)
        {
            Text = Title;

            _Config = new TConfig();
            _Engine = new TEngine();
            // The config's profile names are read only after this await, so whatever
            // LoadFromConfigAsync leaves in them reaches the list.
            await LoadFromConfigAsync();
            _ProfileInput.SelectedProfileNames = _Config.SelectedProfileNames;

            // The input groups come from CreateInputGroupsAboveStartButton here, after
            // LoadFromConfigAsync has already run, so that method runs before the groups array
            // exists.
            CreateControls();
            // Lays out once now. Later layouts come from Resize, which does nothing until the
            // input panel exists.
            DoResize();
        }

        private void CreateControls()
        {
            _InputPanel = new Panel()
            {
                AutoSize = false,
                AutoScroll = true,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            Controls.Add(_InputPanel);

            _InputGroupsAboveStartButton = CreateInputGroupsAboveStartButton();
            foreach (Inputs.Base inputGroup in _InputGroupsAboveStartButton)
                _InputPanel.Controls.Add(inputGroup.GetPanel());

            _StartButton = new System.Windows.Forms.Button();
            _StartButton.Text = "Start";
            _StartButton.Width = 120;
            _StartButton.Height = 50;
            _StartButton.Cursor = Cursors.Hand;
            _StartButton.Click += StartButton_Click;
            _InputPanel.Controls.Add(_StartButton);

            _StatusListview = new ListView() { Name = "StatusList" };
            _StatusListview.View = View.Details;
            _StatusListview.Columns.Add("Time", 90);
            _StatusListview.Columns.Add("Status", 300);
            _StatusListview.FullRowSelect = true;
            _StatusListview.GridLines = true;
            Controls.Add(_StatusListview);

            // Each row keeps its action in Tag; double-click runs it.
            _JobListview = new ListView() { Name = "JobList" };
            _JobListview.View = View.Details;
            _JobListview.Columns.Add("Time", 90);
            _JobListview.Columns.Add("Result", 70);
            _JobListview.Columns.Add("Job", 300);
            _JobListview.FullRowSelect = true;
            _JobListview.GridLines = true;
            _JobListview.DoubleClick += JobListview_DoubleClick;
            Controls.Add(_JobListview);
        }

        /// <summary>
        /// Exceptions are swallowed here, so a failed validation or start leaves the button and
        /// inputs as they were.
        /// </summary>
        private async void StartButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The caption chooses the action, so it must read "Start" after a stop and "Stop"
                // after a start.
                if (_StartButton.Text == "Start")
                    await OnStartAsync();
                else
                    await OnStopAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A thrown exception here leaves the caption at "Start" and the inputs enabled.
        /// </summary>
        protected virtual async Task OnStartAsync()
        {
            try
            {
                // The first failing group ends the check. Its message is shown and the exception
                // rethrown, so nothing is saved or started.
                foreach (Inputs.Base inputGroup in _InputGroupsAboveStartButton) inputGroup.ValidateInput();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }

            // Copied only when a run starts, so the config holds the profiles of the last run.
            _Config.SelectedProfileNames = _ProfileInput.SelectedProfileNames;
            await SaveToConfigAsync();

            // Status and error messages go to the status log, progress goes to the status bar, and
            // jobs go to the job list.
            _Engine.Start(_Config, OnStatus, OnError, OnProgress, OnJob);
            // Inputs are disabled only after Start returns, so if Start throws they stay editable.
            foreach (Inputs.Base inputGroup in _InputGroupsAboveStartButton) inputGroup.SetEnabled(false);
            _StartButton.Text = "Stop";
        }

        /// <summary>
        /// Waits for the run to reach its next check, then enables the inputs again.
        /// </summary>
        protected virtual async Task OnStopAsync()
        {
            // Disabled during the await, so a second click cannot call StopAsync again or start a
            // run before the stop completes.
            _StartButton.Enabled = false;
            await _Engine.StopAsync();
            _StartButton.Enabled = true;

            foreach (Inputs.Base inputGroup in _InputGroupsAboveStartButton) inputGroup.SetEnabled(true);
            _StartButton.Text = "Start";
        }

        private void DoResize()
        {
            // Resize can fire before Load has created the controls.
            if (_InputPanel == null) return;

            // AutoScrollPosition.Y is zero or negative when scrolled.
            int y = 8 + _InputPanel.AutoScrollPosition.Y;
            foreach (Inputs.Base inputGroup in _InputGroupsAboveStartButton)
            {
                Panel panel = inputGroup.GetPanel();
                panel.Left = 8;
                panel.Top = y;
                // Each group gets the panel width minus a scroll bar and 8-pixel margins on both
                // sides: with a 17-pixel scroll bar, 350 - 17 - 16 = 317.
                inputGroup.Relayout(350 - SystemInformation.VerticalScrollBarWidth - 8 - 8);
                // Relayout runs before Bottom is read because it can change the panel's height.
                // Groups sit 15 pixels apart.
                y = panel.Bottom + 15;
            }
            _StartButton.Left = 8;
            _StartButton.Top = y;

            _InputPanel.Left = 0;
            _InputPanel.Top = 0;
            _InputPanel.Width = 350;
            // The input column runs the full height above the status strip and scrolls when the
            // groups do not fit.
            _InputPanel.Height = DisplayRectangle.Height - statusStrip.Height;

            // The status list takes the upper 60% of the right side, the job list the rest.
            int height = DisplayRectangle.Height - statusStrip.Height - 8 - 8 - 8;
            _StatusListview.Left = 350 + 8;
            _StatusListview.Top = 8;
            _StatusListview.Width = DisplayRectangle.Width - 8 - _StatusListview.Left;
            // For example, a height of 500 gives the status list 300 and the job list 200; integer
            // division leaves any remainder to the job list.
            _StatusListview.Height = height * 6 / 10;

            _JobListview.Left = _StatusListview.Left;
            _JobListview.Top = _StatusListview.Bottom + 8;
            _JobListview.Width = _StatusListview.Width;
            _JobListview.Height = height - _StatusListview.Height;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            DoResize();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // _Engine is null if the window closes before Load has created it, and closing is then
            // allowed.
            if (_Engine != null && _Engine.IsRunning)
            {
                MessageBox.Show("stop first");
                e.Cancel = true;
            }
        }

        private void OnProgress(string msg)
        {
            // Engine callbacks arrive off the UI thread.
            BeginInvoke(new Action(() =>
            {
                toolStripStatusLabel.Text = msg;
            }));
        }

        private void OnStatus(string msg)
        {
            AppendToStatusListview(msg);
        }

        private void OnError(string msg)
        {
            AppendToStatusListview("Failed: " + msg);
        }

        private void OnJob(bool succeeded, string description, Action action)
        {
            BeginInvoke(new Action(() =>
            {
                // Unlike the status log, the job list has no row cap and always scrolls to the new
                // row.
                ListViewItem added = _JobListview.Items.Add(new ListViewItem(new string[] { DateTime.Now.ToString("HH:mm:ss"), succeeded ? "OK" : "Failed", description }) { Tag = action });
                added.EnsureVisible();
            }));
        }

        private void JobListview_DoubleClick(object sender, EventArgs e)
        {
            // Only the first selected row's action runs, and nothing happens with no selection.
            if (_JobListview.SelectedItems.Count == 0) return;
            try
            {
                (_JobListview.SelectedItems[0].Tag as Action)?.Invoke();
            }
            catch (Exception ex)
            {
                // An action that throws is reported in the status log instead of escaping the
                // handler.
                AppendToStatusListview("Failed: " + ex.Message);
            }
        }

        private void AppendToStatusListview(string msg)
        {
            BeginInvoke(new Action(() =>
            {
                // The log is capped at 1000 rows by dropping the oldest before each add.
                if (_StatusListview.Items.Count == 1000)
                    _StatusListview.Items.RemoveAt(0);

                ListViewItem added = _StatusListview.Items.Add(new ListViewItem(new string[] { DateTime.Now.ToString("HH:mm:ss"), msg }));
                // With nothing selected the log follows new rows. Once a row is selected, it stays
                // in view instead.
                if (_StatusListview.SelectedItems.Count == 0)
                    added.EnsureVisible();
                else
                    _StatusListview.SelectedItems[0].EnsureVisible();
            }));
        }

        /// <summary>
        /// Awaited during Load, before CreateControls builds the input groups.
        /// </summary>
        protected abstract Task LoadFromConfigAsync();
        /// <summary>
        /// Awaited on each Start, after validation and after the profile names have been copied
        /// into the config.
        /// </summary>
        protected abstract Task SaveToConfigAsync();

        /// <summary>
        /// DoResize subtracts this strip's height from the space given to the input panel and the
        /// two lists.
        /// </summary>
        private StatusStrip statusStrip;
        private ToolStripStatusLabel toolStripStatusLabel;

        /// <summary>
        /// Sets the fixed parts of the window: the status strip with its "Ready" label, the font,
        /// the 800 by 600 minimum size, and the Load, Resize and FormClosing handlers. Everything
        /// else is built in CreateControls.
        /// </summary>
        private void InitializeComponent()
        {
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // statusStrip
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel});
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(784, 22);
            // toolStripStatusLabel
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Text = "Ready";
            // MainForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.statusStrip);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MinimumSize = new System.Drawing.Size(800, 600);
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
