/*
 * Toolbar handlers of the main form. One searches the loaded headers by invoice number, two toggle
 * whether the irtaxid and ins columns of the header grid can be edited, and the others open the
 * key check, export and pending-invoice dialogs modally.
 */
namespace GaldaFen;

public partial class FrmGaldaFen : Form
{
    private void toolStripButtonSearch_Click(object sender, EventArgs e)
    {
        FrmSearch frmSearch = new FrmSearch();
        if (frmSearch.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        // Matched exactly, after trimming the input, against the FactorNo text shown in the grid;
        // the first match wins.
        string factorNo = frmSearch.txtSearch.Text.Trim();
        // With no file loaded, the search falls straight through to the not-found message.
        if (headers != null)
        {
            foreach (DataGridViewRow row in dataGridViewHeaders.Rows)
            {
                if (row.Cells["FactorNo"].Value?.ToString() == factorNo)
                {
                    dataGridViewHeaders.ClearSelection();
                    // Making the cell current also scrolls the grid to the found row.
                    dataGridViewHeaders.CurrentCell = row.Cells["FactorNo"];
                    row.Selected = true;
                    // Reusing the click handler shows the found invoice's lines; the handler reads
                    // only the row index.
                    dataGridViewHeaders_CellClick(null, new DataGridViewCellEventArgs(0, row.Index));
                    return;
                }
            }
        }
        MessageBox.Show("فاکتوری با شماره " + factorNo + " در فهرست فاکتورهای خوانده شده نیست.", "جستجو", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    private void toolStripButtonVerifyKeys_Click(object sender, EventArgs e)
    {
        new FrmVerifyKeys().ShowDialog();
    }

    private void toolStripButtonEditIrTaxId_Click(object sender, EventArgs e)
    {
        EditableIrTaxId = !EditableIrTaxId;
        toolStripButtonEditIrTaxId.Checked = EditableIrTaxId;
        // Mono keeps every cell of a read-only column read-only, so the column opens here with its
        // cells locked; repainting runs CellFormatting, which opens the cells that may change.
        dataGridViewHeaders.Columns["irtaxid"].ReadOnly = !EditableIrTaxId;
        foreach (DataGridViewRow row in dataGridViewHeaders.Rows)
        {
            row.Cells["irtaxid"].ReadOnly = true;
        }
        dataGridViewHeaders.Refresh();
    }

    private void toolStripButtonEditIns_Click(object sender, EventArgs e)
    {
        EditableIns = !EditableIns;
        toolStripButtonEditIns.Checked = EditableIns;
        // Unlike irtaxid, ins opens or closes as a whole column.
        dataGridViewHeaders.Columns["ins"].ReadOnly = !EditableIns;
        dataGridViewHeaders.Refresh();
    }

    private void toolStripButtonExport_Click(object sender, EventArgs e)
    {
        new FrmExport().ShowDialog();
    }

    private void toolStripButtonPendingFactors_Click(object sender, EventArgs e)
    {
        new FrmPendingFactors().ShowDialog();
    }
}
