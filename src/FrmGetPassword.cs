/*
 * Modal password prompt whose caption the caller passes in; after ShowDialog the caller reads
 * txtMCPassword, and OK or Enter closes it with DialogResult.OK.
 */
namespace GaldaFen;

public class FrmGetPassword : Form
{
	private System.ComponentModel.IContainer components;

	protected internal System.Windows.Forms.TextBox txtMCPassword;

	private System.Windows.Forms.Label lblMCPassword;

	private System.Windows.Forms.Button btnOK;

	public FrmGetPassword(string title)
	{
		InitializeComponent();
		Text = title;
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
		lblMCPassword = new System.Windows.Forms.Label();
		btnOK = new System.Windows.Forms.Button();
		txtMCPassword = new System.Windows.Forms.TextBox();
		SuspendLayout();
		lblMCPassword.AutoSize = true;
		lblMCPassword.Location = new System.Drawing.Point(4, 11);
		lblMCPassword.Name = "lblMCPassword";
		lblMCPassword.Size = new System.Drawing.Size(55, 15);
		lblMCPassword.TabIndex = 7;
		lblMCPassword.Text = "رمز عبور:";
		btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		btnOK.Location = new System.Drawing.Point(242, 40);
		btnOK.Name = "btnOK";
		btnOK.Size = new System.Drawing.Size(75, 23);
		btnOK.TabIndex = 6;
		btnOK.Text = "تایید";
		btnOK.UseVisualStyleBackColor = true;
		txtMCPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		txtMCPassword.Location = new System.Drawing.Point(92, 11);
		txtMCPassword.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
		txtMCPassword.Name = "txtMCPassword";
		txtMCPassword.PasswordChar = '*';
		txtMCPassword.Size = new System.Drawing.Size(225, 23);
		txtMCPassword.TabIndex = 1;
		base.AcceptButton = btnOK;
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(325, 74);
		base.Controls.Add(txtMCPassword);
		base.Controls.Add(lblMCPassword);
		base.Controls.Add(btnOK);
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmGetPassword";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		ResumeLayout(false);
		PerformLayout();
	}
}
