/*
 * Shows the loaded image at a chosen scale while resampling only the visible part. The control's
 * own Size is set to the scaled image size, so the parent Panel1's AutoScroll supplies scrollbars.
 * The off-screen buffer covers only the viewport. Buffer resamples the loader's 1bpp bits into
 * that 32bpp buffer, and OnPaint blits it at the scroll offset. Setting Image, SetScale, resizing
 * and moving the control all end in InitializeBuffer or Buffer. Right-drag pans through the
 * Splitter's scroll position; left-drag draws an inverted rubber band and zooms to it on release.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ProView {
	public class ImgPanel : UserControl {

		private Splitter splitter;
		private ImgLoader img;
		private int realWidth, realHeight;
		private Bitmap buffer;
		private BitmapData bfd, bmd;
		private Graphics g;
		private float scale;
		private bool zoomFit;
		/// <summary>
		/// Grey level for each possible count of white bits in an antibits × antibits block.
		/// </summary>
		private uint[] lut;
		/// <summary>
		/// Side of the block averaged per output pixel at small scales: 1 / scale truncated, capped
		/// at 4.
		/// </summary>
		private int antibits;
		// Events
		private bool panning, selecting;
		private Point mouseDown = new Point();
		private Point ptLast = new Point();

		public ImgPanel( Splitter parent ) {
			splitter = parent;
			SetStyle( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true );
			// Send a redraw when scrollbar visibility is changed
			this.Move += delegate( object sender, EventArgs e ) {
				// Scrolling Panel1 moves this control, so the visible window changes and has to be
				// resampled.
				Buffer();
			};
		}
		/// <summary>
		/// Entry i is i / antibits² of full white. With antibits 3 there are 10 entries, and entry
		/// 4 is 4/9 × 255 = 113, giving 0xFF717171. With antibits 1 only pure black and pure white
		/// exist.
		/// </summary>
		private void GenerateLut() {
			if ( antibits > 4 )
				antibits = 4;

			int sample = (int)Math.Pow( antibits, 2.0 );
			lut = new uint[sample + 1];
			for ( int i = 0; i <= sample; ++i ) {
				byte col = (byte)( (float)i / sample * 255.0f );
				// Builds 0xFFcccccc as alpha, red, green, blue.
				lut[i] = 255u; lut[i] <<= 8;
				lut[i] = lut[i] | col; lut[i] <<= 8;
				lut[i] = lut[i] | col; lut[i] <<= 8;
				lut[i] = lut[i] | col;
			}
		}
		/// <summary>
		/// The loader must already be loaded so Bits is set. InitializeBuffer returns false when
		/// the buffer size is unchanged, so Buffer is called to draw the new image.
		/// </summary>
		public ImgLoader Image {
			set {
				img = value;
				bmd = img.Bits;
				realWidth = bmd.Width;
				realHeight = bmd.Height;
				SetScale( scale );
				if ( !InitializeBuffer() )
					Buffer();
			}
		}
		/// <summary>
		/// Turning fit on disables scrolling and recomputes the fit scale (SetScale ignores its
		/// argument then); turning it off only restores scrolling and keeps the current scale.
		/// </summary>
		public bool ZoomFit {
			get { return zoomFit; }
			set {
				if ( value != zoomFit ) {
					zoomFit = value;
					if ( zoomFit ) {
						splitter.Panel1.AutoScroll = false;
						SetScale( 0.0f );
						if ( img != null && !InitializeBuffer() )
							Buffer();
					}
					else {
						splitter.Panel1.AutoScroll = true;
					}
				}
			}
		}
		/// <summary>
		/// AutoScrollPosition is negative when scrolled, so negating it gives the visible rectangle
		/// in this control's coordinates, e.g. scrolled 200 px down gives Y = 200.
		/// </summary>
		private Rectangle Viewport {
			get {
				Point pt = splitter.Panel1.AutoScrollPosition;
				return new Rectangle( -pt.X, -pt.Y, splitter.Panel1.ClientSize.Width, splitter.Panel1.ClientSize.Height );
			}
		}
		/// <summary>
		/// Runs when Panel1's client size changes; in fit mode the scale is refreshed before the
		/// buffer is resized.
		/// </summary>
		public void ViewportChanged() {
			if ( img == null )
				return;
			if ( Viewport.Width <= 0 || Viewport.Height <= 0 )
				return;
			if ( zoomFit ) {
				SetScale( scale );
			}
			InitializeBuffer();
		}
		/// <summary>
		/// After each change to a non-zero size the cached Graphics used by OnPaint is recreated
		/// with pixel units and no smoothing.
		/// </summary>
		private Size PanelSize {
			get { return this.Size; }
			set {
				if ( value.Width != this.Width || value.Height != this.Height ) {
					this.Size = value;
					if ( this.Width > 0 && this.Height > 0 ) {
						if ( g != null )
							g.Dispose();
						g = this.CreateGraphics();
						g.PageScale = 1.0f;
						g.PageUnit = GraphicsUnit.Pixel;
						g.SmoothingMode = SmoothingMode.None;
					}
				}
			}
		}
		private StatusBar Status {
			get { return splitter.Main.Status; }
		}
		/// <summary>
		/// Each buffer side is the smaller of control and viewport, e.g. an image scaled to 800 px
		/// in a 1000 px viewport gives 800. Returns true only when it created or resized the buffer
		/// and drew it.
		/// </summary>
		public bool InitializeBuffer() {
			if ( img == null )
				return false;

			int w, h;
			w = ( this.Width < Viewport.Width ? this.Width : Viewport.Width );
			h = ( this.Height < Viewport.Height ? this.Height : Viewport.Height );
			if ( w <= 0 || h <= 0 )
				return false;

			if ( buffer != null ) {
				if ( w != buffer.Width || h != buffer.Height ) {
					buffer.Dispose();
					buffer = new Bitmap( w, h, PixelFormat.Format32bppPArgb );
					this.Buffer();
					return true;
				}
				else
					return false;
			}
			buffer = new Bitmap( w, h, PixelFormat.Format32bppPArgb );
			this.Buffer();

			return true;
		}
		/// <summary>
		/// Maps viewport pixels back to image pixels by dividing by scale; at 0.25, viewport column
		/// 100 reads image column 400. Nearest neighbour is used at 1:1 and while panning, bilinear
		/// above 0.5, and area averaging at 0.5 and below.
		/// </summary>
		public void Buffer() {
			int startX = Viewport.X, startY = Viewport.Y;
			int endX = Viewport.X + buffer.Width, endY = Viewport.Y + buffer.Height;
			if ( endX / scale > bmd.Width || endY / scale > bmd.Height )
				return; // this happens going from maximized to restored
			bfd = buffer.LockBits( new Rectangle( 0, 0, buffer.Width, buffer.Height ), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb );

			// Sample pixels in the image bits array, and write it to the buffer
			if ( scale == 1.0f || panning )
				BufferNN( bmd, bfd, scale, startX, startY, endX, endY );
			else if ( scale > 0.5f )
				BufferBL( bmd, bfd, scale, startX, startY, endX, endY );
			else
				BufferAA( bmd, bfd, scale, startX, startY, endX, endY, antibits, lut );
			buffer.UnlockBits( bfd );
			bfd = null;

			// Refresh triggers OnPaint so the new buffer appears.
			this.Refresh();
		}
		/// <summary>
		/// The output pointer just advances, because the 32bpp buffer's stride is its width times
		/// four and each row spans exactly buffer.Width pixels.
		/// </summary>
		private unsafe static void BufferNN( BitmapData bmd, BitmapData bfd, float scale, int startX, int startY, int endX, int endY ) {
			// Nearest Neighbor
			int index, x, y;
			int stride = bmd.Stride;
			byte mask;
			byte* pixels = (byte*)bmd.Scan0.ToPointer();
			uint* buffer = (uint*)bfd.Scan0.ToPointer();
			for ( int i = startY; i < endY; ++i ) {
				y = (int)( i / scale );
				for ( int j = startX; j < endX; ++j ) {
					x = (int)( j / scale );
					// Pixel x sits in byte x >> 3 of its row, most significant bit first: x = 10
					// gives byte 1 and mask 0x80 >> 2 = 0x20.
					index = y * stride + ( x >> 3 );
					mask = (byte)( 0x80 >> ( x & 0x7 ) );
					*buffer = ( pixels[index] & mask ) == 0 ? 0xFF000000 : 0xFFFFFFFF;
					buffer++;
				}
			}
		}
		/// <summary>
		/// Counts white bits in the antibits square starting at the mapped pixel, and the lut turns
		/// the count into grey. At scale 0.25 with 8 of 16 bits set, lut[8] = 127. Blocks clipped
		/// at the right or bottom edge count fewer bits against the same denominator, so they come
		/// out darker.
		/// </summary>
		private unsafe static void BufferAA( BitmapData bmd, BitmapData bfd, float scale, int startX, int startY, int endX, int endY, int antibits, uint[] lut ) {
			// Area averaging of black and white pixels
			int index, x, y, sum;
			int stride = bmd.Stride;
			int width = bmd.Width, height = bmd.Height;
			byte mask;
			byte* pixels = (byte*)bmd.Scan0.ToPointer();
			uint* buffer = (uint*)bfd.Scan0.ToPointer();
			for ( int i = startY; i < endY; ++i ) {
				y = (int)( i / scale );
				for ( int j = startX; j < endX; ++j ) {
					sum = 0;
					x = (int)( j / scale );
					// These bounds stop the block at the last row and column of the image.
					for ( int yy = y; yy < y + antibits && yy < height; ++yy ) {
						for ( int xx = x; xx < x + antibits && xx < width; ++xx ) {
							index = yy * stride + ( xx >> 3 );
							mask = (byte)( 0x80 >> ( xx & 0x7 ) );
							sum += ( pixels[index] & mask ) == 0 ? 0 : 1;
						}
					}
					*buffer = lut[sum];
					buffer++;
				}
			}
		}
		/// <summary>
		/// Blends the four neighbouring pixels by fractional distance: x = 10.25 uses columns 10
		/// and 11 with weights 0.75 and 0.25. At whole coordinates Floor equals Ceiling, so a
		/// single pixel is read.
		/// </summary>
		private unsafe static void BufferBL( BitmapData bmd, BitmapData bfd, float scale, int startX, int startY, int endX, int endY ) {
			// Bilinear Interpolation of Black and White pixels
			int stride = bmd.Stride;
			int index;
			float x, y, dx, dy, dx1, dy1, result, result1;
			int nX, nY, x2, y2;
			byte shift, p1, p2, p3, p4, val;

			byte* pixels = (byte*)bmd.Scan0.ToPointer();
			uint* buffer = (uint*)bfd.Scan0.ToPointer();
			for ( int j = startY; j < endY; ++j ) {
				y = j / scale;
				nY = (int)Math.Floor( y );
				y2 = (int)Math.Ceiling( y );
				dy = y - nY;
				dy1 = 1 - dy;
				for ( int i = startX; i < endX; ++i ) {
					x = i / scale;
					nX = (int)Math.Floor( x );
					x2 = (int)Math.Ceiling( x );
					dx = x - nX;
					dx1 = 1 - dx;

					index = nY * stride + ( nX >> 3 );
					// 7 - (x & 7) selects the same bit that the 0x80 mask selects in the other
					// samplers.
					shift = (byte)( 7 - ( nX & 0x7 ) );
					p1 = (byte)( pixels[index] >> shift & 0x1 );
					index = nY * stride + ( x2 >> 3 );
					shift = (byte)( 7 - ( x2 & 0x7 ) );
					p2 = (byte)( pixels[index] >> shift & 0x1 );
					result = p1 * dx1 + p2 * dx;

					index = y2 * stride + ( nX >> 3 );
					shift = (byte)( 7 - ( nX & 0x7 ) );
					p3 = (byte)( pixels[index] >> shift & 0x1 );
					index = y2 * stride + ( x2 >> 3 );
					shift = (byte)( 7 - ( x2 & 0x7 ) );
					p4 = (byte)( pixels[index] >> shift & 0x1 );
					result1 = p3 * dx1 + p4 * dx;

					// The blend lies in 0..1, so val spans 0..255, and it is packed as opaque grey
					// 0xFF, val, val, val, the same layout as the lut.
					val = (byte)( 255.0f * ( result * dy1 + result1 * dy ) );
					*buffer = 0xFF00;
					*buffer = *buffer | val; *buffer = *buffer << 8;
					*buffer = *buffer | val; *buffer = *buffer << 8;
					*buffer = *buffer | val;
					buffer++;
				}
			}
		}
		/// <summary>
		/// Fit mode takes the smaller ratio so the whole image fits: with a 1000×500 client and a
		/// 2000×2000 image, 0.5 vs 0.25 gives 0.25. Scale is capped at 1, and antibits is 1 / scale
		/// truncated, so 0.3 gives 3.
		/// </summary>
		private void SetScale( float s ) {
			scale = s;
			if ( img != null ) {
				if ( zoomFit ) {
					float w, h;
					w = (float)splitter.Panel1.ClientSize.Width / realWidth;
					h = (float)splitter.Panel1.ClientSize.Height / realHeight;
					scale = ( w < h ) ? w : h;
				}
				if ( scale > 1.0f )
					scale = 1.0f;

				Size sz = new Size();
				sz.Width = (int)( realWidth * scale );
				sz.Height = (int)( realHeight * scale );
				PanelSize = sz;

				Status.ScalePercent = Math.Round( scale * 100.0f, 1 ).ToString();

				// A zero scale, from an empty client area in fit mode, would make 1 / scale
				// infinite.
				if ( scale > 0.0f ) {
					antibits = (int)( 1.0f / scale );
					GenerateLut();
				}
			}
		}
		/// <summary>
		/// Converts the drag rectangle from control pixels to image pixels and scales so the
		/// rectangle fills the tighter viewport side, centred on the other. With an 800×600
		/// viewport and a 1600×800 image rectangle, 0.5 beats 0.75, and Y is shifted back by (600 −
		/// 400) / 2 = 100.
		/// </summary>
		private void Zoom( Point p1, Point p2 ) {
			if ( scale == 0.0f )
				return;
			// Leaving fit mode first makes SetScale keep the requested ratio and turns scrolling
			// back on.
			ZoomFit = false;
			RectangleF rect = new RectangleF();
			rect.Width = Math.Abs( ( p2.X - p1.X ) / scale );
			rect.Height = Math.Abs( ( p2.Y - p1.Y ) / scale );
			rect.X = ( p1.X < p2.X ) ? p1.X / scale : p2.X / scale;
			rect.Y = ( p1.Y < p2.Y ) ? p1.Y / scale : p2.Y / scale;

			Point pt = new Point();
			if ( Viewport.Width / rect.Width < Viewport.Height / rect.Height ) {
				SetScale( Viewport.Width / rect.Width );
				pt.X = (int)( rect.X * scale );
				pt.Y = (int)( rect.Y * scale - ( Viewport.Height - rect.Height * scale ) / 2.0f );
			}
			else {
				SetScale( Viewport.Height / rect.Height );
				pt.X = (int)( rect.X * scale - ( Viewport.Width - rect.Width * scale ) / 2.0f );
				pt.Y = (int)( rect.Y * scale );
			}
			splitter.UpdateScrollPosition( pt );
			if ( !InitializeBuffer() )
				Buffer();
		}

		/// <summary>
		/// The buffer covers only the visible area, so it is drawn at the viewport's origin inside
		/// the control.
		/// </summary>
		protected override void OnPaint( PaintEventArgs e ) {
			if ( buffer != null )
				g.DrawImageUnscaled( buffer, Viewport.X, Viewport.Y );
			else
				this.PanelSize = new Size( 0, 0 );
		}
		protected override void OnPaintBackground( PaintEventArgs e ) {
			// Do not propagate to parent control
		}
		/// <summary>
		/// Pan and select are exclusive; ptLast = −1 means no rubber band has been drawn yet.
		/// </summary>
		protected override void OnMouseDown( MouseEventArgs e ) {
			if ( e.Button == MouseButtons.Right && !selecting ) {
				this.Cursor = Cursors.SizeAll;
				panning = true;
				this.mouseDown = e.Location;
			}
			else if ( e.Button == MouseButtons.Left && !panning ) {
				this.Cursor = Cursors.Cross;
				selecting = true;
				this.mouseDown = e.Location;
				this.ptLast.X = this.ptLast.Y = -1;
			}
		}
		/// <summary>
		/// Ending a pan redraws with the normal sampler, since panning forced nearest neighbour. A
		/// click without movement leaves ptLast at −1 and does not zoom.
		/// </summary>
		protected override void OnMouseUp( MouseEventArgs e ) {
			if ( e.Button == MouseButtons.Right && panning ) {
				panning = false;
				this.Cursor = Cursors.Default;
				this.Buffer();

			}
			else if ( e.Button == MouseButtons.Left && selecting ) {
				selecting = false;
				this.Cursor = Cursors.Default;
				if ( ptLast.X != -1 )
					this.Zoom( mouseDown, ptLast );
				this.ptLast.X = this.ptLast.Y = -1;
			}
		}
		/// <summary>
		/// The pan offset is the distance from the press point. The rubber band is an inverted
		/// frame, so drawing the previous one again erases it before the new one is drawn.
		/// </summary>
		protected override void OnMouseMove( MouseEventArgs e ) {
			if ( panning && !zoomFit ) {
				int dx, dy;
				dx = e.Location.X - this.mouseDown.X;
				dy = e.Location.Y - this.mouseDown.Y;

				splitter.UpdateScrollPosition( dx, dy );
			}
			if ( selecting ) {
				if ( ptLast.X != -1 )
					DrawRect( mouseDown, ptLast );

				// The end point is clamped to the control's bounds.
				ptLast.X = e.X < 0 ? 0 : e.X;
				ptLast.X = e.X > this.Width ? this.Width : ptLast.X;
				ptLast.Y = e.Y < 0 ? 0 : e.Y;
				ptLast.Y = e.Y > this.Height ? this.Height : ptLast.Y;
				DrawRect( mouseDown, ptLast );
			}
		}
		/// <summary>
		/// DrawReversibleFrame works in screen coordinates, so both points are converted and
		/// ordered to give a positive width and height.
		/// </summary>
		private void DrawRect( Point p1, Point p2 ) {
			Rectangle rect = new Rectangle();
			p1 = this.PointToScreen( p1 );
			p2 = this.PointToScreen( p2 );
			if ( p1.X < p2.X ) {
				rect.X = p1.X;
				rect.Width = p2.X - p1.X;
			}
			else {
				rect.X = p2.X;
				rect.Width = p1.X - p2.X;
			}
			if ( p1.Y < p2.Y ) {
				rect.Y = p1.Y;
				rect.Height = p2.Y - p1.Y;
			}
			else {
				rect.Y = p2.Y;
				rect.Height = p1.Y - p2.Y;
			}
			ControlPaint.DrawReversibleFrame( rect, Color.Black, FrameStyle.Thick );
		}
	}
}
