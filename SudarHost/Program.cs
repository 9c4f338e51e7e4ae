using System;
using System.Windows.Forms;

// Util and ZebraPrint are internal; the label tests call them as the main window does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace SudarHost
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			// Before any form is made: it sets how the UI thread's exceptions are caught.
			UnhandledExceptionHandler.UnhandledExceptionHandler.Init("SudarHost");
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
