/*
 * Lists the pending invoices from the database, shows the lines of the clicked one and lets the
 * user mark the selected one as failed. Load binds the list and empties the lines grid. Marking
 * calls Load again, so the list is refreshed whether or not the update took.
 */
using System.Data;

namespace GaldaFen;

public class FrmPendingFactors : Form
{
	private System.ComponentModel.IContainer components;

	protected internal System.Windows.Forms.DataGridView dgvPendingFactors;

	protected internal System.Windows.Forms.DataGridView dgvPendingFactorDetails;

	private System.Windows.Forms.Button btnSetFailed;

	private DBInt dBInt = new DBInt("");

	private SPPC.CPConvertor.CodepageConvertor codepageConvertor = new SPPC.CPConvertor.CodepageConvertor();

	public FrmPendingFactors()
	{
		InitializeComponent();
	}

	private void FrmPendingFactors_Load(object sender, EventArgs e)
	{
		dgvPendingFactors.DataSource = dBInt.GetPendingFactors();
		dgvPendingFactorDetails.DataSource = null;
	}

	/// <summary>
	/// Shows the lines of the clicked invoice; its id and fiscal period are the list's fourth and fifth columns.
	/// </summary>
	private void dgvPendingFactors_CellClick(object sender, DataGridViewCellEventArgs e)
	{
		// A click on the column headers gives row -1 and is ignored.
		if (e.RowIndex < 0)
		{
			return;
		}
		DataGridViewRow row = dgvPendingFactors.Rows[e.RowIndex];
		DataTable details = dBInt.GetPendingFactorsDetailsInfo(Convert.ToInt32(row.Cells[3].Value), Convert.ToInt32(row.Cells[4].Value));
		// The merchandise name is stored in the accounting program's code page.
		foreach (DataRow detail in details.Rows)
		{
			// Column 0 of each row is rewritten in place before binding, so the grid shows the
			// converted text.
			detail[0] = codepageConvertor.fromTadbir(detail[0].ToString());
		}
		dgvPendingFactorDetails.DataSource = details;
	}

	private void btnSetFailed_Click(object sender, EventArgs e)
	{
		if (dgvPendingFactors.CurrentRow == null)
		{
			return;
		}
		DataGridViewRow row = dgvPendingFactors.CurrentRow;
		// The first and fourth columns identify the record to change; a false result only brings a
		// message.
		if (!dBInt.UpdatePendingFactorsStatus(row.Cells[0].Value.ToString(), row.Cells[3].Value.ToString(), "Set failed by hand"))
		{
			MessageBox.Show("وضعیت فاکتور تغییر نکرد.", "فاکتورهای در صف", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
		}
		// Reloading also clears the lines grid.
		FrmPendingFactors_Load(null, null);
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
		dgvPendingFactors = new System.Windows.Forms.DataGridView();
		dgvPendingFactorDetails = new System.Windows.Forms.DataGridView();
		btnSetFailed = new System.Windows.Forms.Button();
		((System.ComponentModel.ISupportInitialize)dgvPendingFactors).BeginInit();
		((System.ComponentModel.ISupportInitialize)dgvPendingFactorDetails).BeginInit();
		SuspendLayout();
		dgvPendingFactors.AllowUserToAddRows = false;
		dgvPendingFactors.AllowUserToDeleteRows = false;
		dgvPendingFactors.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
		dgvPendingFactors.Location = new System.Drawing.Point(12, 12);
		dgvPendingFactors.MultiSelect = false;
		dgvPendingFactors.Name = "dgvPendingFactors";
		dgvPendingFactors.ReadOnly = true;
		dgvPendingFactors.RowHeadersVisible = false;
		dgvPendingFactors.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
		dgvPendingFactors.Size = new System.Drawing.Size(776, 200);
		dgvPendingFactors.TabIndex = 0;
		dgvPendingFactors.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(dgvPendingFactors_CellClick);
		dgvPendingFactorDetails.AllowUserToAddRows = false;
		dgvPendingFactorDetails.AllowUserToDeleteRows = false;
		dgvPendingFactorDetails.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
		dgvPendingFactorDetails.Location = new System.Drawing.Point(12, 218);
		dgvPendingFactorDetails.Name = "dgvPendingFactorDetails";
		dgvPendingFactorDetails.ReadOnly = true;
		dgvPendingFactorDetails.RowHeadersVisible = false;
		dgvPendingFactorDetails.Size = new System.Drawing.Size(776, 150);
		dgvPendingFactorDetails.TabIndex = 1;
		btnSetFailed.Location = new System.Drawing.Point(12, 376);
		btnSetFailed.Name = "btnSetFailed";
		btnSetFailed.Size = new System.Drawing.Size(120, 23);
		btnSetFailed.TabIndex = 2;
		btnSetFailed.Text = "ثبت وضعیت خطا";
		btnSetFailed.UseVisualStyleBackColor = true;
		btnSetFailed.Click += new System.EventHandler(btnSetFailed_Click);
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(800, 410);
		base.Controls.Add(dgvPendingFactors);
		base.Controls.Add(dgvPendingFactorDetails);
		base.Controls.Add(btnSetFailed);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmPendingFactors";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "فاکتورهای در صف بیش از چهار روز";
		base.Load += new System.EventHandler(FrmPendingFactors_Load);
		((System.ComponentModel.ISupportInitialize)dgvPendingFactors).EndInit();
		((System.ComponentModel.ISupportInitialize)dgvPendingFactorDetails).EndInit();
		ResumeLayout(false);
		PerformLayout();
	}
}
