namespace ReplySettings
{
    partial class WordMessageForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.WordTextBox = new System.Windows.Forms.TextBox();
            this.MessageTitleLabel = new System.Windows.Forms.Label();
            this.MessageTextBox = new System.Windows.Forms.TextBox();
            this.SaveButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.WordTipsLabel = new System.Windows.Forms.Label();
            this.TagGroupCheckBox = new System.Windows.Forms.CheckBox();
            this.TagGroupUrlTextBox = new System.Windows.Forms.TextBox();
            this.WordTitleLabel = new System.Windows.Forms.Label();
            this.WordPanel = new System.Windows.Forms.Panel();
            this.MessagePanel = new System.Windows.Forms.Panel();
            this.WordPanel.SuspendLayout();
            this.MessagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // WordTextBox
            // 
            this.WordTextBox.Location = new System.Drawing.Point(3, 44);
            this.WordTextBox.Multiline = true;
            this.WordTextBox.Name = "WordTextBox";
            this.WordTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.WordTextBox.Size = new System.Drawing.Size(346, 112);
            this.WordTextBox.TabIndex = 3;
            // 
            // MessageTitleLabel
            // 
            this.MessageTitleLabel.AutoSize = true;
            this.MessageTitleLabel.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MessageTitleLabel.Location = new System.Drawing.Point(6, 0);
            this.MessageTitleLabel.Name = "MessageTitleLabel";
            this.MessageTitleLabel.Size = new System.Drawing.Size(114, 18);
            this.MessageTitleLabel.TabIndex = 4;
            this.MessageTitleLabel.Text = "Message to reply";
            // 
            // MessageTextBox
            // 
            this.MessageTextBox.Location = new System.Drawing.Point(9, 21);
            this.MessageTextBox.Multiline = true;
            this.MessageTextBox.Name = "MessageTextBox";
            this.MessageTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.MessageTextBox.Size = new System.Drawing.Size(346, 87);
            this.MessageTextBox.TabIndex = 5;
            // 
            // SaveButton
            // 
            this.SaveButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.SaveButton.Location = new System.Drawing.Point(15, 479);
            this.SaveButton.Name = "SaveButton";
            this.SaveButton.Size = new System.Drawing.Size(98, 51);
            this.SaveButton.TabIndex = 6;
            this.SaveButton.Text = "Save";
            this.SaveButton.UseVisualStyleBackColor = true;
            this.SaveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Cursor = System.Windows.Forms.Cursors.Hand;
            this.CancelButton.Location = new System.Drawing.Point(119, 479);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(98, 51);
            this.CancelButton.TabIndex = 7;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // WordTipsLabel
            // 
            this.WordTipsLabel.Font = new System.Drawing.Font("Calibri", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WordTipsLabel.Location = new System.Drawing.Point(3, 159);
            this.WordTipsLabel.Name = "WordTipsLabel";
            this.WordTipsLabel.Size = new System.Drawing.Size(349, 60);
            this.WordTipsLabel.TabIndex = 8;
            this.WordTipsLabel.Text = "label3";
            // 
            // TagGroupCheckBox
            // 
            this.TagGroupCheckBox.AutoSize = true;
            this.TagGroupCheckBox.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TagGroupCheckBox.Location = new System.Drawing.Point(15, 406);
            this.TagGroupCheckBox.Name = "TagGroupCheckBox";
            this.TagGroupCheckBox.Size = new System.Drawing.Size(215, 22);
            this.TagGroupCheckBox.TabIndex = 9;
            this.TagGroupCheckBox.Text = "Tag the group of following URL";
            this.TagGroupCheckBox.UseVisualStyleBackColor = true;
            this.TagGroupCheckBox.CheckedChanged += new System.EventHandler(this.TagGroupCheckBox_CheckedChanged);
            // 
            // TagGroupUrlTextBox
            // 
            this.TagGroupUrlTextBox.Location = new System.Drawing.Point(34, 432);
            this.TagGroupUrlTextBox.Name = "TagGroupUrlTextBox";
            this.TagGroupUrlTextBox.Size = new System.Drawing.Size(327, 26);
            this.TagGroupUrlTextBox.TabIndex = 10;
            // 
            // WordTitleLabel
            // 
            this.WordTitleLabel.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WordTitleLabel.Location = new System.Drawing.Point(3, 4);
            this.WordTitleLabel.Name = "WordTitleLabel";
            this.WordTitleLabel.Size = new System.Drawing.Size(349, 37);
            this.WordTitleLabel.TabIndex = 11;
            this.WordTitleLabel.Text = "Reply only if the {TARGET} contains any of the following words (one word on one l" +
    "ine)";
            // 
            // WordPanel
            // 
            this.WordPanel.Controls.Add(this.WordTipsLabel);
            this.WordPanel.Controls.Add(this.WordTitleLabel);
            this.WordPanel.Controls.Add(this.WordTextBox);
            this.WordPanel.Location = new System.Drawing.Point(12, 12);
            this.WordPanel.Name = "WordPanel";
            this.WordPanel.Size = new System.Drawing.Size(370, 256);
            this.WordPanel.TabIndex = 12;
            // 
            // MessagePanel
            // 
            this.MessagePanel.Controls.Add(this.MessageTitleLabel);
            this.MessagePanel.Controls.Add(this.MessageTextBox);
            this.MessagePanel.Location = new System.Drawing.Point(12, 274);
            this.MessagePanel.Name = "MessagePanel";
            this.MessagePanel.Size = new System.Drawing.Size(370, 126);
            this.MessagePanel.TabIndex = 13;
            // 
            // WordMessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(394, 542);
            this.ControlBox = false;
            this.Controls.Add(this.MessagePanel);
            this.Controls.Add(this.WordPanel);
            this.Controls.Add(this.TagGroupUrlTextBox);
            this.Controls.Add(this.TagGroupCheckBox);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.SaveButton);
            this.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimumSize = new System.Drawing.Size(400, 300);
            this.Name = "WordMessageForm";
            this.Text = "Word and Message";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WordMessageForm_FormClosing);
            this.Load += new System.EventHandler(this.WordMessageForm_Load);
            this.Resize += new System.EventHandler(this.WordMessageForm_Resize);
            this.WordPanel.ResumeLayout(false);
            this.WordPanel.PerformLayout();
            this.MessagePanel.ResumeLayout(false);
            this.MessagePanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox WordTextBox;
        private System.Windows.Forms.Label MessageTitleLabel;
        private System.Windows.Forms.TextBox MessageTextBox;
        private System.Windows.Forms.Button SaveButton;
        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Label WordTipsLabel;
        private System.Windows.Forms.CheckBox TagGroupCheckBox;
        private System.Windows.Forms.TextBox TagGroupUrlTextBox;
        private System.Windows.Forms.Label WordTitleLabel;
        private System.Windows.Forms.Panel WordPanel;
        private System.Windows.Forms.Panel MessagePanel;
    }
}
