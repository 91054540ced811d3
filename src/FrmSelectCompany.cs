/*
 * Shows a modal dialog listing the rows of a company DataTable, displaying each row's name column
 * and returning its value column. The OK and Cancel buttons close it through their DialogResult,
 * and the caller reads SelectedDB afterwards.
 */
using System.Data;

namespace GaldaFen;

/// <summary>
/// Lets the user pick one company from getDBList's table (name shown, value the database name).
/// </summary>
public class FrmSelectCompany : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.Label lblCompany;

	private System.Windows.Forms.ComboBox cmbCompany;

	private System.Windows.Forms.Button btnOK;

	private System.Windows.Forms.Button btnCancel;

	/// <summary>
	/// This is null when the combo box has no selected item, which is the case when the bound table
	/// is empty.
	/// </summary>
	public string SelectedDB => cmbCompany.SelectedValue?.ToString();

	public FrmSelectCompany(DataTable companies)
	{
		InitializeComponent();
		cmbCompany.DisplayMember = "name";
		cmbCompany.ValueMember = "value";
		cmbCompany.DataSource = companies;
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
		lblCompany = new System.Windows.Forms.Label();
		cmbCompany = new System.Windows.Forms.ComboBox();
		btnOK = new System.Windows.Forms.Button();
		btnCancel = new System.Windows.Forms.Button();
		SuspendLayout();
		lblCompany.AutoSize = true;
		lblCompany.Location = new System.Drawing.Point(4, 14);
		lblCompany.Name = "lblCompany";
		lblCompany.Size = new System.Drawing.Size(40, 15);
		lblCompany.TabIndex = 3;
		lblCompany.Text = "شرکت:";
		cmbCompany.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		cmbCompany.Location = new System.Drawing.Point(92, 11);
		cmbCompany.Name = "cmbCompany";
		cmbCompany.Size = new System.Drawing.Size(225, 23);
		cmbCompany.TabIndex = 0;
		btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		btnOK.Location = new System.Drawing.Point(161, 44);
		btnOK.Name = "btnOK";
		btnOK.Size = new System.Drawing.Size(75, 23);
		btnOK.TabIndex = 1;
		btnOK.Text = "تایید";
		btnOK.UseVisualStyleBackColor = true;
		btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		btnCancel.Location = new System.Drawing.Point(242, 44);
		btnCancel.Name = "btnCancel";
		btnCancel.Size = new System.Drawing.Size(75, 23);
		btnCancel.TabIndex = 2;
		btnCancel.Text = "انصراف";
		btnCancel.UseVisualStyleBackColor = true;
		base.AcceptButton = btnOK;
		base.CancelButton = btnCancel;
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(325, 76);
		base.Controls.Add(lblCompany);
		base.Controls.Add(cmbCompany);
		base.Controls.Add(btnOK);
		base.Controls.Add(btnCancel);
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmSelectCompany";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "انتخاب شرکت";
		ResumeLayout(false);
		PerformLayout();
	}
}
