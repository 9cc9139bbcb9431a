/*
 * Drives a real MainForm through each user job: adding files, viewing one, framing a zoom,
 * right-dragging and renaming, then checks the sheet, status labels, disk and drawn buffer. Each
 * test gets a fresh form and temporary folder from TestFolder and writes its pages with Page.
 * Application.DoEvents runs after showing an image so layout and painting finish before pixels are
 * read. Keys reach the sheet by invoking the protected ProcessCmdKey through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BitMiracle.LibTiff.Classic;
using Xunit;

namespace ProView {
	/// <summary>
	/// One test for each thing a user does with ProView, through the real MainForm.
	/// </summary>
	public class JobTests : TestFolder {

		[Fact]
		public void StartShowsTheJoinedWindow() {
			MainForm f = Form();
			Assert.Equal( "ProView v0.1a", f.Text );
			// The image pane sits in the splitter's first panel, the sheet in its second, and the
			// status bar below both.
			Assert.Same( f.Splitter.Panel1, f.Panel.Parent );
			Assert.Same( f.Splitter.Panel2, f.Sheet.Parent );
			Assert.True( f.Status.Top >= f.Splitter.Bottom );
			Assert.Equal( 4, f.Status.Items.Count );
			// All four status labels stay hidden until an image is shown.
			foreach ( ToolStripItem label in f.Status.Items )
				Assert.False( label.Available );
		}

		[Fact]
		public void AddImageMakesOneRowAFile() {
			MainForm f = Form();
			string a = Page( "a.tif", Photometric.MINISWHITE, 100, 100 );
			string b = Page( "b.tif", Photometric.MINISBLACK, 170, 100 );
			f.AddImage( a );
			f.AddImage( b );
			Assert.Equal( 2, f.Sheet.Rows.Count );
			// Size is in inches: a.tif gives 850/100 by 1100/100, or 8.5×11. b.tif at 170 by 100
			// dpi gives 850/170 = 5 by 11. An unset New File Name reads as an empty string.
			Assert.Equal( new object[] { 1, "8.5×11", "a.tif", "" }, Row( f, 0 ) );
			Assert.Equal( new object[] { 2, "5×11", "b.tif", "" }, Row( f, 1 ) );
			// The reference column holds each row's ImgLoader.
			Assert.Equal( b, ( (ImgLoader)f.Sheet["reference", 1].Value ).FullPath );
		}

		[Fact]
		public void ViewShowsTheRowAndItsFactsAndEnterShowsTheNext() {
			MainForm f = Form();
			f.AddImage( Page( "a.tif", Photometric.MINISWHITE, 100, 100 ) );
			f.AddImage( Page( "b.tif", Photometric.MINISBLACK, 300, 150 ) );
			f.SetCurrentImage( (ImgLoader)f.Sheet["reference", 0].Value );
			Application.DoEvents();
			// Equal x and y resolutions show as one dpi value, unequal ones as 300x150.
			Assert.Equal( new[] { "a.tif", "115.13KB", "100 dpi", Percent( f ) }, Labels( f ) );
			// In a MINISWHITE file, white is stored as clear bits, yet it still draws as 255.
			Assert.Equal( 255, DrawnAt( f, 425, 550 ) );
			Assert.Equal( 0, DrawnAt( f, 250, 550 ) );

			// A file added while a.tif is shown must not keep a.tif from being unloaded.
			f.AddImage( Page( "c.tif", Photometric.MINISBLACK, 100, 100 ) );
			f.Sheet.CurrentCell = f.Sheet[0, 0];
			// Enter on row 0 moves the view to the next row, b.tif.
			typeof( Control ).GetMethod( "ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( f.Sheet, new object[] { new Message(), Keys.Return } );
			Assert.Equal( new[] { "b.tif", "115.13KB", "300x150 dpi", Percent( f ) }, Labels( f ) );
			// Null Bits means a.tif was unloaded once b.tif was shown.
			Assert.Null( ( (ImgLoader)f.Sheet["reference", 0].Value ).Bits );
		}

		[Fact]
		public void ZoomFillsThePaneWithTheFrameAndFitShowsAllAgain() {
			MainForm f = Shown();
			Frame( f, 300, 400, 550, 700 );
			// The drawn buffer covers only the part of the panel visible in the pane.
			Panel1Filled( f );
			Assert.Equal( 255, DrawnAt( f, 425, 550 ) );
			Assert.Equal( 0, DrawnAt( f, 250, 550 ) );

			f.Panel.ZoomFit = true;
			Assert.Equal( f.Panel.Size, Drawn( f ).Size );
			Assert.True( f.Panel.Height <= f.Splitter.Panel1.ClientSize.Height );
			Assert.Equal( 255, DrawnAt( f, 425, 550 ) );
			// The point (250, 800) lies below the white block, so it is black.
			Assert.Equal( 0, DrawnAt( f, 250, 800 ) );
		}

		[Fact]
		public void RightDragMovesTheViewAgainstTheDrag() {
			MainForm f = Shown();
			Frame( f, 300, 400, 550, 700 );
			int top = -f.Splitter.Panel1.AutoScrollPosition.Y;
			Mouse( f.Panel, "OnMouseDown", MouseButtons.Right, 100, top + 100 );
			Mouse( f.Panel, "OnMouseMove", MouseButtons.Right, 100, top + 60 );
			Mouse( f.Panel, "OnMouseUp", MouseButtons.Right, 100, top + 60 );
			// Moving the mouse up 40 pixels scrolls the view down 40, against the drag.
			Assert.Equal( top + 40, -f.Splitter.Panel1.AutoScrollPosition.Y );
			Panel1Filled( f );
			Assert.Equal( 255, DrawnAt( f, 425, 690 ) );
			Assert.Equal( 0, DrawnAt( f, 425, 720 ) );
		}

		[Fact]
		public void RenameFilesRenamesFilledRowsOnDisk() {
			MainForm f = Form();
			string[] names = { "plain", "in/valid", "taken", "", "same" };
			foreach ( string file in new[] { "f0.tif", "f1.tif", "f2.tif", "f3.tif", "same.tif" } )
				f.AddImage( Page( file, Photometric.MINISWHITE, 100, 100, 1, 8, 8 ) );
			File.Copy( Path.Combine( dir, "f0.tif" ), Path.Combine( dir, "taken.tif" ) );
			for ( int i = 0; i < names.Length; ++i )
				f.Sheet["New File Name", i].Value = names[i];

			f.Sheet.RenameFiles();

			// The slash is dropped, the name taken by taken.tif gets " (2)", and an empty name
			// keeps the file as it is.
			string[] files = { "plain.tif", "invalid.tif", "taken (2).tif", "f3.tif", "same.tif" };
			for ( int i = 0; i < files.Length; ++i ) {
				Assert.Equal( files[i], f.Sheet["File", i].Value );
				Assert.True( File.Exists( Path.Combine( dir, files[i] ) ), files[i] );
			}
			// Renamed rows clear their New File Name. The row whose new name equals its current
			// one keeps it.
			Assert.Equal( new[] { "", "", "", "", "same" }, new[] { 0, 1, 2, 3, 4 }.Select( i => f.Sheet["New File Name", i].Value.ToString() ) );
			// There are six files: the five renamed pages plus the taken.tif copy.
			Assert.Equal( 6, Directory.GetFiles( dir ).Length );
		}

		private static void Panel1Filled( MainForm f ) {
			Size view = f.Splitter.Panel1.ClientSize;
			Assert.Equal( new Size( Math.Min( f.Panel.Width, view.Width ), Math.Min( f.Panel.Height, view.Height ) ), Drawn( f ).Size );
		}
		private static object[] Row( MainForm f, int r ) {
			return new[] { f.Sheet["#", r].Value, f.Sheet["Size", r].Value, f.Sheet["File", r].Value, f.Sheet["New File Name", r].Value.ToString() };
		}
		private static string[] Labels( MainForm f ) {
			string[] texts = new string[4];
			for ( int i = 0; i < 4; ++i ) {
				Assert.True( f.Status.Items[i].Available );
				texts[i] = f.Status.Items[i].Text;
			}
			return texts;
		}
		private static string Percent( MainForm f ) {
			Size view = f.Splitter.Panel1.ClientSize;
			// This is the fit scale rounded to one decimal. For example, a 400×500 pane gives
			// min(400/850, 500/1100) = 0.4545, so "45.5%".
			return Math.Round( Math.Min( (float)view.Width / W, (float)view.Height / H ) * 100.0f, 1 ) + "%";
		}
	}
}
