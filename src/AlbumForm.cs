using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Diagnostics;

namespace IxneTro.Album
{	
	/// <summary>
	/// Application for reading Digital Media Image Files...yes, DMIF, LOL.
	/// </summary>
	public class AlbumForm : Form
	{
		// Constants
		const int HSPACE = 5;
		const int VSPACE = 10;
		const int BOTTOM_SPACE = 30;
		
		// Controls
		PhotoBox m_picture;
		DirectoryInfo m_directory;
		ListViewItem[] m_fileEntries = null;
		FileInfo m_imageFile = null;
		ListView m_fileList;
		Splitter m_splitter;
		
		string m_seriesName = "";
		string m_seriesExt;
		
		public AlbumForm()
		{
			// Create the splitter
			m_splitter = new Splitter ();
			m_splitter.Dock = DockStyle.Left;
			// Keeps at least 100 pixels for both the list and the picture while dragging.
			m_splitter.MinExtra = 100;
			m_splitter.MinSize = 100;
			
			// Create the picture control
			m_picture = new PhotoBox ();	
			m_picture.Dock = DockStyle.Fill;
			
			// Create the file listview
			m_fileList = new ListView ();
			m_fileList.Activation = ItemActivation.Standard;
			m_fileList.MultiSelect = false;
			m_fileList.CheckBoxes = false;
			m_fileList.View = View.Details;
			m_fileList.LabelEdit = true;
			m_fileList.FullRowSelect = true;
			m_fileList.GridLines = true;
			m_fileList.Sorting = SortOrder.Ascending;
			m_fileList.Dock = DockStyle.Left;
			m_fileList.SelectedIndexChanged += this.HandleFileSelect;
			m_fileList.KeyDown += this.HandleKeyDown;
			m_fileList.AfterLabelEdit += this.HandleLabelEdit;
			m_fileList.Columns.Clear ();
			// A width of -2 sizes the column to fit its header text.
			m_fileList.Columns.Add ("Image", -2, HorizontalAlignment.Left);
			
			// Docking is laid out from the last added control back, so the list takes the left
			// edge, the splitter sits to its right, and the picture fills the rest. Adding them in
			// another order moves them.
			this.Controls.Add (m_picture);
			this.Controls.Add (m_splitter);
			this.Controls.Add (m_fileList);
			
			this.ClientSize = new System.Drawing.Size(500, 600);
			
			// This is set last because the setter fills m_fileList and the title, so both must
			// already exist.
			DirectoryName = ".";
		}
		
		// Debugging
		public void RotateTest ()
		{
			// This turns test1.jpg 1000 times each way, and every turn rewrites the file on disk.
			ImageFileName = "test1.jpg";
			for (int i = 0; i < 1000; i++)
			{
				RotateClockWise ();
				Console.WriteLine("RCW {0}", i);
			}
			
			for (int i = 0; i < 1000; i++)
			{
				RotateCounterClockWise ();
				Console.WriteLine("RCCW {0}", i);
			}
		}
		
		public string DirectoryName {
			get {
				return m_directory.Name;
			}
			set {
				// Dropping the current image disposes it, so no file from the old directory stays
				// open.
				this.ImageFileName = "";
				m_directory = new DirectoryInfo (value);
				
				LoadDirectory ();
			}
		}
		
		public string ImageFileName {
			get {
				if (m_imageFile != null)
					return m_imageFile.Name;
				return "";
			}
			set {
				if (value.Length == 0)
					m_imageFile = null;
				else
					m_imageFile = new FileInfo (value);
				
				this.LoadImageFile ();
			}
		}
		
		private void LoadImageFile ()
		{
			if (m_imageFile == null)
				m_picture.Image = null;
			else {
				try {
					// Only the bare name is passed, so it resolves against the working directory.
					// Image.FromFile throws OutOfMemoryException for data it cannot decode; the
					// file then stays selected with no picture.
					m_picture.Image = Image.FromFile (m_imageFile.Name);
				} catch (OutOfMemoryException) {
					m_picture.Image = null;
				} catch (System.IO.FileNotFoundException) {
					// A missing file also clears the selection, so Rotate and SaveMiniImage see no
					// image.
					m_picture.Image = null;
					m_imageFile = null;
				}
			}
		}
		
		void SetTitle ()
		{
			string title = string.Format ("album - {0}", m_directory.Name);
			this.Name = title;
			this.Text = title;
		}
		
		void LoadDirectory()
		{
			FileInfo[] files = m_directory.GetFiles ("*.jpg");
			
			m_fileEntries = new ListViewItem[files.Length];
			for (int i = 0; i < files.Length; ++i)
			{
				m_fileEntries[i] = new ListViewItem ();
				m_fileEntries[i].Text = files[i].Name;
			}
			
			m_fileList.Items.Clear ();
			m_fileList.Items.AddRange (m_fileEntries);
			
			SetTitle ();
		}
		
		void RotateClockWise ()
		{
			m_picture.RotateClockWise ();
			Rotate ();
		}
		
		void RotateCounterClockWise ()
		{
			m_picture.RotateCounterClockWise ();
			Rotate ();
		}

		void Rotate ()
		{
			// Nothing to turn if there is no image
			if (m_picture.Image == null)
				return;
			
			string fileName = this.ImageFileName;
			// The new JPEG goes to a side file first, so the original is deleted only after the
			// save has succeeded.
			string fileTemp = fileName + "-temp-rotate";
			
			// Rotate, bitch
			ImageCodecInfo jpgInfo = GetEncoderInfo("image/jpeg");
			// Every turn re-encodes the JPEG with default encoder settings, since no parameters
			// are given.
			m_picture.Image.Save (fileTemp, jpgInfo, null);
			
			// Save it to the file...this is so freaking evil
			this.ImageFileName = "";
			File.Delete (fileName);
			File.Move (fileTemp, fileName);
			this.ImageFileName = fileName;
		}
		
		//Get the deal for the encoding
		private static ImageCodecInfo GetEncoderInfo(string mimeType)
		{
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			for(int i = 0; i < encoders.Length; ++i)
				if(encoders[i].MimeType == mimeType)
					return encoders[i];
			// Callers get null when no installed encoder has this MIME type.
			return null;
		}
		
		void SaveMiniImage (int scale)
		{
			// Nothing to scale if there is no image
			if (m_picture.Image == null)
				return;
			
			// Make a new filename
			string fileBase = m_imageFile.Name.Replace (m_imageFile.Extension, "");
			string miniFile = string.Format ("{0}-small{1}", fileBase,
			                                 m_imageFile.Extension);
			
			// Make sure if the filename exists
			if (File.Exists (miniFile))
			{
				MessageBox.Show (String.Format ("A file named \"{0}\" already exists. Please remove it and try again.", miniFile));
				return;
			}
			
			// Get the original image
			Image orig = m_picture.Image;
			
			// Create a new scaled image
			int w = orig.Size.Width / scale;
			int h = orig.Size.Height / scale;
			
			Bitmap bmp = new Bitmap (w, h);
			
			using (Graphics g = Graphics.FromImage (bmp))
			{
				g.DrawImage (orig,
				             new Rectangle (0, 0, bmp.Width, bmp.Height),
				             new Rectangle (0, 0, orig.Width, orig.Height),
				             GraphicsUnit.Pixel);
				g.Dispose ();
			}
			
			// Save it
			bmp.Save (miniFile, orig.RawFormat);
			
			// Reload everything
			this.LoadDirectory ();
		}
		
		void SetSeriesName ()
		{
			if (m_fileList.SelectedItems.Count > 0)
				SetSeriesName (m_fileList.SelectedItems [0].Text);
			else {
				MessageBox.Show ("Please select a name to use as the series.");
				m_seriesName = "";
				m_seriesExt = "";
			}
		}
		
		void SetSeriesName (string filename)
		{
			// Set the series name to the same as the filename
			m_seriesName = filename;
			FileInfo finfo = new FileInfo (m_seriesName);
			// For example, trip-12.jpg gives series trip and extension .jpg. Only a trailing dash
			// and digits are dropped, so trip12.jpg stays trip12.
			m_seriesName = finfo.Name.Replace (finfo.Extension, "");
			m_seriesExt = finfo.Extension;
			
			// Try to take out numbers from the end
			Regex r = new Regex ("-[0-9]+$");
			if (r.IsMatch (m_seriesName))
				m_seriesName = r.Replace (m_seriesName, "");
		}
		
		void RenameSeriesImage ()
		{
			// Make sure there is a series name
			if (m_seriesName.Length == 0)
			{
				MessageBox.Show ("You must set the series name.");
				return;
			}
			
			// Get the selected file
			string filename = "";
			if (m_fileList.SelectedItems.Count > 0)
				filename = m_fileList.SelectedItems [0].Text;
			else {
				MessageBox.Show ("Please select a file to rename.");
				return;
			}
			
			// Get the new file name from the series name, and increment it until its unique
			int numTries = 1;
			string newName = this.SeriesFileName (numTries);
			// Candidates run trip-1.jpg, trip-2.jpg and upward; the cap of 1000 makes the loop
			// always end, and reaching it counts as failure.
			while (File.Exists (newName) && numTries < 1000)
				newName = this.SeriesFileName (++numTries);
			
			if (numTries == 1000)
				MessageBox.Show ("Unable to rename file.\n\nPlease report a \"safety counter bug\".");
			else {
				// This is all very ghetto, but I'm tired
				this.ImageFileName = "";
				File.Move (filename, newName);
				this.ImageFileName = newName;
				m_fileList.SelectedItems [0].Text = newName;
			}
			
			
		}
		
		string SeriesFileName (int num)
		{
			return string.Format ("{0}-{1}{2}", m_seriesName, num, m_seriesExt);
		}
		
		void HandleFileSelect (object sender, System.EventArgs e)
		{
			// Deselecting also fires this with nothing selected; the current picture then stays.
			if (m_fileList.SelectedItems.Count > 0) {
				ListViewItem item = m_fileList.SelectedItems [0];
				this.ImageFileName = item.Text;
			}
		}
		
		void HandleKeyDown (object sender, System.Windows.Forms.KeyEventArgs e)
		{
			/* OK, since I'm crap at making menu's, I'm just going to use
			 * keyboard accelerators to navigate through this PHOTO ALBUM PILOT.
			 * 
			 * Key		Event
			 * Ctrl+Q	Quit the damned application
			 * Ctrl+R	Rotate image clockwise
			 * Ctrl+L	Rotate image counter-clockwise
			 * Ctrl+2	Create a 2:1 scaled version of the image
			 * Ctrl+4	Create a 4:1 scaled version of the image
			 * Ctrl+U	Set the Series name from the selected image
			 * Ctrl+N	Rename the selected image with the Series name
			 * F2		Edit selected item
			 * F5		Reload the directory
			 * 
			 * So since this is a pilot and I'm too lazy to do this right, I really
			 * only wrote it for myself--I just put this shit down and didn't even bother
			 * to make it work as a menu system, YEAH! #superherolandingpose
			 */
			if (e.KeyCode == System.Windows.Forms.Keys.Q && e.Control)
				this.Close ();
			else if (e.KeyCode == System.Windows.Forms.Keys.R && e.Control)
				this.RotateClockWise ();
			else if (e.KeyCode == System.Windows.Forms.Keys.L && e.Control)
				this.RotateCounterClockWise ();
			else if (e.KeyCode == System.Windows.Forms.Keys.D2 && e.Control)
				this.SaveMiniImage (2);
			else if (e.KeyCode == System.Windows.Forms.Keys.D4 && e.Control)
				this.SaveMiniImage (4);
			else if (e.KeyCode == System.Windows.Forms.Keys.N && e.Control)
				this.RenameSeriesImage ();
			else if (e.KeyCode == System.Windows.Forms.Keys.U && e.Control)
				this.SetSeriesName ();
			else if (e.KeyCode == System.Windows.Forms.Keys.F2)
			{
				if (m_fileList.SelectedItems.Count > 0)
					m_fileList.SelectedItems [0].BeginEdit ();
			}
			else if (e.KeyCode == System.Windows.Forms.Keys.F5)
				this.LoadDirectory ();
		}
		
		void HandleLabelEdit (
			object sender,
			System.Windows.Forms.LabelEditEventArgs evt)
		{
			// Nothing to do if the edit was cancelled or the name left blank
			if (string.IsNullOrWhiteSpace (evt.Label))
			{
				evt.CancelEdit = true;
				return;
			}
			
			// During AfterLabelEdit the item still carries the old text; the typed text is only in
			// evt.Label.
			string oldFilename = m_fileList.Items [evt.Item].Text;
			string newFilename = evt.Label;
			
			FileInfo oldInfo = new FileInfo (oldFilename);
			FileInfo newInfo = new FileInfo (newFilename);
			
			string newExt = newInfo.Extension.ToLower (System.Globalization.CultureInfo.InvariantCulture);
			string oldExt = oldInfo.Extension.ToLower (System.Globalization.CultureInfo.InvariantCulture);
			
			// Keep the same extension
			if (newExt != oldExt)
			{
				System.Diagnostics.Debug.Assert (oldInfo.Extension.StartsWith ("."));
				newFilename += oldExt;
			}
			
			// Rename the file
			try
			{
				// As in Rotate, release the loaded file before moving it.
				this.ImageFileName = "";
				File.Move (oldFilename, newFilename);
				this.ImageFileName = newFilename;
				evt.CancelEdit = false;
			} catch (Exception ex) {
				MessageBox.Show (string.Format ("Error renaming image: {0}", ex.Message));
				evt.CancelEdit = true;
				return;
			}
			
			// Update the label
			if (evt.Label != newFilename)
			{
				evt.CancelEdit = true;
				m_fileList.Items [evt.Item].Text = newFilename;
			}
			
			// The renamed file becomes the source of the series name.
			SetSeriesName (newFilename);
		}
	}
}
