/*
 * Builds a fixed-size window by hand and routes every button through Run. Run greys out the other
 * buttons, shows a status line and turns any exception into an error box. Actions share the
 * connected Sudar, the file list read from it and the cancel flag. Long device operations get
 * Progress as their callback: it moves the bar, pumps window messages so Cancel can be clicked,
 * and hands the flag back so the operation can stop. Connect must come before the file, status,
 * test sequence and product label actions; without it they only set a status message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LibUsbDotNet.Main;

using TestSubResult = BubbleApiLib.bubbleApi.TestSubResult;

namespace SudarHost
{
	/// <summary>
	/// The main window: connects a recorder, lists, offloads, deletes and decodes its files, formats
	/// its card, runs a production test sequence and prints labels.
	/// </summary>
	public class MainForm : Form
	{
		DspBootloader bootloader = new DspBootloader();
		Sudar sudar;
		/// <summary>
		/// Kept in step with deviceBox: item i of the box is devices[i], so a new list is always
		/// followed by refilling the box.
		/// </summary>
		List<UsbRegistry> devices = new List<UsbRegistry>();
		/// <summary>
		/// Parallel to the fileBox items. ReadFiles fills both in the same order and Connect clears
		/// both, so a list index picks the matching file.
		/// </summary>
		List<SudarFile> files = new List<SudarFile>();
		/// <summary>
		/// Every button made by AddButton, so Run can switch them all off and on; cancelButton is
		/// placed directly and is not in this list.
		/// </summary>
		List<Button> buttons = new List<Button>();
		/// <summary>
		/// Set by the Cancel button, cleared at the start of each Run and returned by Progress, so
		/// an operation stops only if Cancel was clicked during it.
		/// </summary>
		bool cancel;

		ComboBox deviceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		Label infoLabel = new Label();
		BetterGroupBox timeBox = new BetterGroupBox { Text = "Times" };
		Label usedLabel = new Label();
		ListBox fileBox = new ListBox();
		TextBox folderBox = new TextBox { Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
		ListBox resultBox = new ListBox();
		TextBox countBox = new TextBox { Text = "1" };
		ComboBox modelBox = new ComboBox { Text = "HP2" };
		ProgressBar progressBar = new ProgressBar();
		Button cancelButton = new Button { Text = "Cancel", Enabled = false };
		Label statusLabel = new Label { BorderStyle = BorderStyle.Fixed3D };

		public MainForm()
		{
			Text = "SudarHost";
			ClientSize = new System.Drawing.Size(640, 520);
			FormBorderStyle = FormBorderStyle.FixedSingle;

			Place(this, deviceBox, 10, 10, 220, 24);
			AddButton(this, "Refresh", 240, 9, 70, ListDevices);
			AddButton(this, "Connect", 315, 9, 70, Connect);
			AddButton(this, "Status", 390, 9, 70, ShowStatus);
			Place(this, infoLabel, 10, 40, 620, 36);

			Place(this, timeBox, 10, 80, 150, 44);
			Place(timeBox, new BetterRadioButton { Text = "Local", Index = 0, Checked = true }, 8, 16, 60, 22);
			Place(timeBox, new BetterRadioButton { Text = "UTC", Index = 1 }, 75, 16, 60, 22);
			AddButton(this, "Read files", 170, 92, 80, ReadFiles);
			AddButton(this, "Download", 255, 92, 80, Download);
			AddButton(this, "Delete", 340, 92, 70, Delete);
			AddButton(this, "Format card", 415, 92, 90, Format);
			Place(this, usedLabel, 515, 96, 120, 20);
			Place(this, fileBox, 10, 130, 400, 150);
			Place(this, new Label { Text = "Download folder" }, 420, 130, 210, 18);
			Place(this, folderBox, 420, 150, 180, 22);
			AddButton(this, "...", 605, 149, 25, PickFolder);
			AddButton(this, "Decode file...", 420, 185, 210, Decode);
			AddButton(this, "Run test sequence...", 420, 220, 210, RunSequence);
			Place(this, resultBox, 10, 290, 620, 100);

			GroupBox labelBox = new GroupBox { Text = "Labels (printer " + Properties.Settings.Default.ZebraPrinterName + ")" };
			Place(this, labelBox, 10, 395, 620, 75);
			Place(labelBox, new Label { Text = "Count" }, 8, 20, 45, 20);
			Place(labelBox, countBox, 55, 18, 40, 22);
			AddButton(labelBox, "New HP labels", 100, 16, 110, NewHpLabels);
			AddButton(labelBox, "Reprint HP label", 215, 16, 120, () => { Util.ReprintHpLabel(); SetStatus(""); });
			AddButton(labelBox, "Product label", 340, 16, 110, ProductLabel);
			Place(labelBox, new Label { Text = "Cabled model" }, 8, 48, 85, 20);
			modelBox.Items.Add("HP2");
			Place(labelBox, modelBox, 95, 45, 80, 22);
			AddButton(labelBox, "New cabled labels", 180, 44, 125, NewCabledLabels);
			AddButton(labelBox, "Reprint cabled label", 310, 44, 140, () => { Util.CreateNewCabledHpLabel(modelBox.Text, 0, true); SetStatus(""); });

			Place(this, progressBar, 10, 478, 540, 16);
			Place(this, cancelButton, 555, 474, 75, 24);
			cancelButton.Click += delegate { cancel = true; };
			Place(this, statusLabel, 10, 498, 620, 20);

			// Init runs before the first device listing and outside Run, so only a failure in the
			// listing is reported through the status line and error box.
			Load += delegate
			{
				bootloader.Init();
				Run("Listing recorders", ListDevices);
			};
			// Does nothing when no recorder was ever connected or the link is already closed.
			FormClosed += delegate { if (sudar != null && sudar.IsConnected) sudar.Close(); };
		}

		static void Place(Control parent, Control c, int x, int y, int w, int h)
		{
			c.SetBounds(x, y, w, h);
			parent.Controls.Add(c);
		}

		/// <summary>
		/// Each button runs its action through Run under its caption with trailing dots removed.
		/// 'Decode file...' reports 'Decode file...' once, not 'Decode file......', and the '...'
		/// button's name becomes empty.
		/// </summary>
		void AddButton(Control parent, string text, int x, int y, int w, Action action)
		{
			Button b = new Button { Text = text };
			Place(parent, b, x, y, w, 24);
			b.Click += delegate { Run(text.TrimEnd('.'), action); };
			buttons.Add(b);
		}

		/// <summary>
		/// Runs one action with the other buttons off, so only Cancel can be clicked while the
		/// progress callback lets the window repaint; a failure ends in the status line and a box.
		/// </summary>
		void Run(string what, Action action)
		{
			cancel = false;
			buttons.ForEach(b => b.Enabled = false);
			cancelButton.Enabled = true;
			SetStatus(what + "...");
			try
			{
				action();
			}
			catch (Exception ex)
			{
				SetStatus(what + " failed: " + ex.Message);
				MessageBox.Show(ex.Message, what, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// Runs even after a failure, so the window never stays locked, and the bar goes
				// back to zero wherever the action stopped.
				buttons.ForEach(b => b.Enabled = true);
				cancelButton.Enabled = false;
				progressBar.Value = 0;
			}
		}

		void SetStatus(string text)
		{
			statusLabel.Text = text;
			// Refresh repaints at once, since the message loop may not run again until a long
			// action ends.
			statusLabel.Refresh();
		}

		bool Progress(string status, int percentComplete)
		{
			// Clamped because the bar's default range is 0 to 100 and a value outside it throws;
			// e.g. 120 shows as 100 and -5 as 0. An empty status leaves the current text in place.
			progressBar.Value = Math.Max(0, Math.Min(100, percentComplete));
			if (status != "")
				SetStatus(status);
			// DoEvents processes pending clicks and paints; with the other buttons disabled,
			// Cancel is the only click that can do anything.
			Application.DoEvents();
			return cancel;
		}

		/// <summary>
		/// Shows the reason only when refusing and passes the test result through, so one condition
		/// both stops an action and explains why.
		/// </summary>
		bool Refused(bool refuse, string why)
		{
			if (refuse)
				SetStatus(why);
			return refuse;
		}

		bool NotConnected()
		{
			return Refused(sudar == null || !sudar.IsConnected, "Connect a recorder first");
		}

		SudarFile SelectedFile()
		{
			if (NotConnected() || Refused(fileBox.SelectedIndex < 0, "Select a file first"))
				return null;
			return files[fileBox.SelectedIndex];
		}

		int Count()
		{
			int count;
			// Returns 0 for text that is not a whole number or not above zero, e.g. 'abc' or '-3',
			// and callers treat 0 as refused.
			return Refused(!int.TryParse(countBox.Text, out count) || count <= 0, "Enter a label count above 0") ? 0 : count;
		}

		void ListDevices()
		{
			devices = SudarUsbIO.GetDeviceList();
			deviceBox.Items.Clear();
			for (int i = 0; i < devices.Count; i++)
				deviceBox.Items.Add(string.Format("Recorder {0}", i + 1));
			if (devices.Count > 0)
				deviceBox.SelectedIndex = 0;
			SetStatus(string.Format("{0} recorder(s) found", devices.Count));
		}

		void Connect()
		{
			if (Refused(deviceBox.SelectedIndex < 0, "No recorder to connect"))
				return;
			if (sudar != null && sudar.IsConnected)
				sudar.Close();
			files.Clear();
			fileBox.Items.Clear();
			sudar = new Sudar();
			sudar.Open(devices[deviceBox.SelectedIndex]);
			ShowInfo();
			SetStatus("Connected");
		}

		void ShowStatus()
		{
			if (NotConnected())
				return;
			sudar.GetStatus();
			ShowInfo();
			SetStatus("Status read");
		}

		void ShowInfo()
		{
			// Raw status values are scaled for display: temperature 2350 shows as 23.50 C and
			// battery 3700 as 3.70 V.
			infoLabel.Text = string.Format("{0}  serial {1}  hw {2}  firmware {3}  msp {4}  card {5} GB\n" +
				"time {6}  temperature {7:0.00} C  battery {8:0.00} V  ext battery {9:0.00} V  power {10}",
				sudar.modelName, sudar.SerialNumber, sudar.HwSerial, sudar.FirmwareVersion, sudar.MspSwVer, sudar.FsParams.CapacityGB,
				sudar.Time, sudar.LastStatusPacket.temperature / 100.0, sudar.LastStatusPacket.battVoltage / 1000.0,
				sudar.LastStatusPacket.extBattVoltage / 1000.0, sudar.LastStatusPacket.powerDraw);
		}

		void ReadFiles()
		{
			if (NotConnected())
				return;
			// The last argument is true when the UTC radio button, Index 1, is chosen.
			files = SudarFile.GetFileList(sudar, Progress, false, timeBox.SelectedRadioButtonIndex == 1);
			fileBox.Items.Clear();
			foreach (SudarFile f in files)
				fileBox.Items.Add(string.Format("{0}   {1}   {2} blocks", f.description, f.date, f.blocks));
			usedLabel.Text = string.Format("{0}% used", sudar.PercentFileSystemUsed);
			SetStatus(string.Format("{0} file(s)", files.Count));
		}

		void Download()
		{
			SudarFile f = SelectedFile();
			if (f == null || Refused(!Directory.Exists(folderBox.Text), "No such folder: " + folderBox.Text))
				return;
			// Saved as the description plus .bin in the chosen folder, which matches the Decode
			// dialog's default filter.
			string fileName = Path.Combine(folderBox.Text, f.description + ".bin");
			SudarProcessResult r = f.Download(fileName, sudar, Progress);
			SetStatus(r.result == SudarProcessResult.resultEnum.prSuccess ? "Downloaded to " + fileName : r.result + " " + r.message);
		}

		void Delete()
		{
			SudarFile f = SelectedFile();
			if (f == null || Refused(MessageBox.Show("Delete " + f.description + "?", "Delete", MessageBoxButtons.YesNo) != DialogResult.Yes, "Not deleted"))
				return;
			f.Delete(sudar);
			// Re-reads the list so fileBox indexes again match the recorder's files.
			ReadFiles();
		}

		void Format()
		{
			if (NotConnected() || Refused(MessageBox.Show("Erase every file on the card?", "Format card", MessageBoxButtons.YesNo) != DialogResult.Yes, "Not formatted"))
				return;
			SudarFile.FormatFS(sudar, Progress);
			ReadFiles();
			// The flag is still set if Cancel was clicked during the format or during the re-read
			// after it, and the status then says so.
			if (cancel)
				SetStatus("Format cancelled");
		}

		void PickFolder()
		{
			FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = folderBox.Text };
			if (d.ShowDialog() == DialogResult.OK)
				folderBox.Text = d.SelectedPath;
			SetStatus("");
		}

		void Decode()
		{
			OpenFileDialog d = new OpenFileDialog { InitialDirectory = folderBox.Text, Filter = "Offloaded files (*.bin)|*.bin|All files|*.*" };
			if (d.ShowDialog() != DialogResult.OK)
			{
				SetStatus("No file chosen");
				return;
			}
			// Works on a local file only, so no recorder needs to be connected.
			SudarProcessResult r = SudarDataProc.SudarFileDecoder.Decode(d.FileName);
			SetStatus(r.result == SudarProcessResult.resultEnum.prSuccess ? "Decoded " + d.FileName : r.result + " " + r.message);
		}

		void RunSequence()
		{
			if (NotConnected())
				return;
			OpenFileDialog d = new OpenFileDialog { InitialDirectory = Path.GetDirectoryName(Application.ExecutablePath), Filter = "Test sequences (*.txt)|*.txt|All files|*.*" };
			if (d.ShowDialog() != DialogResult.OK)
			{
				SetStatus("No file chosen");
				return;
			}
			resultBox.Items.Clear();
			// SetStatus receives each step's messages, and Progress lets Cancel stop the sequence,
			// which then ends in Run's error box.
			List<TestSubResult> results = new ProdTestSequence(d.FileName).Run(sudar, SetStatus, Progress);
			foreach (TestSubResult r in results)
				resultBox.Items.Add(string.Format("{0}: {1} ({2} .. {3}) {4}", r.name, r.testValue, r.lowLimit, r.highLimit, r.testResult ? "pass" : "FAIL"));
			// A step may have given the recorder a new serial or firmware.
			ShowInfo();
			// Reaching here means no step threw; e.g. 5 results with one false gives '5 step(s)
			// run, some failed, results posted'.
			SetStatus(string.Format("{0} step(s) run, {1}, results posted", results.Count, results.TrueForAll(r => r.testResult) ? "all passed" : "some failed"));
		}

		void NewHpLabels()
		{
			int count = Count();
			if (count == 0)
				return;
			Util.CreateNewHpLabels(count);
			SetStatus(string.Format("{0} hydrophone label(s) printed", count));
		}

		void NewCabledLabels()
		{
			int count = Count();
			// A valid count and a non-blank model are both required; the model is trimmed before
			// printing.
			if (count == 0 || Refused(modelBox.Text.Trim() == "", "Enter the cabled hydrophone model"))
				return;
			Util.CreateNewCabledHpLabel(modelBox.Text.Trim(), count, false);
			SetStatus(string.Format("{0} cabled hydrophone label(s) printed", count));
		}

		void ProductLabel()
		{
			if (NotConnected())
				return;
			ZebraPrint.PrintProductLabel(sudar.modelName, sudar.SerialNumber);
			SetStatus("Product label printed for " + sudar.SerialNumber);
		}
	}
}
