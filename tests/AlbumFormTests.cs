/*
 * Tests the album form against a fresh temporary folder that each test instance creates and makes
 * the current directory, deleting it again in Dispose. Each test writes small JPEG photos with
 * MakePhoto, then calls Open to show the form and find its one ListView and one PhotoBox. From
 * there it selects list items and raises key and label-edit events through reflection, checking
 * the files on disk, the list text and the shown image. Colour checks use loose thresholds because
 * JPEG saving changes exact pixel values.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IxneTro.Album.Tests
{
	/// <summary>
	/// The album's jobs, run on a folder of made-up photos that is the current directory,
	/// with the keys pressed through the file list as a user presses them.
	/// </summary>
	public class AlbumFormTests : IDisposable
	{
		/// <summary>
		/// Restored in Dispose so that later tests do not run inside a deleted folder.
		/// </summary>
		string m_oldDir;
		string m_dir;
		AlbumForm m_form;
		ListView m_fileList;
		PhotoBox m_picture;
		
		public AlbumFormTests ()
		{
			m_oldDir = Directory.GetCurrentDirectory ();
			// xUnit builds a new instance for each test, so every test gets its own random folder.
			m_dir = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
			Directory.CreateDirectory (m_dir);
			Directory.SetCurrentDirectory (m_dir);
		}
		
		public void Dispose ()
		{
			// Null when a test never calls Open, as QuitEndsTheProgram does not.
			if (m_form != null)
				m_form.Dispose ();
			Directory.SetCurrentDirectory (m_oldDir);
			// Runs after the current directory has been moved back, because Windows does not
			// delete a folder that is still the current directory.
			Directory.Delete (m_dir, true);
		}
		
		// A photo whose left half is red and right half blue
		static void MakePhoto (string name, int w, int h)
		{
			using (Bitmap bmp = new Bitmap (w, h))
			{
				using (Graphics g = Graphics.FromImage (bmp))
				{
					g.Clear (Color.Blue);
					// Width is halved in integer arithmetic: for w = 32, columns 0 to 15 are red
					// and 16 to 31 are blue.
					g.FillRectangle (Brushes.Red, 0, 0, w / 2, h);
				}
				bmp.Save (name, ImageFormat.Jpeg);
			}
		}
		
		static bool IsRed (Color c)
		{
			// The wide margins accept JPEG artefacts near pure red or pure blue.
			return c.R > 200 && c.G < 60 && c.B < 60;
		}
		
		static bool IsBlue (Color c)
		{
			return c.B > 200 && c.R < 60 && c.G < 60;
		}
		
		// The file's size, and whether its first pixel is red
		static Tuple<Size, bool> ReadPhoto (string name)
		{
			// Pixel (2, 2) lies in the red half for any width of 6 or more, so after a turn it
			// tells which way the red half moved.
			using (Bitmap bmp = new Bitmap (name))
				return Tuple.Create (bmp.Size, IsRed (bmp.GetPixel (2, 2)));
		}
		
		void Open ()
		{
			m_form = new AlbumForm ();
			m_form.Show ();
			// Single throws unless exactly one control of that type sits directly on the form.
			m_fileList = m_form.Controls.OfType<ListView> ().Single ();
			m_picture = m_form.Controls.OfType<PhotoBox> ().Single ();
		}
		
		string[] Listed ()
		{
			return m_fileList.Items.Cast<ListViewItem> ().Select (i => i.Text).ToArray ();
		}
		
		ListViewItem Select (string name)
		{
			ListViewItem item = m_fileList.Items.Cast<ListViewItem> ().First (i => i.Text == name);
			// Only the selection is set, so the tests rely on the form showing the picture when
			// the selection changes.
			item.Selected = true;
			return item;
		}
		
		static void Press (ListView list, Keys keys)
		{
			// OnKeyDown is protected, so it is called through reflection. The call dispatches
			// virtually, raising KeyDown as if the list had focus without a real keystroke.
			typeof (Control).GetMethod ("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke (list, new object[] { new KeyEventArgs (keys) });
		}
		
		void Press (Keys keys)
		{
			Press (m_fileList, keys);
		}
		
		void EditLabel (ListViewItem item, string label)
		{
			// A null label is how a cancelled edit arrives in AfterLabelEdit.
			typeof (ListView).GetMethod ("OnAfterLabelEdit", BindingFlags.Instance | BindingFlags.NonPublic)
				.Invoke (m_fileList, new object[] { new LabelEditEventArgs (item.Index, label) });
		}
		
		[Fact]
		public void StartListsTheFolderJpegsSortedUnderImage ()
		{
			MakePhoto ("b.jpg", 32, 16);
			MakePhoto ("a.jpg", 32, 16);
			File.WriteAllText ("notes.txt", "not a photo");
			Open ();
			
			Assert.Equal ("album - " + new DirectoryInfo (m_dir).Name, m_form.Text);
			Assert.Equal ("Image", m_fileList.Columns [0].Text);
			// notes.txt is left out, and a.jpg comes first although b.jpg was written first.
			Assert.Equal (new[] { "a.jpg", "b.jpg" }, Listed ());
		}
		
		[Theory]
		[InlineData (64, 32)]
		[InlineData (32, 64)]
		public void SelectingShowsThePhotoScaledToFitKeepingProportions (int w, int h)
		{
			MakePhoto ("photo.jpg", w, h);
			Open ();
			Select ("photo.jpg");
			
			Size box = m_picture.ClientSize;
			float scale = Math.Min ((float) box.Width / w, (float) box.Height / h);
			// For a 200 by 150 box and a 64 by 32 photo, scale = min(3.125, 4.6875) = 3.125, so
			// the photo is shown at 200 by 100 from the top-left corner.
			int shownW = (int) (w * scale), shownH = (int) (h * scale);
			using (Bitmap shot = new Bitmap (box.Width, box.Height))
			{
				m_picture.DrawToBitmap (shot, new Rectangle (Point.Empty, box));
				Assert.True (IsRed (shot.GetPixel (shownW / 4, shownH / 2)));
				Assert.True (IsBlue (shot.GetPixel (shownW * 3 / 4, shownH / 2)));
				// Nothing drawn beyond the scaled photo
				Color beyond = shownW < box.Width - 4 ? shot.GetPixel ((shownW + box.Width) / 2, shownH / 2) : shot.GetPixel (shownW / 4, (shownH + box.Height) / 2);
				Assert.False (IsRed (beyond) || IsBlue (beyond));
			}
		}
		
		[Fact]
		public void AJpgThatIsNoPictureShowsNothing ()
		{
			MakePhoto ("a.jpg", 32, 16);
			File.WriteAllText ("broken.jpg", "not a picture");
			Open ();
			
			Select ("a.jpg");
			Assert.NotNull (m_picture.Image);
			Select ("broken.jpg");
			Assert.Null (m_picture.Image);
			Select ("a.jpg");
			// Image keeps the file's own size, not the scaled size.
			Assert.Equal (new Size (32, 16), m_picture.Image.Size);
		}
		
		[Fact]
		public void TurnRewritesTheFileAQuarterEachWay ()
		{
			MakePhoto ("beach-7.jpg", 64, 32);
			File.WriteAllText ("broken.jpg", "not a picture");
			Open ();
			
			// With no picture shown, the keys turn nothing
			Press (Keys.Control | Keys.R);
			Select ("broken.jpg");
			Press (Keys.Control | Keys.L);
			Assert.Equal ("not a picture", File.ReadAllText ("broken.jpg"));
			
			Select ("beach-7.jpg");
			Application.DoEvents ();
			m_form.Refresh ();
			
			Press (Keys.Control | Keys.R);
			// A right turn of 64 by 32 gives 32 by 64 with the red half on top, so (2, 2) stays
			// red; a left turn would have put red at the bottom.
			Assert.Equal (Tuple.Create (new Size (32, 64), true), ReadPhoto ("beach-7.jpg"));
			Assert.Equal (new Size (32, 64), m_picture.Image.Size);
			m_form.Refresh ();
			
			Press (Keys.Control | Keys.L);
			Assert.Equal (Tuple.Create (new Size (64, 32), true), ReadPhoto ("beach-7.jpg"));
			Assert.Equal (new Size (64, 32), m_picture.Image.Size);
		}
		
		[Fact]
		public void SmallerCopyIsHalfOrAQuarterAndListed ()
		{
			MakePhoto ("a.jpg", 64, 32);
			MakePhoto ("b.jpg", 64, 32);
			File.WriteAllText ("broken.jpg", "not a picture");
			Open ();
			
			// With no picture shown, nothing is written
			Press (Keys.Control | Keys.D2);
			Select ("broken.jpg");
			Press (Keys.Control | Keys.D4);
			// The three files are a.jpg, b.jpg and broken.jpg, so no copy was made.
			Assert.Equal (3, Directory.GetFiles (".").Length);
			
			Select ("a.jpg");
			Press (Keys.Control | Keys.D2);
			Select ("b.jpg");
			Press (Keys.Control | Keys.D4);
			
			// Ctrl+2 halves and Ctrl+4 quarters: 64 by 32 becomes 32 by 16 and 16 by 8, saved with
			// "-small" before the extension.
			Assert.Equal (new Size (32, 16), ReadPhoto ("a-small.jpg").Item1);
			Assert.Equal (new Size (16, 8), ReadPhoto ("b-small.jpg").Item1);
			Assert.Contains ("a-small.jpg", Listed ());
			Assert.Contains ("b-small.jpg", Listed ());
		}
		
		/// <summary>
		/// Ctrl+U takes the series from the selected name minus any trailing "-number", and Ctrl+N
		/// renames to series-n with the smallest free n. In the third case beach-1.jpg exists, so
		/// x.jpg becomes beach-2.jpg.
		/// </summary>
		[Theory]
		[InlineData ("my-trip-7.jpg", "my-trip-1.jpg")]
		[InlineData ("shore.jpg", "shore-1.jpg")]
		[InlineData ("beach-3.jpg", "beach-2.jpg", "beach-1.jpg")]
		public void SeriesRenameTakesTheNameLessItsNumberAndTheFirstFreeNumber (string named, string renamed, params string[] taken)
		{
			MakePhoto (named, 32, 16);
			MakePhoto ("x.jpg", 32, 16);
			foreach (string name in taken)
				MakePhoto (name, 32, 16);
			Open ();
			
			Select (named);
			Press (Keys.Control | Keys.U);
			ListViewItem item = Select ("x.jpg");
			Press (Keys.Control | Keys.N);
			
			Assert.False (File.Exists ("x.jpg"));
			Assert.True (File.Exists (renamed));
			Assert.Equal (renamed, item.Text);
			Assert.NotNull (m_picture.Image);
		}
		
		[Theory]
		[InlineData ("shore", "shore.jpg")]
		[InlineData ("Shore.JPG", "Shore.JPG")]
		public void RenameInTheListKeepsTheExtensionAndSetsTheSeries (string label, string renamed)
		{
			MakePhoto ("a.jpg", 32, 16);
			MakePhoto ("x.jpg", 32, 16);
			Open ();
			
			EditLabel (Select ("a.jpg"), label);
			Assert.False (File.Exists ("a.jpg"));
			Assert.True (File.Exists (renamed));
			Assert.NotNull (m_picture.Image);
			
			Select ("x.jpg");
			Press (Keys.Control | Keys.N);
			Assert.True (File.Exists (Path.GetFileNameWithoutExtension (renamed) + "-1" + Path.GetExtension (renamed)));
		}
		
		[Fact]
		public void CancelledRenameLeavesTheFile ()
		{
			MakePhoto ("a.jpg", 32, 16);
			Open ();
			
			// Neither a cancelled edit nor a blank label renames anything.
			EditLabel (Select ("a.jpg"), null);
			EditLabel (Select ("a.jpg"), " ");
			Assert.Equal (new[] { "a.jpg" }, Directory.GetFiles (".").Select (Path.GetFileName).ToArray ());
		}
		
		[Fact]
		public void ReloadReadsTheFolderAgain ()
		{
			MakePhoto ("a.jpg", 32, 16);
			Open ();
			MakePhoto ("b.jpg", 32, 16);
			
			Press (Keys.F5);
			Assert.Equal (new[] { "a.jpg", "b.jpg" }, Listed ());
		}
		
		[Fact]
		public void QuitEndsTheProgram ()
		{
			MakePhoto ("a.jpg", 32, 16);
			bool closed = false;
			EventHandler quit = null;
			// Runs once the message loop started by Main goes idle, and unsubscribes first so it
			// runs only once. If Ctrl+Q did not dispose the form, Application.Exit ends the loop
			// so the test cannot hang.
			quit = delegate {
				Application.Idle -= quit;
				Form shown = Application.OpenForms [0];
				Press (shown.Controls.OfType<ListView> ().Single (), Keys.Control | Keys.Q);
				closed = shown.IsDisposed;
				if (!closed)
					Application.Exit ();
			};
			Application.Idle += quit;
			
			// Main must return 0 after the loop ends.
			Assert.Equal (0, Album.Main ());
			Assert.True (closed);
		}
		
		[Fact]
		public void RotateTestLeavesTest1AsItWas ()
		{
			MakePhoto ("test1.jpg", 32, 16);
			Open ();
			
			m_form.RotateTest ();
			// test1.jpg must come back 32 by 16 with red at top left.
			Assert.Equal (Tuple.Create (new Size (32, 16), true), ReadPhoto ("test1.jpg"));
		}
	}
}
