/*
 * Presets a date range to the newest fiscal period read from the database and exports the sends in
 * that range to an Excel file. Load fills the label and both pickers. The button checks that both
 * dates are set and asks for a path. SaveExport then queries the rows and writes them as one table
 * on a right-to-left sheet, and the row count is reported.
 */
using System.Data;
using System.Globalization;
using ClosedXML.Excel;

namespace GaldaFen;

public class FrmExport : Form
{
	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.Label lblFrom;

	private System.Windows.Forms.Label lblTo;

	private System.Windows.Forms.Label lblFiscalPeriod;

	protected internal PersianDatePicker.DatePicker pdpFrom;

	protected internal PersianDatePicker.DatePicker pdpTo;

	private System.Windows.Forms.Button btnExport;

	private DBInt dBInt = new DBInt("");

	public FrmExport()
	{
		InitializeComponent();
	}

	private void FrmExport_Load(object sender, EventArgs e)
	{
		// The newest fiscal period, as yyyy/MM/dd text printed with fa-IR; it also fills the pickers.
		string[] fiscalPeriod = dBInt.getFiscalPeriodStartEndDate();
		// With no fiscal period found, the label stays empty and the pickers stay unset, so the
		// export asks for dates first.
		if (fiscalPeriod[0] == null)
		{
			return;
		}
		lblFiscalPeriod.Text = "دوره مالی جاری: از " + fiscalPeriod[0] + " تا " + fiscalPeriod[1];
		// Parsing with the culture and pattern that printed the text turns it back into the
		// DateTime the pickers take; ParseExact throws on text of any other shape.
		pdpFrom.GeorgianDate = DateTime.ParseExact(fiscalPeriod[0], "yyyy/MM/dd", new CultureInfo("fa-IR"));
		pdpTo.GeorgianDate = DateTime.ParseExact(fiscalPeriod[1], "yyyy/MM/dd", new CultureInfo("fa-IR"));
	}

	private void btnExport_Click(object sender, EventArgs e)
	{
		if (pdpFrom.GeorgianDate == null || pdpTo.GeorgianDate == null)
		{
			MessageBox.Show("لطفا تاریخ را انتخاب کنید.", "خروجی اکسل", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
			return;
		}
		SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.Filter = "Excel (*.xlsx)|*.xlsx";
		saveFileDialog.FileName = "GaldaFen.xlsx";
		// Cancelling the file dialog writes nothing.
		if (saveFileDialog.ShowDialog() != DialogResult.OK)
		{
			return;
		}
		int rowCount = SaveExport(saveFileDialog.FileName);
		MessageBox.Show(rowCount + " ردیف در فایل ذخیره شد.", "خروجی اکسل", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
	}

	/// <summary>
	/// Writes the sends of the picked range to an .xlsx file and returns the number of rows written.
	/// </summary>
	internal int SaveExport(string fileName)
	{
		// CreatDate is compared with text in the form the queries of DBInt use; the end day is taken whole.
		DataTable dataTable = dBInt.getExportData(pdpFrom.GeorgianDate.Value.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture),
			pdpTo.GeorgianDate.Value.ToString("yyyy-MM-dd 23:59:59", CultureInfo.InvariantCulture));
		using (XLWorkbook workbook = new XLWorkbook())
		{
			IXLWorksheet worksheet = workbook.Worksheets.Add("GaldaFen");
			worksheet.RightToLeft = true;
			// The table starts at A1 with the column names as its header row.
			worksheet.Cell(1, 1).InsertTable(dataTable);
			worksheet.Columns().AdjustToContents();
			workbook.SaveAs(fileName);
		}
		// The header row is not counted: three sends give a four-row sheet and a message of 3.
		return dataTable.Rows.Count;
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
		lblFrom = new System.Windows.Forms.Label();
		lblTo = new System.Windows.Forms.Label();
		lblFiscalPeriod = new System.Windows.Forms.Label();
		pdpFrom = new PersianDatePicker.DatePicker();
		pdpTo = new PersianDatePicker.DatePicker();
		btnExport = new System.Windows.Forms.Button();
		SuspendLayout();
		lblFiscalPeriod.AutoSize = true;
		lblFiscalPeriod.Location = new System.Drawing.Point(12, 9);
		lblFiscalPeriod.Name = "lblFiscalPeriod";
		lblFiscalPeriod.TabIndex = 0;
		lblFrom.AutoSize = true;
		lblFrom.Location = new System.Drawing.Point(12, 40);
		lblFrom.Name = "lblFrom";
		lblFrom.TabIndex = 1;
		lblFrom.Text = "از تاریخ:";
		pdpFrom.Location = new System.Drawing.Point(70, 37);
		pdpFrom.Name = "pdpFrom";
		pdpFrom.Size = new System.Drawing.Size(100, 23);
		pdpFrom.TabIndex = 2;
		lblTo.AutoSize = true;
		lblTo.Location = new System.Drawing.Point(185, 40);
		lblTo.Name = "lblTo";
		lblTo.TabIndex = 3;
		lblTo.Text = "تا تاریخ:";
		pdpTo.Location = new System.Drawing.Point(243, 37);
		pdpTo.Name = "pdpTo";
		pdpTo.Size = new System.Drawing.Size(100, 23);
		pdpTo.TabIndex = 4;
		btnExport.Location = new System.Drawing.Point(243, 72);
		btnExport.Name = "btnExport";
		btnExport.Size = new System.Drawing.Size(100, 23);
		btnExport.TabIndex = 5;
		btnExport.Text = "خروجی اکسل";
		btnExport.UseVisualStyleBackColor = true;
		btnExport.Click += new System.EventHandler(btnExport_Click);
		base.Font = new System.Drawing.Font("Segoe UI", 9f);
		base.AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(355, 107);
		base.Controls.Add(lblFiscalPeriod);
		base.Controls.Add(lblFrom);
		base.Controls.Add(pdpFrom);
		base.Controls.Add(lblTo);
		base.Controls.Add(pdpTo);
		base.Controls.Add(btnExport);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = "FrmExport";
		RightToLeft = System.Windows.Forms.RightToLeft.Yes;
		RightToLeftLayout = true;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "خروجی اکسل ارسال ها";
		base.Load += new System.EventHandler(FrmExport_Load);
		ResumeLayout(false);
		PerformLayout();
	}
}
