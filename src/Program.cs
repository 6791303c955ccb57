/*
 * Entry point: enables visual styles and runs the main window.
 */
using System;
using System.Windows.Forms;

namespace HideMe {
	static class Program {
		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.Run(new AppForm());
		}
	}
}
