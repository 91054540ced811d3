/*
 * Fixed-size right-to-left dialog showing the program name and the running assembly's version; OK,
 * or Enter as the accept button, closes it.
 */
using System.Reflection;

namespace GaldaFen;

public class FrmAboutUs : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.Label lblName;

	private System.Windows.Forms.Label lblVersion;

	private System.Windows.Forms.Button btnOK;

	public FrmAboutUs()
	{
		InitializeComponent();
		// Set after InitializeComponent, because that call creates the label.
		lblVersion.Text = "نسخه " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
	private void InitializeComponent()
	{
		lblName = new System.Windows.Forms.Label();
		lblVersion = new System.Windows.Forms.Label();
		btnOK = new System.Windows.Forms.Button();
		SuspendLayout();
		lblName.Font = new System.Drawing.Font("Segoe UI", 14f, System.Drawing.FontStyle.Bold);
		lblName.Location = new System.Drawing.Point(12, 12);
		lblName.Name = "lblName";
		lblName.Size = new System.Drawing.Size(276, 32);
		lblName.TabIndex = 0;
		lblName.Text = "گالدافن";
		lblName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		lblVersion.Location = new System.Drawing.Point(12, 48);
		lblVersion.Name = "lblVersion";
		lblVersion.Size = new System.Drawing.Size(276, 20);
		lblVersion.TabIndex = 1;
		lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		btnOK.Location = new System.Drawing.Point(112, 78);
		btnOK.Name = "btnOK";
		btnOK.Size = new System.Drawing.Size(75, 23);
		btnOK.TabIndex = 2;
		btnOK.Text = "تایید";
		btnOK.UseVisualStyleBackColor = true;
		btnOK.Click += (sender, e) => Close();
		base.AcceptButton = btnOK;
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(300, 112);
		base.Controls.Add(lblName);
		base.Controls.Add(lblVersion);
		base.Controls.Add(btnOK);
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmAboutUs";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "درباره ما";
		ResumeLayout(false);
	}
}
