using System;
using System.Windows.Forms;

namespace SudarHost
{
	/// <summary>
	/// A modal box that a barcode scanner types into; the scanner ends its text with Enter.
	/// </summary>
	public class ScanInput
	{
		/// <summary>
		/// Returns the scanned text after prefix, or "" when cancelled or empty.
		/// </summary>
		public string CaptureInput(string prefix, string prompt)
		{
			using (Form form = new Form())
			{
				form.Text = prompt;
				form.ClientSize = new System.Drawing.Size(300, 40);
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.StartPosition = FormStartPosition.CenterScreen;
				TextBox scanBox = new TextBox();
				scanBox.SetBounds(10, 10, 280, 20);
				// Zero-sized rather than hidden: Enter and Escape click only a button that can be selected.
				Button ok = new Button { DialogResult = DialogResult.OK, Size = System.Drawing.Size.Empty };
				Button cancel = new Button { DialogResult = DialogResult.Cancel, Size = System.Drawing.Size.Empty };
				form.Controls.AddRange(new Control[] { scanBox, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				if (form.ShowDialog() != DialogResult.OK)
					return "";
				string scan = scanBox.Text.Trim();
				return scan.StartsWith(prefix) ? scan.Substring(prefix.Length) : scan;
			}
		}
	}
}
