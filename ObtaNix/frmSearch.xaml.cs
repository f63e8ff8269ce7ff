/*
 * A search window that sends text queries through the user object and shows paged results, then
 * lets the user play a found programme or save it to their programmes. A search starts on load, on
 * Return or from the search button. StartSearch checks the text length, clears the grid and calls
 * SearchAsync. The result event comes back through the dispatcher into PopulateData, which builds
 * channel images, the status line and the page controls. Paging reuses the search text of the last
 * result, recent terms are kept in the shared settings, and play requests go out through OnPlay.
 */
using System;
using System.Linq;
using System.Windows;
using TvCore;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Net.Cache;
using MaterialDesignThemes.Wpf;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace ObtaNix
{
    /// <summary>
    /// Raised by OnPlay; every play request in this window sets PlayFromLastPosition to false.
    /// </summary>
    public class PlayEventArgs : EventArgs
    {
        public bool PlayFromLastPosition { get; set; }
        public EpgPlayedInfo EPG { get; set; }
    }
    /// <summary>
    /// Programme details handed to a player. mnuPlay_Click fills them from a search row with
    /// CurrentPosition set to the programme start, and leaves TimeInfo unset.
    /// </summary>
    public class EpgPlayedInfo
    {
        public BitmapImage ChannelImage { get; set; }
        public string ChannelID { get; set; }
        public string ChannelName { get; set; }
        public string Protected { get; set; }
        public string RegHours { get; set; }
        public string ProgName { get; set; }
        public string ProgDescription { get; set; }
        public DateTime ProgStart { get; set; }
        public DateTime ProgEnd { get; set; }
        public DateTime CurrentPosition { get; set; }
        public string TimeInfo { get; set; }
    }
    /// <summary>
    /// Логика взаимодействия для frmSearch.xaml
    /// </summary>
    public partial class frmSearch : Window
    {
        public delegate void delPlay(object Sender, PlayEventArgs Args);
        public event delPlay OnPlay;
        /// <summary>
        /// 7 * 24 * 2 = 336 hours (14 days). Rows that started longer ago than this get play and
        /// favourite disabled, and the same value is sent as RegHours.
        /// </summary>
        int DEF_REC_HOURS = 7 * 24 * 2;
        TvUser m_user;
        string m_string;
        /// <summary>
        /// The latest non-null search reply; paging, the page list and the repeat check in
        /// StartNewSearch all read from it.
        /// </summary>
        TvCore.SearchInfo _result;
        XmlSettings _settings;
        public frmSearch(string SearchText, TvUser User)
        {
            InitializeComponent();
            var _icon = Utils.GetIcon();
            if (_icon != null)
                this.Icon = _icon;
            _settings = XmlSettings.Instance;
            m_string = SearchText;
            m_user = User;
            // Without a user no handlers are attached and the box stays empty, so the window never
            // searches.
            if (m_user == null)
                return;
            this.Loaded += FrmSearch_Loaded;
            m_user.OnSearchResult += M_user_OnSearchResult;
            this.Closed += (s, e) => m_user.OnSearchResult -= M_user_OnSearchResult;
            SearchBox.KeyDown += SearchBox_KeyDown;
            SearchBox.TextChanged += SearchBox_TextChanged;
            // When the initial text is not empty, setting it here raises TextChanged, so the clear
            // button's visibility matches it.
            SearchBox.Text = m_string;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only text counts as empty and hides the clear button.
            btnSearchClear.Visibility = SearchBox.Text.Trim() != "" ? Visibility.Visible : Visibility.Hidden;

        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return takes the same path as the search button.
            if (e.Key == Key.Return)
                btnSearch_Click(null, null);
        }

        private void M_user_OnSearchResult(object sender, TvSearchArgs e)
        {
            // A null result keeps the previous one, which PopulateData redraws; before any result
            // arrives PopulateData does nothing and the progress indicator stays on.
            if (e.Result != null)
                _result = e.Result;
            Application.Current.Dispatcher.Invoke(new Action(this.PopulateData));
        }
        private void PopulateData()
        {
            if (_result == null)
                return;
            progress.Visibility = Visibility.Hidden;
            foreach (var item in _result.Items)
            {
                item.TimeInfo = Utils.GetDateString(item.ProgStart, item.ProgEnd);
                // An image is built only for rows that have none, so redrawing the same result
                // does not reload it.
                if (item.ChannelImage == null)
                {
                    item.ChannelImage = new BitmapImage();
                    item.ChannelImage.BeginInit();
                    item.ChannelImage.CacheOption = BitmapCacheOption.None;
                    // The request cache and the WPF image cache are bypassed so each new image is
                    // fetched again, and OnLoad decodes it fully when EndInit runs.
                    item.ChannelImage.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    item.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
                    item.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    item.ChannelImage.UriSource = new Uri(item.ChannelImageUri, UriKind.RelativeOrAbsolute);
                    item.ChannelImage.EndInit();
                }
            }
            dgvLast.ItemsSource = _result.Items;
            string s = string.Format("Всего найдено: {0} \tСтраниц: {1} \tТекущая страница: {2}", _result.Count, _result.Pages, _result.CurrentPage);
            txtStatus.Text = s;
            // Results replace anything typed since the search began with the text they were found
            // for.
            if (SearchBox.Text != _result.SearchText)
                SearchBox.Text = _result.SearchText;
            int page;
            int pages;
            // Unparseable page strings become 0, which turns off both Next and Prev. For example,
            // page 2 of 3 enables both buttons, and page 3 of 3 enables only Prev.
            int.TryParse(_result.CurrentPage, out page);
            int.TryParse(_result.Pages, out pages);
            btnNext.IsEnabled = pages == 0 ? false : page < pages;
            btnPrev.IsEnabled = (pages > 1 && page > 1);
            cmbPages.IsEnabled = true;
            // The handler stays detached while the list and selection are rebuilt, so setting
            // SelectedItem here does not start another search.
            cmbPages.SelectionChanged -= CmbPages_SelectionChanged;
            // The list is refilled only when the page count changes; its items are the integers 1
            // to pages, and a page outside that range leaves nothing selected.
            if (cmbPages.Items.Count != pages)
            {
                cmbPages.Items.Clear();
                for (int i = 1; i <= pages; i++)
                {
                    cmbPages.Items.Add(i);
                }
            }
            cmbPages.SelectedItem = page;
            cmbPages.SelectionChanged += CmbPages_SelectionChanged;
        }

        private void CmbPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a page reruns the last result's search text at that page.
            if (_result != null)
                StartSearch(_result.SearchText, (int)cmbPages.SelectedItem);
        }

        private void FrmSearch_Loaded(object sender, RoutedEventArgs e)
        {
            StartNewSearch();
        }
        void StartNewSearch()
        {
            // Searching again for the current result's text does nothing, so the view is not reset
            // to page 1.
            if (_result != null && SearchBox.Text == _result.SearchText)
                return;
            SaveSuggestions();
            StartSearch(SearchBox.Text, 1);
        }
        void SaveSuggestions()
        {
            // Blank terms are not stored.
            if (SearchBox.Text.Trim() == "")
                return;
            // At most 10 recent terms are kept; a new term drops the oldest first.
            if (_settings.Options.SearchItems.Count >= 10 && !_settings.Options.SearchItems.Contains(SearchBox.Text))
                _settings.Options.SearchItems.RemoveAt(0);
            if (!_settings.Options.SearchItems.Contains(SearchBox.Text))
                _settings.Options.SearchItems.Add(SearchBox.Text);
            // Settings are saved on every non-blank search, even when the term was already stored.
            _settings.SaveSettings();
        }
        void StartSearch(string Text, int Page)
        {
            // Texts under 3 or over 40 characters, counted untrimmed, are ignored with no
            // feedback, although SaveSuggestions may already have stored them.
            if (Text.Length < 3 || Text.Length > 40)
                return;
            // The grid is cleared and every paging control disabled until PopulateData sets them
            // again from the reply.
            dgvLast.ItemsSource = null;
            progress.Visibility = Visibility.Visible;
            btnNext.IsEnabled = false;
            btnPrev.IsEnabled = false;
            cmbPages.IsEnabled = false;
            m_user.SearchAsync(Text, Page);
        }

        private void PopupBox_Opened(object sender, RoutedEventArgs e)
        {
            PopupBox _popup = sender as PopupBox;
            if (_popup != null)
            {
                Button _play = _popup.FindName("mnuPlay") as Button;
                Button _fav = _popup.FindName("mnuAddFav") as Button;
                SearchItem _item = _popup.DataContext as SearchItem;
                if (_play != null && _item != null)
                {
                    // For example, a programme that started 15 days (360 h) ago exceeds 336 h and
                    // counts as old.
                    bool _old = (DateTime.Now - _item.ProgStart > TimeSpan.FromHours(DEF_REC_HOURS));
                    // A RegHours value of "0" disables play for the row, as does age, and the
                    // favourite button follows the same state.
                    _play.IsEnabled = _item.RegHours != "0" && !_old;
                    if (_fav != null)
                        _fav.IsEnabled = _play.IsEnabled;
                }
            }
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            StartNewSearch();
        }
        void FirePlay(EpgPlayedInfo Epg, bool FromLast)
        {
            // The sender is passed as null; only the arguments carry the programme.
            if (OnPlay != null)
                OnPlay.Invoke(null, new PlayEventArgs() { EPG = Epg, PlayFromLastPosition = FromLast });
        }
        #region Play

        private void mnuPlay_Click(object sender, RoutedEventArgs e)
        {
            // The row is read from the DataContext of the clicked menu button.
            SearchItem _item = (sender as FrameworkElement).DataContext as SearchItem;
            if (_item != null)
            {
                EpgPlayedInfo _epg = new EpgPlayedInfo()
                {
                    ChannelID = _item.ChannelID,
                    ChannelImage =_item.ChannelImage,
                    ChannelName = _item.ChannelName,
                    CurrentPosition = _item.ProgStart,
                    ProgStart = _item.ProgStart,
                    ProgDescription = _item.ProgDescription,
                    ProgEnd = _item.ProgEnd,
                    ProgName = _item.ProgName,
                    Protected = _item.Protected,
                    RegHours = DEF_REC_HOURS.ToString(),
                };
                // Playback starts at the programme start, not at a saved position.
                FirePlay(_epg,false);
            }
        }
        #endregion Play
        private void mnuAddFav_Click(object sender, RoutedEventArgs e)
        {
            SearchItem _item = (sender as FrameworkElement).DataContext as SearchItem;
            if (_item != null)
            {
                // The stored entry copies the same fields as a play request, except that no image
                // is set.
                var _xml = new XmlSettings.EpgSerialized()
                {
                    ChannelID = _item.ChannelID,
                    ChannelName = _item.ChannelName,
                    CurrentPosition = _item.ProgStart,
                    ProgStart = _item.ProgStart,
                    ProgDescription = _item.ProgDescription,
                    ProgEnd = _item.ProgEnd,
                    ProgName = _item.ProgName,
                    Protected = _item.Protected,
                    RegHours = DEF_REC_HOURS.ToString(),
                };
                _settings.AddMyProgram(_xml);
                popupChannels.IsOpen = false;
                // The confirmation popup is placed on the first row's container, not on the
                // clicked row.
                var _row = dgvLast.Items[0];
                ListBoxItem _container = dgvLast.ItemContainerGenerator.ContainerFromItem(_row) as ListBoxItem;
                popText.Text = "Добавлено в мои передачи !";
                popupChannels.PlacementTarget = _container;
                popupChannels.PopupAnimation = PopupAnimation.Slide;
                popupChannels.AllowsTransparency = true;
                popupChannels.Placement = PlacementMode.Top;
                popupChannels.IsOpen = true;
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            int page = 0;
            // Paging moves from the page of the last result, not from the combo box selection. If
            // the page does not parse, it stays at 0 and nothing is sent.
            int.TryParse(_result.CurrentPage, out page);
            if (page > 0)
            {
                page++;
                StartSearch(_result.SearchText, page);
            }
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            int page = 0;
            int.TryParse(_result.CurrentPage, out page);
            // PopulateData enables Prev only above page 1, so the page sent here is at least 1.
            if (page > 0)
            {
                page--;
                StartSearch(_result.SearchText, page);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged, which hides this button; no search runs.
            SearchBox.Text = "";
        }
    }
}
