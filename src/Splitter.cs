/*
 * Puts the image panel in the top pane and the spreadsheet in the bottom pane. Panel1 client-size
 * changes are forwarded to the panel, and the panel sets scroll positions through this class.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ProView {
	public class Splitter : SplitContainer {

		private MainForm main;
		private ImgPanel panel;
		private Spreadsheet spreadsheet;

		public Splitter( MainForm parent ) {
			main = parent;
			panel = new ImgPanel( this );
			this.Panel1.Controls.Add( panel );
			// No image is set yet, so this only switches Panel1 scrolling off.
			panel.ZoomFit = true;
			this.Panel1.BackColor = Color.FromArgb(48,48,48);

			spreadsheet = new Spreadsheet( main );
			this.Panel2.Controls.Add( spreadsheet );

			this.Dock = DockStyle.Fill;
			this.Orientation = Orientation.Horizontal;

			this.Panel1.ClientSizeChanged += delegate( object sender, EventArgs e ) {
				panel.ViewportChanged();
			};
		}
		public MainForm Main {
			get { return main; }
			set { main = value; }
		}
		public ImgPanel Panel {
			get { return panel; }
			set { panel = value; }
		}
		public Spreadsheet Sheet {
			get { return spreadsheet; }
			set { spreadsheet = value;  }
		}
		/// <summary>
		/// AutoScrollPosition reads negative but is set with positive values. Scrolled to 300
		/// (reads −300), a 20 px drag right gives −20 + 300 = 280.
		/// </summary>
		public void UpdateScrollPosition( int dX, int dY ) {
			Point pt = new Point();
			pt.X = -dX - this.Panel1.AutoScrollPosition.X;
			pt.Y = -dY - this.Panel1.AutoScrollPosition.Y;
			this.Panel1.AutoScrollPosition = pt;
		}
		public void UpdateScrollPosition( Point pt ) {
			this.Panel1.AutoScrollPosition = pt;
		}
	}
}
