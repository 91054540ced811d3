/*
 * Dialog prefilled with the saved user name only; the password box starts empty, so OK stores
 * whatever is typed there, even nothing.
 */
using GaldaFen.Properties;

namespace GaldaFen;

/// <summary>
/// Asks for the database login; OK saves it to the settings.
/// </summary>
public class FrmDataBaseInfo : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.Label lblUser;

	private System.Windows.Forms.Label lblPass;

	private System.Windows.Forms.TextBox txtUser;

	private System.Windows.Forms.TextBox txtPass;

	private System.Windows.Forms.Button btnOK;

	private System.Windows.Forms.Button btnCancel;

	public FrmDataBaseInfo()
	{
		InitializeComponent();
		txtUser.Text = Settings.Default.DataBaseUser;
	}
	private void btnOK_Click(object sender, EventArgs e)
	{
		// The user name is trimmed but the password is kept exactly as typed; Save persists both,
		// and Cancel leaves the settings untouched.
		Settings.Default.DataBaseUser = txtUser.Text.Trim();
		Settings.Default.DataBasePass = txtPass.Text;
		Settings.Default.Save();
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
		lblUser = new System.Windows.Forms.Label();
		lblPass = new System.Windows.Forms.Label();
		txtUser = new System.Windows.Forms.TextBox();
		txtPass = new System.Windows.Forms.TextBox();
		btnOK = new System.Windows.Forms.Button();
		btnCancel = new System.Windows.Forms.Button();
		SuspendLayout();
		lblUser.AutoSize = true;
		lblUser.Location = new System.Drawing.Point(4, 14);
		lblUser.Name = "lblUser";
		lblUser.Size = new System.Drawing.Size(66, 15);
		lblUser.TabIndex = 4;
		lblUser.Text = "نام کاربری:";
		lblPass.AutoSize = true;
		lblPass.Location = new System.Drawing.Point(4, 43);
		lblPass.Name = "lblPass";
		lblPass.Size = new System.Drawing.Size(55, 15);
		lblPass.TabIndex = 5;
		lblPass.Text = "رمز عبور:";
		txtUser.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		txtUser.Location = new System.Drawing.Point(92, 11);
		txtUser.Name = "txtUser";
		txtUser.RightToLeft = System.Windows.Forms.RightToLeft.No;
		txtUser.Size = new System.Drawing.Size(225, 23);
		txtUser.TabIndex = 0;
		txtPass.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		txtPass.Location = new System.Drawing.Point(92, 40);
		txtPass.Name = "txtPass";
		txtPass.PasswordChar = '*';
		txtPass.RightToLeft = System.Windows.Forms.RightToLeft.No;
		txtPass.Size = new System.Drawing.Size(225, 23);
		txtPass.TabIndex = 1;
		btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		btnOK.Location = new System.Drawing.Point(161, 72);
		btnOK.Name = "btnOK";
		btnOK.Size = new System.Drawing.Size(75, 23);
		btnOK.TabIndex = 2;
		btnOK.Text = "تایید";
		btnOK.UseVisualStyleBackColor = true;
		btnOK.Click += new System.EventHandler(btnOK_Click);
		btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		btnCancel.Location = new System.Drawing.Point(242, 72);
		btnCancel.Name = "btnCancel";
		btnCancel.Size = new System.Drawing.Size(75, 23);
		btnCancel.TabIndex = 3;
		btnCancel.Text = "انصراف";
		btnCancel.UseVisualStyleBackColor = true;
		base.AcceptButton = btnOK;
		base.CancelButton = btnCancel;
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(325, 104);
		base.Controls.Add(lblUser);
		base.Controls.Add(lblPass);
		base.Controls.Add(txtUser);
		base.Controls.Add(txtPass);
		base.Controls.Add(btnOK);
		base.Controls.Add(btnCancel);
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmDataBaseInfo";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "اطلاعات ورود به پایگاه داده";
		ResumeLayout(false);
		PerformLayout();
	}
}
