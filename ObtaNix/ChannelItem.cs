/*
 * Plain data holders for list rows: a category name, and a channel row with image, texts and a
 * favorite flag.
 */
using System.Windows.Media.Imaging;

namespace ObtaNix
{
	public class CatItem
	{
		public string CatName { get; set; }
	}

	public class ChanItem
	{
		public BitmapImage ChannelImage { get; set;}
		public string ChannelName { get; set; }
		public string Program { get; set; }
		public string Description { get; set; }
		public bool IsFavorite { get; set; }
		/// <summary>
		/// Yields "Visible" only when IsFavorite is true. The class raises no change notification,
		/// so bound views see a changed flag only when they read it again.
		/// </summary>
		public string IsVisible { get {
			if (this.IsFavorite) return "Visible";
			return "Hidden";
		}}
	}
}
