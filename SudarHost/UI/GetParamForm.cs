/*
 * A fixed-size dialog with one text box and OK and Cancel buttons; the caller shows it, checks
 * DialogResult, and on OK reads the trimmed text from returnValue.
 */
using System;
using System.Windows.Forms;

namespace SudarHost.UI
{
	/// <summary>
	/// Asks for one value, e.g. the serial of a label to reprint.
	/// </summary>
	public class GetParamForm : Form
	{
		public string returnValue = "";
		TextBox valueBox = new TextBox();

		public GetParamForm()
		{
			Text = "Serial number";
			ClientSize = new System.Drawing.Size(260, 70);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			valueBox.SetBounds(10, 10, 240, 20);
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			ok.SetBounds(94, 38, 75, 24);
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			cancel.SetBounds(175, 38, 75, 24);
			Controls.AddRange(new Control[] { valueBox, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
			// Only an OK click, or Enter through AcceptButton, copies the text, so after Cancel or
			// Escape returnValue keeps its empty string.
			ok.Click += delegate { returnValue = valueBox.Text.Trim(); };
		}
	}
}
