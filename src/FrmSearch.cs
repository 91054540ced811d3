/*
 * Dialog that collects a factor number in txtSearch, which is left protected internal so other
 * code can read it. Pressing Enter in the box clicks btnShow, and btnShow's DialogResult of OK
 * closes the form.
 */
namespace GaldaFen;

public class FrmSearch : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.Label lblFactorNo;

	private System.Windows.Forms.Button btnShow;

	protected internal System.Windows.Forms.TextBox txtSearch;
	public FrmSearch()
	{
		InitializeComponent();
	}
	private void btnShow_Click(object sender, EventArgs e)
	{
	}
	private void btnShow_Click_1(object sender, EventArgs e)
	{
	}
	private void txtSearch_KeyDown(object sender, KeyEventArgs e)
	{
	}
	/// <summary>
	/// PerformClick makes Enter act like a mouse click on btnShow, so the form also closes with OK.
	/// </summary>
	private void txtSearch_KeyDown_1(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Return)
		{
			btnShow.PerformClick();
		}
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
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GaldaFen.FrmSearch));
		lblFactorNo = new System.Windows.Forms.Label();
		btnShow = new System.Windows.Forms.Button();
		txtSearch = new System.Windows.Forms.TextBox();
		SuspendLayout();
		lblFactorNo.AutoSize = true;
		lblFactorNo.Location = new System.Drawing.Point(4, 11);
		lblFactorNo.Name = "lblFactorNo";
		lblFactorNo.Size = new System.Drawing.Size(73, 15);
		lblFactorNo.TabIndex = 7;
		lblFactorNo.Text = "شماره فاکتور:";
		btnShow.DialogResult = System.Windows.Forms.DialogResult.OK;
		btnShow.Location = new System.Drawing.Point(242, 40);
		btnShow.Name = "btnShow";
		btnShow.Size = new System.Drawing.Size(75, 23);
		btnShow.TabIndex = 6;
		btnShow.Text = "جستجو";
		btnShow.UseVisualStyleBackColor = true;
		btnShow.Click += new System.EventHandler(btnShow_Click_1);
		txtSearch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		txtSearch.Location = new System.Drawing.Point(92, 11);
		txtSearch.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
		txtSearch.Name = "txtSearch";
		txtSearch.Size = new System.Drawing.Size(225, 23);
		txtSearch.TabIndex = 1;
		txtSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(txtSearch_KeyDown_1);
		// The layout is made for Segoe UI 9, the default font of newer Windows Forms.
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(325, 74);
		base.Controls.Add(txtSearch);
		base.Controls.Add(lblFactorNo);
		base.Controls.Add(btnShow);
		base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
		base.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmSearch";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "جستجو براساس شماره فاکتور";
		ResumeLayout(false);
		PerformLayout();
	}
}
