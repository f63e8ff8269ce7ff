using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TvCore;

namespace ObtaNix
{
	/// <summary>
	/// Chooses the categories to show: the service's categories, but favourites, each checked when
	/// it is in the user's CategoriesFilter.
	/// </summary>
	public partial class frmActiveCats : Window
	{
		private readonly List<CatCheck> _cats = new List<CatCheck>();

		public frmActiveCats(TvUser User, Window owner)
		{
			this.Owner = owner;
			InitializeComponent();
			var icon = Utils.GetIcon();
			if (icon != null)
				this.Icon = icon;
			if (User != null)
			{
				_cats = User.AllCategories.Where(c => c.ID != TvUser.FavoritesID)
					.Select(c => new CatCheck() { ID = c.ID, Name = c.Name_RU, IsChecked = User.CategoriesFilter.Contains(c.ID) }).ToList();
			}
			lstCats.ItemsSource = _cats;
		}

		/// <summary>
		/// The IDs of the checked categories.
		/// </summary>
		public List<string> Filter
		{
			get { return _cats.Where(c => c.IsChecked).Select(c => c.ID).ToList(); }
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private class CatCheck
		{
			public string ID { get; set; }
			public string Name { get; set; }
			public bool IsChecked { get; set; }
		}
	}
}
