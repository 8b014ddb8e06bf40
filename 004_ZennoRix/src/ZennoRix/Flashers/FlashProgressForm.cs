/*
 * Shows a small progress dialog while an IFlasher writes an image to a device. Reprogram hooks the
 * flasher's progress and completion events and then starts programming, and the callbacks move
 * onto the UI thread to update the bar, close the form, and report any failure.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
    public class FlashProgressForm : Form
    {
        private IFlasher flasher;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar progressBar_Progress;
        private System.Windows.Forms.Label label_file;

        public FlashProgressForm()
        {
            InitializeComponent();
            progressBar_Progress.Value = 0;
            progressBar_Progress.Visible = true;
            label_file.Text = "";
            label_file.Visible = true;
        }

        public void Reprogram(IFlasher aFlasher, Byte[] Image)
        {
            flasher = aFlasher;
            progressBar_Progress.Value = 0;
            label_file.Text = "";
            // Handlers are attached before Program runs, so events raised during programming reach
            // this form.
            flasher.OnCompeleted += new FlasherCompleted(OnComplete);
            flasher.OnProgress += new FlasherProgress(OnProgress);
            flasher.Program(Image);
        }

        public void OnProgress(Int32 TotalBytes, Int32 Left)
        {
            // Flasher events may arrive on another thread, so the same method is re-run on the
            // control's thread through Invoke.
            if (progressBar_Progress.InvokeRequired)
                progressBar_Progress.Invoke(new FlasherProgress(OnProgress), new Object[] { TotalBytes, Left });
            else
            {
                // Maximum is set first so the new Value fits; 1000 total with 250 left shows 750.
                progressBar_Progress.Maximum = TotalBytes;
                progressBar_Progress.Value = TotalBytes - Left;
            }
        }

        public void OnComplete(DevDescr Descriptor, Boolean Success, String ErrorString)
        {
            if (this.InvokeRequired)
                Invoke(new FlasherCompleted(OnComplete), new Object[] { Descriptor, Success, ErrorString });
            else
            {
                label_file.Text = "";
                // The form closes before any error box appears.
                Close();
                if (!Success)
                        MessageBox.Show(ErrorString, "Ошибка при загрузке прошивки в",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        }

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
			this.progressBar_Progress = new System.Windows.Forms.ProgressBar();
			this.label_file = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar_Progress
			// 
			this.progressBar_Progress.Location = new System.Drawing.Point(12, 25);
			this.progressBar_Progress.Name = "progressBar_Progress";
			this.progressBar_Progress.Size = new System.Drawing.Size(228, 23);
			this.progressBar_Progress.TabIndex = 0;
			// 
			// label_file
			// 
			this.label_file.AutoSize = true;
			this.label_file.Location = new System.Drawing.Point(12, 9);
			this.label_file.Name = "label_file";
			this.label_file.Size = new System.Drawing.Size(24, 13);
			this.label_file.TabIndex = 1;
			this.label_file.Text = "file";
			// 
			// FlashProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(253, 62);
			this.Controls.Add(this.label_file);
			this.Controls.Add(this.progressBar_Progress);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FlashProgressForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Загрузка прошивки в устройство";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
