namespace FtpUpdate
{
    partial class EthernetFrame
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EthernetFrame));
            this.btnFtpOpen = new System.Windows.Forms.Button();
            this.btnFtpExecute = new System.Windows.Forms.Button();
            this.tbFtpPath = new System.Windows.Forms.TextBox();
            this.lbChecksum = new System.Windows.Forms.Label();
            this.tbFtpChecksum = new System.Windows.Forms.TextBox();
            this.pgbFtpProgress = new System.Windows.Forms.ProgressBar();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.lbDeiveIp = new System.Windows.Forms.Label();
            this.tbxHostName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnFtpOpen
            // 
            this.btnFtpOpen.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnFtpOpen.BackColor = System.Drawing.SystemColors.Control;
            this.btnFtpOpen.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnFtpOpen.Image = ((System.Drawing.Image)(resources.GetObject("btnFtpOpen.Image")));
            this.btnFtpOpen.Location = new System.Drawing.Point(94, 11);
            this.btnFtpOpen.Name = "btnFtpOpen";
            this.btnFtpOpen.Size = new System.Drawing.Size(80, 68);
            this.btnFtpOpen.TabIndex = 83;
            this.btnFtpOpen.TextImageRelation = System.Windows.Forms.TextImageRelation.TextAboveImage;
            this.btnFtpOpen.UseMnemonic = false;
            this.btnFtpOpen.UseVisualStyleBackColor = false;
            this.btnFtpOpen.Click += new System.EventHandler(this.btnFtpOpen_Click);
            // 
            // btnFtpExecute
            // 
            this.btnFtpExecute.Enabled = false;
            this.btnFtpExecute.Font = new System.Drawing.Font("Arial", 20F);
            this.btnFtpExecute.Location = new System.Drawing.Point(184, 10);
            this.btnFtpExecute.Name = "btnFtpExecute";
            this.btnFtpExecute.Size = new System.Drawing.Size(338, 68);
            this.btnFtpExecute.TabIndex = 87;
            this.btnFtpExecute.Text = "Flash";
            this.btnFtpExecute.UseVisualStyleBackColor = false;
            this.btnFtpExecute.Click += new System.EventHandler(this.btnFtpExecute_Click);
            // 
            // tbFtpPath
            // 
            this.tbFtpPath.BackColor = System.Drawing.SystemColors.HighlightText;
            this.tbFtpPath.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbFtpPath.Location = new System.Drawing.Point(7, 97);
            this.tbFtpPath.Name = "tbFtpPath";
            this.tbFtpPath.Size = new System.Drawing.Size(515, 26);
            this.tbFtpPath.TabIndex = 84;
            this.tbFtpPath.TextChanged += new System.EventHandler(this.tbFtpPath_TextChanged);
            // 
            // lbChecksum
            // 
            this.lbChecksum.AutoSize = true;
            this.lbChecksum.Font = new System.Drawing.Font("Arial", 12F);
            this.lbChecksum.Location = new System.Drawing.Point(537, 130);
            this.lbChecksum.Name = "lbChecksum";
            this.lbChecksum.Size = new System.Drawing.Size(82, 18);
            this.lbChecksum.TabIndex = 85;
            this.lbChecksum.Text = "Checksum";
            // 
            // tbFtpChecksum
            // 
            this.tbFtpChecksum.BackColor = System.Drawing.SystemColors.HighlightText;
            this.tbFtpChecksum.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbFtpChecksum.Location = new System.Drawing.Point(530, 97);
            this.tbFtpChecksum.Name = "tbFtpChecksum";
            this.tbFtpChecksum.Size = new System.Drawing.Size(96, 26);
            this.tbFtpChecksum.TabIndex = 86;
            // 
            // pgbFtpProgress
            // 
            this.pgbFtpProgress.BackColor = System.Drawing.Color.Gainsboro;
            this.pgbFtpProgress.Location = new System.Drawing.Point(7, 172);
            this.pgbFtpProgress.Name = "pgbFtpProgress";
            this.pgbFtpProgress.Size = new System.Drawing.Size(440, 20);
            this.pgbFtpProgress.TabIndex = 88;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Image = ((System.Drawing.Image)(resources.GetObject("btnRefresh.Image")));
            this.btnRefresh.Location = new System.Drawing.Point(488, 130);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(34, 34);
            this.btnRefresh.TabIndex = 89;
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Visible = false;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // lbDeiveIp
            // 
            this.lbDeiveIp.AutoSize = true;
            this.lbDeiveIp.Font = new System.Drawing.Font("Arial", 12F);
            this.lbDeiveIp.Location = new System.Drawing.Point(7, 136);
            this.lbDeiveIp.Name = "lbDeiveIp";
            this.lbDeiveIp.Size = new System.Drawing.Size(92, 18);
            this.lbDeiveIp.TabIndex = 90;
            this.lbDeiveIp.Text = "IP Address :";
            // 
            // tbxHostName
            // 
            this.tbxHostName.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbxHostName.Location = new System.Drawing.Point(103, 134);
            this.tbxHostName.Name = "tbxHostName";
            this.tbxHostName.Size = new System.Drawing.Size(127, 26);
            this.tbxHostName.TabIndex = 91;
            this.tbxHostName.Text = "192.168.1.4";
            // 
            // EthernetFrame
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tbxHostName);
            this.Controls.Add(this.lbDeiveIp);
            this.Controls.Add(this.btnFtpOpen);
            this.Controls.Add(this.btnFtpExecute);
            this.Controls.Add(this.tbFtpPath);
            this.Controls.Add(this.lbChecksum);
            this.Controls.Add(this.tbFtpChecksum);
            this.Controls.Add(this.pgbFtpProgress);
            this.Controls.Add(this.btnRefresh);
            this.Name = "EthernetFrame";
            this.Size = new System.Drawing.Size(647, 213);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btnFtpOpen;
        private System.Windows.Forms.Button btnFtpExecute;
        private System.Windows.Forms.TextBox tbFtpPath;
        private System.Windows.Forms.Label lbChecksum;
        private System.Windows.Forms.TextBox tbFtpChecksum;
        private System.Windows.Forms.ProgressBar pgbFtpProgress;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Label lbDeiveIp;
        private System.Windows.Forms.TextBox tbxHostName;
    }
}
