using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using Xunit;

namespace ProView {
	/// <summary>
	/// The rules that the jobs rest on: what ImgLoader accepts and how it decodes, the status bar's
	/// sizes, and the sampler ImgPanel draws with at each scale.
	/// </summary>
	public class RuleTests : TestFolder {

		[Fact]
		public void OpenAcceptsOnlyOneBitBlackAndWhite() {
			File.WriteAllText( Path.Combine( dir, "text.tif" ), "not a tiff" );
			Assert.Equal( ImgLoader.TiffError.None, new ImgLoader( Page( "ok.tif", Photometric.MINISBLACK, 200, 200 ) ).Open() );
			Assert.Equal( ImgLoader.TiffError.BppNoSupport, new ImgLoader( Page( "gray.tif", Photometric.MINISBLACK, 200, 200, 8 ) ).Open() );
			Assert.Equal( ImgLoader.TiffError.PhotometricNoSupport, new ImgLoader( Page( "rgb.tif", Photometric.RGB, 200, 200 ) ).Open() );
			Assert.Equal( ImgLoader.TiffError.Unreadable, new ImgLoader( Path.Combine( dir, "text.tif" ) ).Open() );
			Assert.Equal( ImgLoader.TiffError.Unreadable, new ImgLoader( Page( "nores.tif", Photometric.MINISBLACK, 0, 0 ) ).Open() );
		}

		[Fact]
		public void LoadSetsTheBitsOfWhitePixelsForEitherPhotometric() {
			foreach ( Photometric photometric in new[] { Photometric.MINISWHITE, Photometric.MINISBLACK } ) {
				ImgLoader img = new ImgLoader( Page( photometric + ".tif", photometric, 100, 100 ) );
				img.Open();
				img.Load();
				Assert.True( Bit( img, 425, 550 ) );
				Assert.False( Bit( img, 250, 550 ) );
				Assert.True( Bit( img, 10, 10 ) );
				Assert.False( Bit( img, 11, 10 ) );
				img.Unload();
			}
		}

		[Fact]
		public void FileSizeShowsBytesUpToMegabytes() {
			StatusBar status = new StatusBar();
			status.FileSize = 500;
			Assert.Equal( "500B", status.Items[1].Text );
			status.FileSize = 1048576;
			Assert.Equal( "1MB", status.Items[1].Text );
		}

		[Fact]
		public void SamplerIsExactAtFullSizeAndGrayBelowHalf() {
			MainForm f = Shown();
			// Fitted, the scale is below 50%, so the one-pixel checkerboard averages to gray.
			Assert.InRange( DrawnAt( f, 100, 100 ), 1, 254 );

			// A frame smaller than the pane would enlarge past 100%, so the scale stops there.
			Frame( f, 50, 50, 70, 70 );
			Assert.Equal( "100%", f.Status.Items[3].Text );
			for ( int x = 58; x < 62; ++x )
				Assert.Equal( White( x, 60 ) ? 255 : 0, DrawnAt( f, x, 60 ) );
		}

		private static bool Bit( ImgLoader img, int x, int y ) {
			return ( Marshal.ReadByte( img.Bits.Scan0, y * img.Bits.Stride + ( x >> 3 ) ) & ( 0x80 >> ( x & 7 ) ) ) != 0;
		}
	}
}
