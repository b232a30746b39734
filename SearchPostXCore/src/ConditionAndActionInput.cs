/*
 * Defines a condition paired with an optional notice address, and a list input where users add,
 * edit and delete these pairs through a right-click menu. Each list row keeps its
 * ConditionAndAction object in Tag, and the ConditionAndActions property reads and writes those
 * objects; the row text is for display only. ValidateInput rejects an empty list and, when only
 * one address is allowed, conditions that name several.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using HttpBotFramework.GUI.Inputs;
using GroupsMonitorXCore;

namespace SearchPostXCore
{
	public class ConditionAndAction
	{
		public MatchCondition Condition = null;
		/// <summary>
		/// Derived from Email, so a null or empty address means no notice is sent.
		/// </summary>
		public bool SendEmail { get { return !string.IsNullOrEmpty(this.Email); } }
		public string Email = null;
	}

	class ConditionAndActionListInput : Base
	{
		public ConditionAndActionListInput(string name, string title, bool allowMultipleEmailAddress) : base(name, title)
		{
			_AllowMultipleEmailAddress = allowMultipleEmailAddress;

			_ContextMenu = new ContextMenuStrip();
			_ContextMenu.Opening += ContextMenu_Opening;

			_AddMenu = _ContextMenu.Items.Add("Add");
			_AddMenu.Click += AddMenu_Click;

			_EditMenu = _ContextMenu.Items.Add("Edit");
			_EditMenu.Click += EditMenu_Click;

			_DeleteMenu = _ContextMenu.Items.Add("Delete");
			_DeleteMenu.Click += DeleteMenu_Click;

			_ListView = new ListView
			{
				View = View.Details,
				FullRowSelect = true,
				GridLines = true,
				ContextMenuStrip = _ContextMenu,
			};
			_ListView.Columns.Add("Word", 140);
			_ListView.Columns.Add("Email", 200);
		}

		private bool _AllowMultipleEmailAddress = true;

		private ListView _ListView;
		private ContextMenuStrip _ContextMenu;
		private ToolStripItem _AddMenu;
		private ToolStripItem _EditMenu;
		private ToolStripItem _DeleteMenu;

		protected override void PutInputFieldControls(Panel inputFieldPanel)
		{
			inputFieldPanel.Controls.Add(_ListView);
		}

		protected override void RelayoutInputFieldControls(int maxWidth)
		{
			_ListView.Left = _ListView.Top = 0;
			_ListView.Width = maxWidth;
			_ListView.Height = 200;
		}

		public override void SetEnabled(bool enabled)
		{
			_ListView.Enabled = enabled;
		}

		private static ConditionAndAction GetConditionAndAction(ListViewItem itm)
		{
			return itm.Tag as ConditionAndAction;
		}

		/// <summary>
		/// Expects the row to have both columns already; callers create it with one empty string
		/// per column.
		/// </summary>
		private static void SetConditionAndAction(ListViewItem itm, ConditionAndAction conditionAndAction)
		{
			itm.Tag = conditionAndAction;
			int i = 0;
			// Joins entities with the condition's operator, so an exact word sale AND an email
			// entity displays as "sale" AND EMAIL.
			itm.SubItems[i++].Text = string.Join(conditionAndAction.Condition.Operator == MatchCondition.Operators.And ? " AND " : " OR ", conditionAndAction.Condition.Entities.Select(e =>
			{
				if (e is Email)
				{
					return "EMAIL";
				}
				else if (e is Event)
				{
					return "EVENT";
				}
				else
				{
					var w = e as Word;
					if (w.ExactMatch)
					{
						return "\"" + w.Text + "\"";
					}
					return w.Text;
				}
			}));
			itm.SubItems[i++].Text = conditionAndAction.SendEmail ? conditionAndAction.Email : "--";
		}

		public ConditionAndAction[] ConditionAndActions
		{
			get
			{
				// Builds a new array on each read, in list order.
				var list = new List<ConditionAndAction>();
				foreach (ListViewItem itm in _ListView.Items)
				{
					var conditionAndAction = GetConditionAndAction(itm);
					list.Add(conditionAndAction);
				}
				return list.ToArray();
			}
			set
			{
				// Setting the property replaces every row.
				_ListView.Items.Clear();
				foreach (var conditionAndAction in value)
				{
					var itm = _ListView.Items.Add(new ListViewItem(new string[_ListView.Columns.Count]));
					SetConditionAndAction(itm, conditionAndAction);
				}
			}
		}

		private void ContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Edit needs exactly one selected row; Delete works on any non-empty selection.
			_EditMenu.Enabled = (_ListView.SelectedItems.Count == 1);
			_DeleteMenu.Enabled = (_ListView.SelectedItems.Count > 0);
		}

		private void DeleteMenu_Click(object sender, EventArgs e)
		{
			// Removes rows from the highest selected index down, so the lower indices stay valid
			// while rows disappear.
			for (var i = _ListView.SelectedIndices.Count - 1; i >= 0; --i)
			{
				_ListView.Items.RemoveAt(_ListView.SelectedIndices[i]);
			}
		}

		private void EditMenu_Click(object sender, EventArgs e)
		{
			if (_ListView.SelectedItems.Count == 0)
			{
				return;
			}
			var itm = _ListView.SelectedItems[0];
			// The dialog starts from the row's current pair; on cancel the row is left as it was.
			using var frm = new ConditionAndActionForm
			{
				ConditionAndAction = GetConditionAndAction(itm),
			};

			if (frm.ShowDialog() != DialogResult.OK)
			{
				return;
			}
			SetConditionAndAction(itm, frm.ConditionAndAction);
		}

		private void AddMenu_Click(object sender, EventArgs e)
		{
			using var frm = new ConditionAndActionForm();

			if (frm.ShowDialog() != DialogResult.OK)
			{
				return;
			}
			// New pairs go to the end of the list.
			var itm = _ListView.Items.Add(new ListViewItem(new string[_ListView.Columns.Count]));
			SetConditionAndAction(itm, frm.ConditionAndAction);
		}

		public override void ValidateInput()
		{
			if (this.ConditionAndActions.Length == 0)
			{
				throw new Exception("Condition and Action cannot be empty");
			}
			// Counts distinct addresses only among pairs that send a notice, so pairs without an
			// address are ignored and two pairs with the same address pass.
			if (!_AllowMultipleEmailAddress)
			{
				// Check if there is only one email address in actions
				if (this.ConditionAndActions.Where(ca => ca.SendEmail).Select(ca => ca.Email).Distinct().Count() > 1)
				{
					throw new Exception("You are not allowed to send notification to multiple email addresses");
				}
			}
		}
	}
}
