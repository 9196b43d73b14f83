/*
 * Displays one owned image scaled to fit the control while keeping its aspect ratio, drawn from
 * the top-left corner. Assigning Image disposes the previous image and requests a repaint, and
 * resizing also repaints. Rotation replaces the image with a copy and then turns that copy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxneTro.Album
{
	public class PhotoBox : Control
	{
		Image m_image;
		
		public PhotoBox ()
		{
			m_image = null;
		}

		public Image Image {
			get {
				return m_image;
			}
			set {
				if (m_image != null)
					m_image.Dispose ();
				m_image = value;
				this.Invalidate ();
			}
		}
		
		public void RotateClockWise ()
		{
			if (m_image == null)
				return;
			// The copy is built from the old image before the setter disposes it, so the rotation
			// acts on a fresh bitmap.
			this.Image = new Bitmap (m_image);
			m_image.RotateFlip (RotateFlipType.Rotate90FlipNone);
			this.Invalidate ();
		}
		
		public void RotateCounterClockWise ()
		{
			if (m_image == null)
				return;
			this.Image = new Bitmap (m_image);
			m_image.RotateFlip (RotateFlipType.Rotate270FlipNone);
			this.Invalidate ();
		}
		
		protected override void OnPaint(PaintEventArgs e)
		{
			// Don't do anything if there is no image
			if (m_image == null)
			{
				base.OnPaint (e);
				return;
			}
			
			// Determine which dimension has more image
			float areaWide = (float) m_image.Size.Width /
				this.ClientSize.Width;
			float areaTall = (float) m_image.Size.Height /
				this.ClientSize.Height;
			
			float newWide = this.ClientSize.Width;
			float newTall = this.ClientSize.Height;
			
			// Example: a 2000x1000 image in a 500x600 client gives ratios 4 and about 1.67, so the
			// width fills 500 and the height becomes 250.
			if (areaTall >= areaWide)
				newWide = m_image.Size.Width / areaTall;
			else
				newTall = m_image.Size.Height / areaWide;
			
			SizeF newSize = new SizeF (newWide, newTall);
			PointF point = new PointF (0, 0);
			RectangleF rect = new RectangleF (point, newSize);
			
			// Draw the image
			e.Graphics.DrawImage (m_image, rect);
			
			// Allow anyone to see it
			base.OnPaint (e);
		}
		
		protected override void OnResize (EventArgs e)
		{
			// Make sure it paints on size
			this.Invalidate ();
		}
	}
}
