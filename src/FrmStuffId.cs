/*
 * Shows, for each article of a chosen factor, the details that Utils.stuffDetails returns for that
 * article's TaxCode. Loading the form fills the factor-type list from fixed codes and the period
 * list from dBInt. The check button reads the factor's articles through dBInt, looks each one up
 * in turn and binds the combined list to the grid. Every row is stamped with its article's code
 * and name, converted by codepageConvertor.fromTadbir. Cell formatting then tints rows whose
 * identifier column is empty.
 */
using System.Data;
using Newtonsoft.Json;
using SPPC.CPConvertor;
using CaptorModel.model;
using Newtonsoft.Json.Linq;

namespace GaldaFen;

public class FrmStuffId : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.Button btnCheckStuffIds;

	private System.Windows.Forms.Label lblFactorNo;

	protected internal System.Windows.Forms.TextBox txtFactorNo;
	private DBInt dBInt = new DBInt("");
	private System.Windows.Forms.Label lblFactorType;

	private System.Windows.Forms.ComboBox cmbFactorType;

	private System.Windows.Forms.ComboBox cmbFpid;

	private System.Windows.Forms.Label lblFpid;

	private System.Windows.Forms.DataGridView dgvStuffDetails;

	CodepageConvertor codepageConvertor = new CodepageConvertor();

	public FrmStuffId()
	{
		InitializeComponent();
	}

	private void FrmStuffId_Load(object sender, EventArgs e)
	{
		setFactorTypeComboListItem();
		setFactorFPIdComboListItem();
	}

	/// <summary>
	/// Key is the label shown and Value is the int code, so SelectedValue is 1, 3 or 5 and reaches
	/// getFactorArticles as a string.
	/// </summary>
	public void setFactorTypeComboListItem()
	{
		Dictionary<string, int> dictionary = new Dictionary<string, int>();
		dictionary.Add("فروش", 1);
		dictionary.Add("یرگشت از فروش", 3);
		dictionary.Add("خدمات", 5);
		cmbFactorType.DataSource = new BindingSource(dictionary, null);
		cmbFactorType.DisplayMember = "Key";
		cmbFactorType.ValueMember = "Value";
	}
	public void setFactorFPIdComboListItem()
	{
		cmbFpid.DisplayMember = "name";
		cmbFpid.ValueMember = "value";
		cmbFpid.DataSource = dBInt.GetFPIdS();
		// Picks the last period returned. On an empty list the index is -1, which leaves
		// SelectedValue null, and the check button rejects that.
		cmbFpid.SelectedIndex = cmbFpid.Items.Count - 1;
	}
	private async void btnCheckStuffIds_Click(object sender, EventArgs e)
	{
		// The inputs stay locked across the awaits below and are unlocked again both on the
		// validation exit and at the end.
		cmbFactorType.Enabled = cmbFpid.Enabled = (txtFactorNo.Enabled = false);
		if (txtFactorNo.Text.Trim().Length == 0 || cmbFpid.SelectedValue == null)
		{
			// When both values are missing, the period message is the one shown.
			MessageBox.Show(cmbFpid.SelectedValue == null ? "دوره مالی را انتخاب کنید!" : "شماره فاکتور را وارد کنید!", "اعتبار سنجی داده", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
			cmbFactorType.Enabled = cmbFpid.Enabled = (txtFactorNo.Enabled = true);
			return;
		}
		DataTable factorArticles = dBInt.getFactorArticles(txtFactorNo.Text.Trim(),(cmbFactorType.SelectedValue).ToString(),(cmbFpid.SelectedValue).ToString());
		List<StuffDetails> stuffDetailslist = new List<StuffDetails>();
		foreach (DataRow article in factorArticles.Rows)
		{
			List<StuffDetails> stuffDetails = await Utils.stuffDetails(article["TaxCode"].ToString());
			// An article with no results still gets one row carrying only its code and name, so it
			// still appears in the grid.
			if (stuffDetails.Count == 0)
			{
				StuffDetails emptyStuffDetails = new StuffDetails();
				emptyStuffDetails.ArticleMerchandiseCode = codepageConvertor.fromTadbir(article["Code"].ToString());
				emptyStuffDetails.ArticleMerchandiseName = codepageConvertor.fromTadbir(article["Name"].ToString());
				stuffDetails.Add(emptyStuffDetails);
			}
			foreach (StuffDetails stuffDetail in stuffDetails)
			{
				stuffDetail.ArticleMerchandiseCode = codepageConvertor.fromTadbir(article["Code"].ToString());
				stuffDetail.ArticleMerchandiseName = codepageConvertor.fromTadbir(article["Name"].ToString());
				stuffDetailslist.Add(stuffDetail);
			}
		}
		dgvStuffDetails.DataSource = stuffDetailslist;
		cmbFactorType.Enabled = cmbFpid.Enabled = (txtFactorNo.Enabled=true);
	}

	private void dgvStuffDetails_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
	{
		// The column is found by its header text, so renaming that header stops the tinting. White
		// is set explicitly so that a row formatted again with a value loses an earlier red.
		if (dgvStuffDetails.Columns[e.ColumnIndex].HeaderText == "شناسه کالا/خدمت")
		{
			if (e.Value == null)
			{
				dgvStuffDetails.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.PaleVioletRed;
			}
			else
			{
				dgvStuffDetails.Rows[e.RowIndex].DefaultCellStyle.BackColor = System.Drawing.Color.White;
            }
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
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GaldaFen.FrmStuffId));
		btnCheckStuffIds = new System.Windows.Forms.Button();
		lblFactorNo = new System.Windows.Forms.Label();
		txtFactorNo = new System.Windows.Forms.TextBox();
		lblFactorType = new System.Windows.Forms.Label();
		cmbFactorType =  new ComboBox();
		cmbFpid = new System.Windows.Forms.ComboBox();
		lblFpid = new System.Windows.Forms.Label();
		dgvStuffDetails = new System.Windows.Forms.DataGridView();
		((System.ComponentModel.ISupportInitialize)dgvStuffDetails).BeginInit();
		SuspendLayout();
		btnCheckStuffIds.Location = new System.Drawing.Point(652, 27);
		btnCheckStuffIds.Name = "btnCheckStuffIds";
		btnCheckStuffIds.Size = new System.Drawing.Size(73, 23);
		btnCheckStuffIds.TabIndex = 18;
		btnCheckStuffIds.Text = "بررسی";
		btnCheckStuffIds.UseVisualStyleBackColor = true;
		btnCheckStuffIds.Click += new System.EventHandler(btnCheckStuffIds_Click);
		lblFactorNo.AutoSize = true;
		lblFactorNo.Location = new System.Drawing.Point(14, 9);
		lblFactorNo.Name = "lblFactorNo";
		lblFactorNo.Size = new System.Drawing.Size(73, 15);
		lblFactorNo.TabIndex = 20;
		lblFactorNo.Text = "شماره فاکتور:";
		txtFactorNo.Location = new System.Drawing.Point(14, 27);
		txtFactorNo.Name = "txtFactorNo";
		txtFactorNo.Size = new System.Drawing.Size(192, 23);
		txtFactorNo.TabIndex = 19;
		lblFactorType.AutoSize = true;
		lblFactorType.Location = new System.Drawing.Point(228, 9);
		lblFactorType.Name = "lblFactorType";
		lblFactorType.Size = new System.Drawing.Size(40, 15);
		lblFactorType.TabIndex = 22;
		lblFactorType.Text = "فاکتور:";
		cmbFactorType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		cmbFactorType.FormattingEnabled = true;
		cmbFactorType.Location = new System.Drawing.Point(228, 27);
		cmbFactorType.Name = "cmbFactorType";
		cmbFactorType.Size = new System.Drawing.Size(192, 23);
		cmbFactorType.TabIndex = 23;
		cmbFpid.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		cmbFpid.FormattingEnabled = true;
		cmbFpid.ItemHeight = 15;
		cmbFpid.Location = new System.Drawing.Point(438, 27);
		cmbFpid.Name = "cmbFpid";
		cmbFpid.Size = new System.Drawing.Size(192, 23);
		cmbFpid.TabIndex = 101;
		lblFpid.AutoSize = true;
		lblFpid.Location = new System.Drawing.Point(438, 9);
		lblFpid.Name = "lblFpid";
		lblFpid.Size = new System.Drawing.Size(59, 15);
		lblFpid.TabIndex = 102;
		lblFpid.Text = "دوره مالی:";
		dgvStuffDetails.AllowUserToAddRows = false;
		dgvStuffDetails.AllowUserToDeleteRows = false;
		dgvStuffDetails.AllowUserToResizeColumns = false;
		dgvStuffDetails.AllowUserToResizeRows = false;
		dgvStuffDetails.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
		dgvStuffDetails.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
		dgvStuffDetails.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
		dgvStuffDetails.Location = new System.Drawing.Point(12, 66);
		dgvStuffDetails.Name = "dgvStuffDetails";
		dgvStuffDetails.ReadOnly = true;
		dgvStuffDetails.RowHeadersVisible = false;
		dgvStuffDetails.RowTemplate.Height = 25;
		dgvStuffDetails.Size = new System.Drawing.Size(868, 239);
		dgvStuffDetails.TabIndex = 103;
		dgvStuffDetails.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(dgvStuffDetails_CellFormatting);
		// The layout is made for Segoe UI 9, the default font of newer Windows Forms.
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(892, 317);
		base.Controls.Add(dgvStuffDetails);
		base.Controls.Add(lblFpid);
		base.Controls.Add(cmbFpid);
		base.Controls.Add(cmbFactorType);
		base.Controls.Add(lblFactorType);
		base.Controls.Add(btnCheckStuffIds);
		base.Controls.Add(lblFactorNo);
		base.Controls.Add(txtFactorNo);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
		base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmStuffId";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "استعلام شناسه کالا های فاکتور";
		base.Load += new System.EventHandler(FrmStuffId_Load);
		((System.ComponentModel.ISupportInitialize)dgvStuffDetails).EndInit();
		ResumeLayout(false);
		PerformLayout();
	}
}
