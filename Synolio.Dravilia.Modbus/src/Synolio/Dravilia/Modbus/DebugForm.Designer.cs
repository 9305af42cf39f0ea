namespace Synolio.Dravilia.Modbus
{
	partial class DebugForm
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
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnStart = new System.Windows.Forms.Button();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.dataGridView1 = new System.Windows.Forms.DataGridView();
			this.btnStop = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.txtFilter = new System.Windows.Forms.TextBox();
			this.lblTimeStampTitle = new System.Windows.Forms.Label();
			this.lblTimeStamp = new System.Windows.Forms.Label();
			this.lblException = new System.Windows.Forms.Label();
			this.btnClearMsgs = new System.Windows.Forms.Button();
			this.lstBoxMessagesToTrack = new System.Windows.Forms.CheckedListBox();
			this.lstMessages = new System.Windows.Forms.ListBox();
			this.statusStrip1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
			this.SuspendLayout();
			// 
			// btnStart
			// 
			this.btnStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnStart.Location = new System.Drawing.Point(813, 2);
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size(75, 23);
			this.btnStart.TabIndex = 0;
			this.btnStart.Text = "Start";
			this.btnStart.UseVisualStyleBackColor = true;
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripStatusLabel1});
			this.statusStrip1.Location = new System.Drawing.Point(0, 656);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(895, 22);
			this.statusStrip1.TabIndex = 1;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// toolStripStatusLabel1
			// 
			this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			this.toolStripStatusLabel1.Size = new System.Drawing.Size(51, 17);
			this.toolStripStatusLabel1.Text = "Stopped";
			// 
			// dataGridView1
			// 
			this.dataGridView1.AllowUserToAddRows = false;
			this.dataGridView1.AllowUserToDeleteRows = false;
			this.dataGridView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.dataGridView1.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dataGridView1.Location = new System.Drawing.Point(15, 282);
			this.dataGridView1.Name = "dataGridView1";
			this.dataGridView1.Size = new System.Drawing.Size(873, 371);
			this.dataGridView1.TabIndex = 2;
			// 
			// btnStop
			// 
			this.btnStop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnStop.Location = new System.Drawing.Point(813, 27);
			this.btnStop.Name = "btnStop";
			this.btnStop.Size = new System.Drawing.Size(75, 23);
			this.btnStop.TabIndex = 3;
			this.btnStop.Text = "Stop";
			this.btnStop.UseVisualStyleBackColor = true;
			this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(35, 13);
			this.label1.TabIndex = 4;
			this.label1.Text = "Filter: ";
			// 
			// txtFilter
			// 
			this.txtFilter.Location = new System.Drawing.Point(54, 5);
			this.txtFilter.Name = "txtFilter";
			this.txtFilter.Size = new System.Drawing.Size(358, 20);
			this.txtFilter.TabIndex = 5;
			this.txtFilter.TextChanged += new System.EventHandler(this.txtFilter_TextChanged);
			// 
			// lblTimeStampTitle
			// 
			this.lblTimeStampTitle.AutoSize = true;
			this.lblTimeStampTitle.Location = new System.Drawing.Point(12, 32);
			this.lblTimeStampTitle.Name = "lblTimeStampTitle";
			this.lblTimeStampTitle.Size = new System.Drawing.Size(118, 13);
			this.lblTimeStampTitle.TabIndex = 6;
			this.lblTimeStampTitle.Text = "Time between samples:";
			// 
			// lblTimeStamp
			// 
			this.lblTimeStamp.AutoSize = true;
			this.lblTimeStamp.Location = new System.Drawing.Point(136, 32);
			this.lblTimeStamp.Name = "lblTimeStamp";
			this.lblTimeStamp.Size = new System.Drawing.Size(29, 13);
			this.lblTimeStamp.TabIndex = 7;
			this.lblTimeStamp.Text = "0 ms";
			// 
			// lblException
			// 
			this.lblException.AutoSize = true;
			this.lblException.ForeColor = System.Drawing.Color.Red;
			this.lblException.Location = new System.Drawing.Point(12, 73);
			this.lblException.Name = "lblException";
			this.lblException.Size = new System.Drawing.Size(104, 13);
			this.lblException.TabIndex = 8;
			this.lblException.Text = "LABEL EXCEPTION";
			// 
			// btnClearMsgs
			// 
			this.btnClearMsgs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClearMsgs.Location = new System.Drawing.Point(813, 54);
			this.btnClearMsgs.Name = "btnClearMsgs";
			this.btnClearMsgs.Size = new System.Drawing.Size(75, 23);
			this.btnClearMsgs.TabIndex = 10;
			this.btnClearMsgs.Text = "Clear Msgs";
			this.btnClearMsgs.UseVisualStyleBackColor = true;
			this.btnClearMsgs.Click += new System.EventHandler(this.btnClearMsgs_Click);
			// 
			// lstBoxMessagesToTrack
			// 
			this.lstBoxMessagesToTrack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lstBoxMessagesToTrack.FormattingEnabled = true;
			this.lstBoxMessagesToTrack.Location = new System.Drawing.Point(610, 5);
			this.lstBoxMessagesToTrack.Name = "lstBoxMessagesToTrack";
			this.lstBoxMessagesToTrack.Size = new System.Drawing.Size(197, 109);
			this.lstBoxMessagesToTrack.TabIndex = 11;
			this.lstBoxMessagesToTrack.KeyUp += new System.Windows.Forms.KeyEventHandler(this.lstBoxMessagesToTrack_KeyUp);
			this.lstBoxMessagesToTrack.MouseUp += new System.Windows.Forms.MouseEventHandler(this.lstBoxMessagesToTrack_MouseUp);
			// 
			// lstMessages
			// 
			this.lstMessages.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lstMessages.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lstMessages.FormattingEnabled = true;
			this.lstMessages.ItemHeight = 16;
			this.lstMessages.Location = new System.Drawing.Point(15, 127);
			this.lstMessages.Name = "lstMessages";
			this.lstMessages.Size = new System.Drawing.Size(873, 132);
			this.lstMessages.TabIndex = 12;
			// 
			// DebugForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(895, 678);
			this.Controls.Add(this.lstMessages);
			this.Controls.Add(this.lstBoxMessagesToTrack);
			this.Controls.Add(this.btnClearMsgs);
			this.Controls.Add(this.lblException);
			this.Controls.Add(this.lblTimeStamp);
			this.Controls.Add(this.lblTimeStampTitle);
			this.Controls.Add(this.txtFilter);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnStop);
			this.Controls.Add(this.dataGridView1);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.btnStart);
			this.Name = "DebugForm";
			this.Text = "Debug Form";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DebugForm_FormClosing);
			this.Load += new System.EventHandler(this.DebugForm_Load);
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
		private System.Windows.Forms.DataGridView dataGridView1;
		private System.Windows.Forms.Button btnStop;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtFilter;
		private System.Windows.Forms.Label lblTimeStampTitle;
		private System.Windows.Forms.Label lblTimeStamp;
		private System.Windows.Forms.Label lblException;
		private System.Windows.Forms.Button btnClearMsgs;
		private System.Windows.Forms.CheckedListBox lstBoxMessagesToTrack;
		private System.Windows.Forms.ListBox lstMessages;
	}
}
