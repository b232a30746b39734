/*
 * Edits one ConditionAndAction: the words of the condition (one a line, wrapped in double quotes
 * for a full-word match), AND or OR between its parts, whether an e-mail address or an event in
 * the post counts as a part, and the optional address to notify. Save refuses a condition with no
 * part; Cancel leaves the caller's pair as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GroupsMonitorXCore;

namespace SearchPostXCore
{
	class ConditionAndActionForm : Form
	{
		private System.Windows.Forms.TextBox _WordTextBox;
		private RadioButton _AndRadioButton;
		private RadioButton _OrRadioButton;
		private System.Windows.Forms.CheckBox _EmailCheckBox;
		private System.Windows.Forms.CheckBox _EventCheckBox;
		private System.Windows.Forms.TextBox _NotifyTextBox;

		public ConditionAndActionForm()
		{
			Text = "Condition";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;

			int top = 15;
			Func<System.Windows.Forms.Control, int, System.Windows.Forms.Control> add = (control, height) =>
			{
				control.Left = 15;
				control.Top = top;
				control.Width = 350;
				control.Height = height;
				Controls.Add(control);
				top = control.Bottom + 5;
				return control;
			};
			add(new Label { Text = "Words of the condition (one word on one line). Wrap your word with quotation mark if you want to search a word by full match, eg. \"hello\"" }, 45);
			_WordTextBox = (System.Windows.Forms.TextBox)add(new System.Windows.Forms.TextBox { Name = "WordTextBox", Multiline = true, ScrollBars = ScrollBars.Both }, 120);
			_AndRadioButton = (RadioButton)add(new RadioButton { Name = "AndRadioButton", Text = "AND: the post has every part", Checked = true }, 24);
			_OrRadioButton = (RadioButton)add(new RadioButton { Name = "OrRadioButton", Text = "OR: the post has any part" }, 24);
			_EmailCheckBox = (System.Windows.Forms.CheckBox)add(new System.Windows.Forms.CheckBox { Name = "EmailCheckBox", Text = "An e-mail address in the post" }, 24);
			_EventCheckBox = (System.Windows.Forms.CheckBox)add(new System.Windows.Forms.CheckBox { Name = "EventCheckBox", Text = "An event in the post" }, 24);
			top += 10;
			add(new Label { Text = "Send notification to (optional)" }, 20);
			_NotifyTextBox = (System.Windows.Forms.TextBox)add(new System.Windows.Forms.TextBox { Name = "NotifyTextBox" }, 24);

			var saveButton = new Button { Name = "SaveButton", Text = "Save", Left = 15, Top = top + 15, Width = 98, Height = 40 };
			saveButton.Click += SaveButton_Click;
			var cancelButton = new Button { Name = "CancelButton", Text = "Cancel", Left = saveButton.Right + 5, Top = saveButton.Top, Width = 98, Height = 40, DialogResult = DialogResult.Cancel };
			Controls.Add(saveButton);
			Controls.Add(cancelButton);
			CancelButton = cancelButton;
			ClientSize = new System.Drawing.Size(380, saveButton.Bottom + 15);
		}

		public ConditionAndAction ConditionAndAction
		{
			get
			{
				// Words come first, then the e-mail and event parts, the order in which
				// Configuration reads them back. `"hi"` is the exact word hi; blank lines are
				// dropped.
				var entities = new List<MatchEntity>();
				foreach (var line in _WordTextBox.Lines.Select(l => l.Trim()).Where(l => l.Length > 0))
				{
					if (line.Length > 1 && line.StartsWith("\"") && line.EndsWith("\""))
					{
						entities.Add(new Word { Text = line.Substring(1, line.Length - 2), ExactMatch = true });
					}
					else
					{
						entities.Add(new Word { Text = line });
					}
				}
				if (_EmailCheckBox.Checked)
				{
					entities.Add(new Email());
				}
				if (_EventCheckBox.Checked)
				{
					entities.Add(new Event());
				}
				var notify = _NotifyTextBox.Text.Trim();
				return new ConditionAndAction
				{
					Condition = new MatchCondition { Operator = _AndRadioButton.Checked ? MatchCondition.Operators.And : MatchCondition.Operators.Or, Entities = entities.ToArray() },
					Email = notify.Length > 0 ? notify : null,
				};
			}
			set
			{
				_WordTextBox.Lines = value.Condition.Entities.OfType<Word>().Select(w => w.ExactMatch ? "\"" + w.Text + "\"" : w.Text).ToArray();
				_AndRadioButton.Checked = value.Condition.Operator == MatchCondition.Operators.And;
				_OrRadioButton.Checked = !_AndRadioButton.Checked;
				_EmailCheckBox.Checked = value.Condition.Entities.OfType<Email>().Any();
				_EventCheckBox.Checked = value.Condition.Entities.OfType<Event>().Any();
				_NotifyTextBox.Text = value.Email ?? "";
			}
		}

		private void SaveButton_Click(object sender, EventArgs e)
		{
			if (ConditionAndAction.Condition.Entities.Length == 0)
			{
				MessageBox.Show("Condition cannot be empty");
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
