/*
 * Supplies a generic base form that collects inputs on a scrolling left panel, starts and stops an
 * engine with a single toggling button, and logs engine messages in a list on the right. On Load
 * it creates the configuration and engine, lets the subclass load settings, builds the controls
 * from the subclass's input groups and lays them out. Start validates and saves the inputs, builds
 * the engine's start options with the form's status, error and progress callbacks, lets the
 * subclass fill in the rest, and starts the engine. It then locks the groups above the button
 * until Stop. Static helpers validate and normalize text inputs in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Utilities.UI.InputGroups;

namespace Utilities.UI
{
    public abstract class MainForm<EngineType, StartEngineOptionType, ConfigurationType> : Form where EngineType : Engine<StartEngineOptionType>,new() where StartEngineOptionType : StartEngineOption, new() where ConfigurationType : Configuration,new()
    {
        /// <summary>
        /// Both stay null until the form's Load handler creates them.
        /// </summary>
        protected EngineType Engine { get { return _Engine; } }
        protected ConfigurationType Config { get { return _Config; } }
        
        private EngineType _Engine;
        private ConfigurationType _Config;

        private Panel _InputPanel;
        private Utilities.UI.InputGroups.InputGroup[] _InputGroupsAboveStartButton;
        private System.Windows.Forms.Button _StartButton;
        private Utilities.UI.InputGroups.InputGroup[] _InputGroupsBelowStartButton;
        private ListView _StatusListview;

        protected abstract Utilities.UI.InputGroups.InputGroup[] CreateInputGroupsAboveStartButton();
        protected virtual Utilities.UI.InputGroups.InputGroup[] CreateInputGroupsBelowStartButton() { return new Utilities.UI.InputGroups.InputGroup[0]; }

        public abstract string Title { get; }

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            Text = Title;

            _Config = new ConfigurationType();
            _Engine = new EngineType();
            // LoadFromConfig runs before CreateControls, so at this point the subclass has not yet
            // been asked for its input groups.
            LoadFromConfig();

            CreateControls();            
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

            // Groups are added to the panel in order: those above the Start button, then the
            // button, then those below. DoResize positions them in the same order.
            _InputGroupsAboveStartButton = CreateInputGroupsAboveStartButton();
            foreach (Utilities.UI.InputGroups.InputGroup inputGroup in _InputGroupsAboveStartButton)
                _InputPanel.Controls.Add(inputGroup.GetPanel());

            _StartButton = new System.Windows.Forms.Button();
            _StartButton.Text = "Start";
            _StartButton.Width = 120;
            _StartButton.Height = 50;
            _StartButton.Cursor = Cursors.Hand;
            _StartButton.Click += StartButton_Click;
            _InputPanel.Controls.Add(_StartButton);

            _InputGroupsBelowStartButton = CreateInputGroupsBelowStartButton();
            foreach (Utilities.UI.InputGroups.InputGroup inputGroup in _InputGroupsBelowStartButton)
                _InputPanel.Controls.Add(inputGroup.GetPanel());

            _StatusListview = new ListView();
            _StatusListview.View = View.Details;
            _StatusListview.Columns.Add("Time", 90);
            _StatusListview.Columns.Add("Status", 300);
            _StatusListview.FullRowSelect = true;
            _StatusListview.GridLines = true;
            Controls.Add(_StatusListview);
        }

        /// <summary>
        /// The mode is chosen from the button text. An exception is shown in a message box, and a
        /// failed validation or start leaves the button and inputs as they were.
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_StartButton.Text == "Start")
                    OnStart();
                else
                    OnStop();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        protected virtual void OnStart()
        {            
            StartEngineOptionType option;

            try
            {
                // A validation error is shown here and rethrown, which stops OnStart before the
                // config is saved or the engine is started.
                ValidateInput();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw ex;
            }

            SaveToConfig();

            // The form's handlers are set before SetStartEngineOptions, so a subclass override can
            // still replace them.
            option = new StartEngineOptionType()
            {
                OnStatus = OnStatus,
                OnError = OnError,
                OnProgress = OnProgress
            };

            SetStartEngineOptions(option);

            _Engine.Start(option);

            // Only the groups above the button are disabled while the engine runs, and those below
            // stay usable.
            foreach (Utilities.UI.InputGroups.InputGroup inputGroup in _InputGroupsAboveStartButton) inputGroup.SetEnabled(false);            
            _StartButton.Text = "Stop";
        }

        protected virtual void OnStop()
        {
            // If Stop throws, the groups stay disabled and the button keeps its Stop text.
            _Engine.Stop();

            foreach (Utilities.UI.InputGroups.InputGroup inputGroup in _InputGroupsAboveStartButton) inputGroup.SetEnabled(true);
            _StartButton.Text = "Start";
        }

        protected abstract void SetStartEngineOptions(StartEngineOptionType option);

        protected virtual void DoResize()
        {
            // AutoScrollPosition.Y is zero or negative, so adding it keeps positions correct when
            // the panel is scrolled. For example, when scrolled down 40 pixels, the first group
            // goes at 8 - 40 = -32.
            int scrollOffset = _InputPanel.AutoScrollPosition.Y;

            int y = 8 + scrollOffset;
            foreach (Utilities.UI.InputGroups.InputGroup inputGroup in _InputGroupsAboveStartButton)
            {
                Panel panel = inputGroup.GetPanel();
                panel.Left = 8;
                panel.Top = y;                
                // Each group gets the 350-pixel panel width minus a scroll bar and 8-pixel margins
                // on both sides. With a 17-pixel scroll bar that is 350 - 17 - 8 - 8 = 317. Bottom
                // is read after Relayout, so the next group starts 15 pixels below this group's
                // new height.
                inputGroup.Relayout(350 - SystemInformation.VerticalScrollBarWidth - 8 - 8);
                y = panel.Bottom + 15;
            }
            _StartButton.Left = 8;
            _StartButton.Top = y;
            y = _StartButton.Bottom + 15;
            foreach (Utilities.UI.InputGroups.InputGroup inputGroup in _InputGroupsBelowStartButton)
            {
                Panel panel = inputGroup.GetPanel();
                panel.Left = 8;
                panel.Top = y;                
                inputGroup.Relayout(350 - SystemInformation.VerticalScrollBarWidth - 8 - 8);
                y = panel.Bottom + 15;
            }

            _InputPanel.Left = 0;
            _InputPanel.Top = 0;
            _InputPanel.Width = 350;
            // The status strip's height is taken off so neither the panel nor the list runs under
            // it.
            _InputPanel.Height = DisplayRectangle.Height - statusStrip.Height;

            _StatusListview.Left = 350 + 8;
            _StatusListview.Top = 8;
            // The list fills the rest of the width up to an 8-pixel right margin. A 784-pixel
            // display area gives 784 - 8 - 358 = 418.
            _StatusListview.Width = DisplayRectangle.Width - 8 - _StatusListview.Left;
            _StatusListview.Height = DisplayRectangle.Height - statusStrip.Height - 8 - _StatusListview.Top;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Mono raises Resize while scaling, before Load has made the controls.
            if (_InputPanel != null) DoResize();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while the engine runs, so the user has to press Stop first.
            if (_Engine.IsRunning)
            {
                MessageBox.Show("stop first");
                e.Cancel = true;
                return;
            }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Null-conditional because the engine exists only once Load has run.
            _Engine?.Dispose();
        }

        protected virtual void OnProgress(string msg)
        {            
            // BeginInvoke queues the update onto the form's UI thread and returns at once, so the
            // engine can report progress from any thread without waiting on the UI.
            BeginInvoke(new Action(() => {
                toolStripStatusLabel.Text = msg;                
            }));
        }

        protected virtual void OnStatus(string msg)
        {
            AppendToStatusListview(msg);
        }

        protected virtual void OnError(string msg)
        {
            AppendToStatusListview("Failed: " + msg);
        }

        private void AppendToStatusListview(string msg)
        {
            BeginInvoke(new Action(() => {
                // Removing the oldest row when exactly 1000 are present keeps the list at no more
                // than 1000 rows.
                if (_StatusListview.Items.Count == 1000)
                    _StatusListview.Items.RemoveAt(0);

                ListViewItem added = _StatusListview.Items.Add(new ListViewItem(new string[] { DateTime.Now.ToString("HH:mm:ss"), msg }));
                // With no selection the view follows the newest row. A selected row is kept in
                // view instead, so new messages do not scroll it away.
                if (_StatusListview.SelectedItems.Count == 0)
                    added.EnsureVisible();
                else
                    _StatusListview.SelectedItems[0].EnsureVisible();
            }));            
        }

        protected abstract void LoadFromConfig();
        protected abstract void SaveToConfig();
        protected abstract void ValidateInput();

        protected static void ValidateNonEmpty(Utilities.UI.InputGroups.TextBox input, string name)
        {
            // The trimmed text is written back to the input, so later reads and SaveToConfig see
            // it without surrounding spaces.
            input.Value = input.Value.Trim();

            if (input.Value.Length == 0)
                throw new Exception(name + " cannot be empty");
        }

        protected static void RemoveEmptyLines(Utilities.UI.InputGroups.MultilineTextBox input)
        {
            // Trims every line and drops those that end up empty, then writes the result back to
            // the input.
            input.Lines = input.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        protected static void ValidateNonEmpty(Utilities.UI.InputGroups.MultilineTextBox input, string name)
        {
            RemoveEmptyLines(input);

            if (input.Lines.Length == 0)
                throw new Exception(name + " cannot be empty");
        }

        protected static void ValidateIsInteger(Utilities.UI.InputGroups.TextBox input, string name, int min = int.MinValue, int max = int.MaxValue)
        {
            input.Value = input.Value.Trim();

            int n;
            // Bounds are inclusive, and int.MinValue and int.MaxValue mean no bound. The message
            // names only the bounds given, e.g. min 1 alone adds " larger than or equal to 1". The
            // input keeps its trimmed text, not a reformatted number.
            if (!int.TryParse(input.Value, out n) || n < min || n > max)
            {
                string msg = name + " must be a number";
                if (min != int.MinValue && max != int.MaxValue)
                    msg += " within the rage of " + min.ToString() + " - " + max.ToString();
                else if (min != int.MinValue)
                    msg += " larger than or equal to " + min.ToString();
                else if (max != int.MaxValue)
                    msg += " smaller than or equal to " + max.ToString();
                throw new Exception(msg);
            }
        }

        protected static DateTime ReadDateTime(Utilities.UI.InputGroups.TextBox input)
        {           
            // Throws unless the text matches the pattern exactly. ValidateIsDateTime rewrites the
            // input into this pattern first.
            return DateTime.ParseExact(input.Value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        protected static void ValidateIsDateTime(Utilities.UI.InputGroups.TextBox input, string name)
        {
            try
            {
                // Parts may be separated by spaces, dashes, slashes or colons. Seconds are
                // optional, and any parts after the sixth are ignored. Fewer than five parts, a
                // non-number, an empty input or an invalid date all end in the catch below.
                int[] ns = input.Value.Trim().Split(new char[] { ' ', '-', '/', ':' }).Select(s => int.Parse(s)).ToArray();
                DateTime t = new DateTime(ns[0], ns[1], ns[2], ns[3], ns[4], ns.Length > 5 ? ns[5] : 0);
                // The value is rewritten in the fixed format that ReadDateTime parses.
                input.Value = t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                throw new Exception(name + " must be in the format of YYYY-MM-DD HH:MM:SS");
            }
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private StatusStrip statusStrip;
        private ToolStripStatusLabel toolStripStatusLabel;

        /// <summary>
        /// Builds the status strip whose label shows progress text, sets the form's font, size and
        /// 800 by 600 minimum, and wires the Load, Resize and closing handlers.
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
            this.statusStrip.Location = new System.Drawing.Point(0, 539);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(784, 22);
            this.statusStrip.TabIndex = 0;
            this.statusStrip.Text = "statusStrip1";
            // toolStripStatusLabel
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            this.toolStripStatusLabel.Size = new System.Drawing.Size(39, 17);
            this.toolStripStatusLabel.Text = "Ready";
            // MainForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.statusStrip);
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MinimumSize = new System.Drawing.Size(800, 600);
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }    
}
