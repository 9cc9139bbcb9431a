/*
 * Runs a MainForm on an STA thread until it closes.
 */
using System;
using System.Windows.Forms;

namespace ProView {
	public static class Program {
		[STAThread]
		public static void Main() {
			Application.Run( new MainForm() );
		}
	}
}
