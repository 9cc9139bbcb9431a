/*
 * Reads a 1-bit-per-sample TIFF with LibTiff.Net in two stages. Open checks the tags and records
 * width, height, resolution and whether 0 means white. Load then copies every scanline into a 1bpp
 * indexed Bitmap. After Load the bitmap stays locked read-only, and Bits hands that BitmapData out
 * for direct pixel reads until Unload releases the lock and disposes the bitmap. Load depends on
 * the fields Open filled, and the file is reopened in each stage rather than kept open.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

using BitMiracle.LibTiff.Classic;

namespace ProView {
	public class ImgLoader {

		/// <summary>
		/// Result of Open; anything but None means the image was rejected and the size and
		/// resolution fields may be only partly set.
		/// </summary>
		public enum TiffError {
			None,
			Unreadable,
			BppNoSupport,
			SppNoSupport,
			PhotometricNoSupport
		}
		private string file;
		private int w, h;
		private bool minIsWhite;
		private float xRes, yRes;
		private string make, model, software;
		private Bitmap bmp;
		private BitmapData bmd;

		public BitmapData Bits {
			get { return bmd; }
		}
		public long FileSize {
			get { return new FileInfo( file ).Length; }
		}
		public string FileName {
			get { return Path.GetFileName(file); }
		}
		public string FullPath {
			get { return file; }
			set { file = value; }
		}
		public string Resolution {
			get { return xRes == yRes ? xRes.ToString() + " dpi" : xRes.ToString() + "x" + yRes.ToString() + " dpi"; }
		}
		/// <summary>
		/// Pixels divided by dots per inch gives inches, e.g. 2550 px wide at 300 dpi gives 8.5.
		/// </summary>
		public string PrintSize {
			get { 
				return Math.Round( w / xRes, 1 ).ToString() + "×" + Math.Round( h / yRes, 1 ).ToString();
			}
		}
		public string Camera {
			get { return make + " " + model; }
		}
		public string Software {
			get { return software; }
		}

		public ImgLoader( string f ) {
			file = f;
		}
		/// <summary>
		/// Depth and photometric are checked before resolution, and a missing resolution tag is
		/// reported as Unreadable.
		/// </summary>
		public TiffError Open() {

			using ( Tiff tif = Tiff.Open( file, "r" ) ) {
				if ( tif == null )
					return TiffError.Unreadable;

				FieldValue[] fv;

				fv = tif.GetField( TiffTag.IMAGEWIDTH );
				w = fv[0].ToInt();
				fv = tif.GetField( TiffTag.IMAGELENGTH );
				h = fv[0].ToInt();

				fv = tif.GetField( TiffTag.BITSPERSAMPLE );
				short bps = fv[0].ToShort();
				if ( bps != 1 )
					return TiffError.BppNoSupport;

				fv = tif.GetField( TiffTag.PHOTOMETRIC );
				Photometric photometric = (Photometric)fv[0].ToInt();
				if ( photometric != Photometric.MINISBLACK && photometric != Photometric.MINISWHITE )
					return TiffError.PhotometricNoSupport;

				fv = tif.GetField( TiffTag.XRESOLUTION );
				if ( fv == null )
					return TiffError.Unreadable;
				xRes = fv[0].ToFloat();
				fv = tif.GetField( TiffTag.YRESOLUTION );
				if ( fv == null )
					return TiffError.Unreadable;
				yRes = fv[0].ToFloat();

				minIsWhite = photometric == Photometric.MINISWHITE;
			}
			return TiffError.None;
		}
		/// <summary>
		/// Does nothing once a bitmap exists, so repeated calls are cheap; Open must have run first
		/// so w, h and minIsWhite are set.
		/// </summary>
		public void Load() {
			if ( bmp == null ) {

				// Load entire TIF
				bmp = new Bitmap( w, h, PixelFormat.Format1bppIndexed );
				using ( Tiff tif = Tiff.Open( file, "r" ) ) {
					int scanlineSize = tif.ScanlineSize();
					for ( int i = 0; i < h; ++i ) {
						// Locking one row at a time makes Scan0 point at the start of row i, so
						// the copy needs no stride arithmetic.
						Rectangle rc = new Rectangle( 0, i, w, 1 );
						bmd = bmp.LockBits( rc, ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed );

						byte[] buffer = new byte[scanlineSize];
						tif.ReadScanline( buffer, i );
						// Photometric correction (in 1bppIndexed black is 0)
						if ( minIsWhite ) {
							// XOR with 0xFF flips all eight pixels of a byte, e.g. 0x0F becomes
							// 0xF0.
							for ( int j = 0; j < scanlineSize; ++j )
								buffer[j] ^= 0xFF;
						}

						// For 1-bit data a row holds ceil(w / 8) bytes, e.g. w = 1000 gives 125.
						Marshal.Copy( buffer, 0, bmd.Scan0, buffer.Length );					
						bmp.UnlockBits( bmd );
					}
				}

				// Cache access to image bits
				bmd = bmp.LockBits( new Rectangle( 0, 0, w, h ), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed );
			}
		}
		/// <summary>
		/// The lock must be released before Dispose; both fields are nulled so Load can reload and
		/// a second Unload does nothing.
		/// </summary>
		public void Unload() {
			if ( bmd != null ) {
				bmp.UnlockBits( bmd );
				bmd = null;
			}
			if ( bmp != null ) {
				bmp.Dispose();
				bmp = null;
			}
		}
	}
}
