/*
 * Starts the application by running the album form's message loop until it closes.
 */
using System.Windows.Forms;

namespace IxneTro.Album
{
	public sealed class Album
	{
		public static int Main()
		{
			Application.Run (new AlbumForm ());
			return 0;
		}
		
		private Album ()
		{
		}
	}
}
