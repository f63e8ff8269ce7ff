/*
 * Backs a window with three views: recently played programs, a saved "my programs" list and a
 * paged program search. The menu list on the left drives the tab index, so tab 0, 1 and 2 follow
 * the menu order. Both program lists are rebuilt once from the persisted settings, and every
 * change to the my-programs list is written back through Save, except search additions, which go
 * through the settings' own AddMyProgram. Search requests go to the user object asynchronously and
 * come back through its OnSearchResult event, which refills the result list and pager on the
 * dispatcher thread. Every play action ends in FirePlay, which raises OnPlay for the owner to
 * handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Cache;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TvCore;

namespace ObtaNix
{
    public partial class frmMyProgram : Window
    {
        /// <summary>
        /// Signature of the OnPlay event; the arguments carry the program to play and whether to
        /// resume from its saved position.
        /// </summary>
        public delegate void delPlay(object Sender, PlayEventArgs Args);

        /// <summary>
        /// Raised by FirePlay with a null sender, so handlers must read everything they need from
        /// the event arguments.
        /// </summary>
        public event delPlay OnPlay;

        /// <summary>
        /// Row model for the left menu; its Name is compared in DgvMenu_SelectionChanged to decide
        /// whether the search controls are shown.
        /// </summary>
        private class MnuItem
        {
            public string Name { get; set; }

            public string Icon { get; set; }
        }

        /// <summary>
        /// Programs rebuilt from the settings' LastPrograms; also used as the source of resume
        /// positions when entries are added to _myProgs.
        /// </summary>
        private BindingList<EpgPlayedInfo> _lastPlayed;

        /// <summary>
        /// Working copy of the user's saved programs; Save serialises this list back into the
        /// settings, so it must hold every entry that should persist.
        /// </summary>
        private BindingList<EpgPlayedInfo> _myProgs;

        private TvUser m_user;

        /// <summary>
        /// Shared settings singleton; this window reads from it and writes it back through
        /// SaveSettings.
        /// </summary>
        private XmlSettings _settings;

        /// <summary>
        /// Builds the menu, loads both program lists from the settings and wires the search events;
        /// the menu must be bound before any tab switching can happen.
        /// </summary>
        public frmMyProgram(Window owner, TvUser _user)
        {
            InitializeComponent();
            // The window keeps its default icon when Utils.GetIcon returns null.
            var bfIco = Utils.GetIcon();
            if (bfIco != null)
                Icon = bfIco;
            _settings = XmlSettings.Instance;
            Owner = owner;
            m_user = _user;
            var menuItems = new List<MnuItem>();
            menuItems.Add(
               new MnuItem()
               {
                  Name = "Просмотренные",
                  Icon = "Clock"
               });
            menuItems.Add(
               new MnuItem()
               {
                  Name = "Мои передачи",
                  Icon = "HeartOutline"
               });
            menuItems.Add(
               new MnuItem()
               {
                  Name = "Поиск",
                  Icon = "Magnify"
               });
            // The three entries are added in the same order as the tabs, because
            // DgvMenu_SelectionChanged copies the menu index straight into tabMain.
            dgvMenu.ItemsSource = menuItems;

            dgvMenu.SelectionChanged += DgvMenu_SelectionChanged;
            // Loads the last-played list before the my-programs list, which the resume-position
            // lookup in PopulateData relies on.
            PopulateData();
            m_user.OnSearchResult += M_user_OnSearchResult;
            // Detaching on close stops the user object from calling into a closed window and
            // keeping it reachable.
            this.Closed += (s, e) => m_user.OnSearchResult -= M_user_OnSearchResult;
            SearchBox.KeyDown += SearchBox_KeyDown;
            SearchBox.TextChanged += SearchBox_TextChanged;
        }

        /// <summary>
        /// Keeps the tab and the search toolbar in step with the menu: the tab index equals the
        /// menu index, and the search controls are visible only for the search entry.
        /// </summary>
        private void DgvMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            tabMain.SelectedIndex = dgvMenu.SelectedIndex;
            if (dgvMenu.SelectedItem is MnuItem sel)
            {
                if (sel.Name == "Поиск")
                    ctrlSearch.Visibility = Visibility.Visible;
                else
                    ctrlSearch.Visibility = Visibility.Collapsed;
            }
        }

        private void LstMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Recreates both bound lists from the persisted settings; a null LastPrograms or
        /// MyPrograms leaves that list empty and its grid without an ItemsSource.
        /// </summary>
        private void PopulateData()
        {
            _lastPlayed = new BindingList<EpgPlayedInfo>();
            _myProgs = new BindingList<EpgPlayedInfo>();
            if (_settings.Options.LastPrograms != null)
            {
                foreach (XmlSettings.EpgSerialized Epg in _settings.Options.LastPrograms)
                {
                    EpgPlayedInfo newEpg = new EpgPlayedInfo()
                    {
                        ChannelID = Epg.ChannelID,
                        ChannelName = Epg.ChannelName,
                        CurrentPosition = Epg.CurrentPosition,
                        ProgDescription = Epg.ProgDescription,
                        ProgEnd = Epg.ProgEnd,
                        ProgName = Epg.ProgName,
                        ProgStart = Epg.ProgStart,
                        Protected = Epg.Protected,
                        RegHours = Epg.RegHours,
                        TimeInfo = Utils.GetDateString(Epg.ProgStart, Epg.ProgEnd)
                    };
                    // Properties may only be set between BeginInit and EndInit; the final
                    // configuration loads the channel logo completely at load time, bypassing both
                    // the request cache and the WPF image cache so a changed logo is fetched
                    // fresh.
                    newEpg.ChannelImage = new BitmapImage();
                    newEpg.ChannelImage.BeginInit();
                    newEpg.ChannelImage.CacheOption = BitmapCacheOption.None;
                    newEpg.ChannelImage.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    newEpg.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
                    newEpg.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    // The logo address comes from the user object by channel ID and may be
                    // relative or absolute.
                    newEpg.ChannelImage.UriSource = new Uri(m_user.GetChannelImage(Epg.ChannelID), UriKind.RelativeOrAbsolute);
                    newEpg.ChannelImage.EndInit();
                    _lastPlayed.Add(newEpg);
                }
                dgvLast.ItemsSource = _lastPlayed;
            }

            if (_settings.Options.MyPrograms != null)
            {
                foreach (XmlSettings.EpgSerialized Epg in _settings.Options.MyPrograms)
                {
                    EpgPlayedInfo newEpg = new EpgPlayedInfo()
                    {
                        ChannelID = Epg.ChannelID,
                        ChannelName = Epg.ChannelName,
                        CurrentPosition = Epg.CurrentPosition,
                        ProgDescription = Epg.ProgDescription,
                        ProgEnd = Epg.ProgEnd,
                        ProgName = Epg.ProgName,
                        ProgStart = Epg.ProgStart,
                        Protected = Epg.Protected,
                        RegHours = Epg.RegHours,
                        TimeInfo = Utils.GetDateString(Epg.ProgStart, Epg.ProgEnd)
                    };
                    newEpg.ChannelImage = new BitmapImage();
                    newEpg.ChannelImage.BeginInit();
                    newEpg.ChannelImage.CacheOption = BitmapCacheOption.None;
                    newEpg.ChannelImage.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    newEpg.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
                    newEpg.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    newEpg.ChannelImage.UriSource = new Uri(m_user.GetChannelImage(Epg.ChannelID), UriKind.RelativeOrAbsolute);
                    newEpg.ChannelImage.EndInit();
                    // An entry matches when channel ID, program name and start time are all equal;
                    // the last-played copy wins for the position, so resuming uses the most recent
                    // viewing point.
                    var e = _lastPlayed.Where(
                        (v) =>
                        {
                            return (v.ChannelID == newEpg.ChannelID &&
                                    v.ProgName == newEpg.ProgName &&
                                    v.ProgStart == newEpg.ProgStart);
                        })
                        .FirstOrDefault();
                    if (e != null)
                        newEpg.CurrentPosition = e.CurrentPosition;
                    _myProgs.Add(newEpg);
                }
                dgvMy.ItemsSource = _myProgs;
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached; FromLast tells the handler whether to resume
        /// at CurrentPosition or start from the beginning.
        /// </summary>
        private void FirePlay(EpgPlayedInfo Epg, bool FromLast)
        {
            if (OnPlay != null)
                OnPlay(null, new PlayEventArgs()
                {
                    EPG = Epg,
                    PlayFromLastPosition = FromLast
                });
        }

        /// <summary>
        /// Plays the program bound to the clicked element from its start; elements whose
        /// DataContext is not an EpgPlayedInfo are ignored.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var epg = (sender as FrameworkElement).DataContext as EpgPlayedInfo;
            if (epg != null)
            {
                FirePlay(epg, false);
            }
        }

        private void ListBoxItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Adapts the shared context menu to the current tab: the add item appears only on the
        /// last-played tab (index 0) and the delete item only on the my-programs tab (index 1).
        /// </summary>
        private void Cm_Opened(object sender, RoutedEventArgs e)
        {
            var cmnu = sender as ContextMenu;
            if (cmnu != null)
            {
                var menuAdd = LogicalTreeHelper.FindLogicalNode(cmnu, "mnuAddMyProgs") as MenuItem;
                var menuDel = LogicalTreeHelper.FindLogicalNode(cmnu, "mnuDelete") as MenuItem;
                menuAdd.Visibility = (tabMain.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;
                menuDel.Visibility = (tabMain.SelectedIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Plays the selected row of the last-played grid on tab 0 and of the my-programs grid on
        /// any other tab, always from the start.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            EpgPlayedInfo epgToPlay = null;
            try
            {
                epgToPlay = tabMain.SelectedIndex == 0
                    ? dgvLast.SelectedItem as EpgPlayedInfo
                    : dgvMy.SelectedItem as EpgPlayedInfo;
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
            }
            if (epgToPlay != null)
            {
                FirePlay(epgToPlay, false);
            }
        }

        /// <summary>
        /// Removes the selected saved program after a Yes confirmation and persists the shortened
        /// list at once; on other tabs, with No, or with no selection, nothing changes.
        /// </summary>
        private void mnuDelete_Click(object sender, RoutedEventArgs e)
        {
            if (tabMain.SelectedIndex != 1)
                return;
            if (MessageBox.Show("Удалить из Моих передач ?", "?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                EpgPlayedInfo selected = dgvMy.SelectedItem as EpgPlayedInfo;

                if (selected != null)
                {
                    _myProgs.Remove(selected);
                    Save();
                }
            }
        }

        /// <summary>
        /// Replaces the settings' MyPrograms with a fresh list built from _myProgs in its current
        /// order, then writes the settings; TimeInfo and ChannelImage are display-only and are not
        /// stored.
        /// </summary>
        private void Save()
        {
            _settings.Options.MyPrograms = new List<XmlSettings.EpgSerialized>();
            foreach (EpgPlayedInfo Epg in _myProgs)
            {
                XmlSettings.EpgSerialized newEpg = new XmlSettings.EpgSerialized()
                {
                    ChannelID = Epg.ChannelID,
                    ChannelName = Epg.ChannelName,
                    CurrentPosition = Epg.CurrentPosition,
                    ProgDescription = Epg.ProgDescription,
                    ProgEnd = Epg.ProgEnd,
                    ProgName = Epg.ProgName,
                    ProgStart = Epg.ProgStart,
                    Protected = Epg.Protected,
                    RegHours = Epg.RegHours
                };
                _settings.Options.MyPrograms.Add(newEpg);
            }
            _settings.SaveSettings();
        }

        /// <summary>
        /// Copies the selected last-played program into the saved list, shows a confirmation popup
        /// above its row and persists the list.
        /// </summary>
        private void mnuAddMyProgs_Click(object sender, RoutedEventArgs e)
        {
            if (tabMain.SelectedIndex != 0)
                return;
            var Epg = dgvLast.SelectedItem as EpgPlayedInfo;
            if (Epg == null)
                return;
            // Uses the same channel, name and start-time key as PopulateData; an existing match is
            // removed first, so the program appears once and moves to the end. For example, with
            // saved entries A, B, C and B re-added, the list becomes A, C, B.
            var eFound = _myProgs.Where(
                    (v) =>
                    {
                        return (v.ChannelID == Epg.ChannelID &&
                                v.ProgName == Epg.ProgName &&
                                v.ProgStart == Epg.ProgStart);
                    })
                    .FirstOrDefault();
            if (eFound != null)
                _myProgs.Remove(eFound);
            _myProgs.Add(Epg);
            // Closing the popup before reconfiguring it makes the slide animation run again when
            // it is reopened for a new row.
            popupChannels.IsOpen = false;
            var itm = dgvLast.SelectedItem;
            // The popup is anchored to the visual container of the selected row so the message
            // appears just above it.
            var EpgC = dgvLast.ItemContainerGenerator.
                     ContainerFromItem(itm) as ListBoxItem;
            popText.Text = "Добавлено в мои передачи !";
            popupChannels.PlacementTarget = EpgC;
            popupChannels.PopupAnimation = PopupAnimation.Slide;
            popupChannels.AllowsTransparency = true;
            popupChannels.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            popupChannels.IsOpen = true;
            Save();
        }

        /// <summary>
        /// Enables the per-item play and add buttons according to how long the program stays
        /// available. RegHours is parsed as a number of hours; the program counts as expired when
        /// it started before now minus that many hours.
        /// </summary>
        private void PopupBox_Opened(object sender, RoutedEventArgs e)
        {
            var box = sender as MaterialDesignThemes.Wpf.PopupBox;
            if (box != null)
            {
                var btnPlay = box.FindName("mnuPlayLast") as Button;
                var btnPlayStart = box.FindName("mnuPlayStart") as Button;
                var btnAdd = box.FindName("mnuAddFav") as Button;
                var Epg = box.DataContext as EpgPlayedInfo;
                if (btnPlay != null && Epg != null)
                {
                    int nHours = 366;
                    // If RegHours does not parse, TryParse sets nHours to 0, so the cutoff becomes
                    // the current time and any program that already started counts as expired.
                    int.TryParse(Epg.RegHours, out nHours);                    
                    // Math.Abs makes a negative value act like its positive one. Example: RegHours
                    // "72" and a start 100 hours ago gives a cutoff 72 hours back, bLess is true
                    // and all three buttons are disabled.
                    var dtH = DateTime.Now.AddHours(-Math.Abs(nHours));
                    var bLess = Epg.ProgStart < dtH;
                    // Resuming additionally needs a saved position strictly inside the program, so
                    // a position equal to the start or end disables only this button.
                    btnPlay.IsEnabled = (Epg.RegHours != "0" && Epg.CurrentPosition > Epg.ProgStart && Epg.CurrentPosition < Epg.ProgEnd && !bLess);
                    btnPlayStart.IsEnabled = (Epg.RegHours != "0" && !bLess);
                    if (btnAdd != null)
                        btnAdd.IsEnabled = (Epg.RegHours != "0" && !bLess);
                }
            }
        }

        /// <summary>
        /// Plays the bound program resuming from its saved position.
        /// </summary>
        private void mnuPlayLast_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                EpgPlayedInfo Epg = btn.DataContext as EpgPlayedInfo;
                if (Epg != null)
                {
                    FirePlay(Epg, true);
                }
            }
        }

        /// <summary>
        /// Plays the bound program from its start, by the same route as mnuPlayLast_Click but with
        /// the resume flag off.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                EpgPlayedInfo Epg = btn.DataContext as EpgPlayedInfo;
                if (Epg != null)
                {
                    FirePlay(Epg, false);
                }
            }
        }

        /// <summary>
        /// Per-item variant of mnuAddMyProgs_Click: it acts on the button's bound item instead of
        /// the grid selection and centres the popup on the tab control.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (tabMain.SelectedIndex != 0)
                return;
            var btn = sender as Button;
            if (btn == null)
                return;
            var Epg = btn.DataContext as EpgPlayedInfo;
            if (Epg == null)
                return;
            var eFound = _myProgs.Where(
                    (v) =>
                    {
                        return (v.ChannelID == Epg.ChannelID &&
                                v.ProgName == Epg.ProgName &&
                                v.ProgStart == Epg.ProgStart);
                    })
                    .FirstOrDefault();
            if (eFound != null)
                _myProgs.Remove(eFound);
            _myProgs.Add(Epg);
            popupChannels.IsOpen = false;
            popText.Text = "Добавлено в мои передачи !";
            popupChannels.PlacementTarget = tabMain;
            popupChannels.PopupAnimation = PopupAnimation.Slide;
            popupChannels.AllowsTransparency = true;
            popupChannels.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            popupChannels.IsOpen = true;
            Save();
        }

        /// <summary>
        /// Per-item delete on the my-programs tab: after a Yes confirmation the bound entry is
        /// removed and the list is saved.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            if (tabMain.SelectedIndex != 1)
                return;
            var btn = sender as Button;
            if (btn == null)
                return;
            var Epg = btn.DataContext as EpgPlayedInfo;
            if (Epg == null)
                return;
            if (MessageBox.Show("Удалить из Моих передач ?", "?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _myProgs.Remove(Epg);
                Save();
            }
        }

        /// <summary>
        /// Clearing the text also hides the clear button, through SearchBox_TextChanged.
        /// </summary>
        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            StartNewSearch();
        }

        /// <summary>
        /// A new query is sent only when the text differs from the last result's search text, so
        /// pressing Enter again on the same text does nothing; paging goes through StartSearch
        /// directly.
        /// </summary>
        private void StartNewSearch()
        {
            if (_result != null && SearchBox.Text == _result.SearchText)
                return;
            // The text goes into the history before StartSearch checks its length, so a one- or
            // two-character query is still remembered.
            SaveSuggestions();
            StartSearch(SearchBox.Text, 1);
        }

        /// <summary>
        /// Keeps the search history in settings; blank or whitespace-only text is never stored.
        /// </summary>
        private void SaveSuggestions()
        {
            if (SearchBox.Text.Trim() == "")
                return;
            // The history holds at most 10 entries. When it is full, a new entry drops the
            // oldest one.
            if (_settings.Options.SearchItems.Count >= 10 && !_settings.Options.SearchItems.Contains(SearchBox.Text))
                _settings.Options.SearchItems.RemoveAt(0);
            // Text already in the history is neither removed nor re-added, so it keeps its
            // position, but the settings are still saved.
            if (!_settings.Options.SearchItems.Contains(SearchBox.Text))
                _settings.Options.SearchItems.Add(SearchBox.Text);
            _settings.SaveSettings();
        }

        /// <summary>
        /// Resets the result view, blocks the pager while waiting and starts the asynchronous
        /// search; results arrive later through M_user_OnSearchResult.
        /// </summary>
        private void StartSearch(string Text, int Page)
        {
            // Text shorter than 3 or longer than 40 characters is silently ignored and the current
            // results stay.
            if (Text.Length < 3 || Text.Length > 40)
                return;
            dgvSearch.ItemsSource = null;
            progress.Visibility = Visibility.Visible;
            btnNext.IsEnabled = false;
            btnPrev.IsEnabled = false;
            cmbPages.IsEnabled = false;
            m_user.SearchAsync(Text, Page);
        }

        /// <summary>
        /// Requests the next page of the last search; a CurrentPage that is zero or not a number
        /// leaves everything as it is.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            int nPage = 0;
            int.TryParse(_result.CurrentPage, out nPage);
            if (nPage > 0)
            {
                nPage++;
                StartSearch(_result.SearchText, nPage);
            }
        }

        /// <summary>
        /// Requests the previous page; going below page 1 is prevented by PopulateDataSearch, which
        /// disables this button on page 1.
        /// </summary>
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            int nPage = 0;
            int.TryParse(_result.CurrentPage, out nPage);
            if (nPage > 0)
            {
                nPage--;
                StartSearch(_result.SearchText, nPage);
            }
        }

        /// <summary>
        /// Keeps the previous result when the event carries none, then refreshes the view on the UI
        /// thread.
        /// </summary>
        private void M_user_OnSearchResult(object sender, TvSearchArgs e)
        {
            if (e.Result != null)
                _result = e.Result;
            // Dispatcher.Invoke runs the refresh on the application's dispatcher thread, where the
            // bound controls may be touched.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                PopulateDataSearch();
            }));
        }

        /// <summary>
        /// Latest search result; its SearchText and CurrentPage drive duplicate-query checks and
        /// paging.
        /// </summary>
        private SearchInfo _result;

        /// <summary>
        /// Shows the current result set, builds logos only for items that lack one, and rebuilds
        /// the status line and pager controls.
        /// </summary>
        private void PopulateDataSearch()
        {
            if (_result == null)
                return;
            progress.Visibility = Visibility.Collapsed;
            foreach (var v in _result.Items)
            {
                v.TimeInfo = Utils.GetDateString(v.ProgStart, v.ProgEnd);
                if (v.ChannelImage == null)
                {
                    v.ChannelImage = new BitmapImage();
                    v.ChannelImage.BeginInit();
                    v.ChannelImage.CacheOption = BitmapCacheOption.None;
                    v.ChannelImage.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    v.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
                    v.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    v.ChannelImage.UriSource = new Uri(v.ChannelImageUri, UriKind.RelativeOrAbsolute);
                    v.ChannelImage.EndInit();
                }
            }
            // Status shows total count, page count and current page as given by the result.
            dgvSearch.ItemsSource = _result.Items;
            string info = string.Format("Всего найдено: {0} \tСтраниц: {1} \tТекущая страница: {2}",
                _result.Count, _result.Pages, _result.CurrentPage);
            txtStatus.Text = info;
            // Puts the result's text back into the box when it differs, so paging continues the
            // query that was actually run.
            if (SearchBox.Text != _result.SearchText)
                SearchBox.Text = _result.SearchText;
            int nPage = 0;
            int.TryParse(_result.CurrentPage, out nPage);
            int nCountPages = 0;
            int.TryParse(_result.Pages, out nCountPages);
            // Example: Pages "5" and CurrentPage "2" enable both buttons; on page 5 only previous
            // is enabled; with one page or unparsable numbers both are disabled.
            btnNext.IsEnabled = (nCountPages != 0 && nPage < nCountPages);
            btnPrev.IsEnabled = (nCountPages > 1 && nPage > 1);

            cmbPages.IsEnabled = true;
            // The handler is detached while items and selection are changed in code, otherwise
            // setting SelectedItem would start another search for the page just shown.
            cmbPages.SelectionChanged -= CmbPages_SelectionChanged;
            // The page list is rebuilt only when the page count changes, which keeps it stable
            // while paging through one result set.
            if (cmbPages.Items.Count != nCountPages)
            {
                cmbPages.Items.Clear();
                for (int ii = 1; ii <= nCountPages; ii++)
                    cmbPages.Items.Add(ii);
            }
            // Items are boxed ints, so assigning the page number selects the matching entry by
            // value.
            cmbPages.SelectedItem = nPage;
            cmbPages.SelectionChanged += CmbPages_SelectionChanged;
        }

        /// <summary>
        /// Fetches the page the user picked, reusing the last search text.
        /// </summary>
        private void CmbPages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_result != null)
                StartSearch(_result.SearchText, (int)cmbPages.SelectedItem);
        }

        /// <summary>
        /// Enter runs the same path as the search button.
        /// </summary>
        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                btnSearch_Click(null, null);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the layout from shifting when the clear button
        /// toggles.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            btnSearchClear.Visibility = SearchBox.Text.Trim() != "" ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Plays a search hit from its start: the hit is converted into an EpgPlayedInfo whose
        /// position equals its start time and whose RegHours is fixed to "336".
        /// </summary>
        private void mnuPlay_Click(object sender, RoutedEventArgs e)
        {
            var si = (sender as FrameworkElement).DataContext as SearchItem;
            if (si != null)
            {
                EpgPlayedInfo newEpg = new EpgPlayedInfo()
                {
                    ChannelID = si.ChannelID,
                    ChannelImage = si.ChannelImage,
                    ChannelName = si.ChannelName,
                    CurrentPosition = si.ProgStart,
                    ProgStart = si.ProgStart,
                    ProgDescription = si.ProgDescription,
                    ProgEnd = si.ProgEnd,
                    ProgName = si.ProgName,
                    Protected = si.Protected,
                    RegHours = "336"
                };
                FirePlay(newEpg, false);
            }
        }

        /// <summary>
        /// Adds a search hit to the saved programs through the settings object and mirrors it into
        /// _myProgs only when AddMyProgram reports success.
        /// </summary>
        private void mnuAddFav_Click(object sender, RoutedEventArgs e)
        {
            var si = (sender as FrameworkElement).DataContext as SearchItem;
            if (si != null)
            {
                XmlSettings.EpgSerialized newEpg = new XmlSettings.EpgSerialized()
                {
                    ChannelID = si.ChannelID,
                    ChannelName = si.ChannelName,
                    CurrentPosition = si.ProgStart,
                    ProgStart = si.ProgStart,
                    ProgDescription = si.ProgDescription,
                    ProgEnd = si.ProgEnd,
                    ProgName = si.ProgName,
                    Protected = si.Protected,
                    RegHours = "336"
                };
                if (_settings.AddMyProgram(newEpg))
                {
                    EpgPlayedInfo my = new EpgPlayedInfo()
                    {
                        ChannelID = newEpg.ChannelID,
                        ChannelName = newEpg.ChannelName,
                        CurrentPosition = newEpg.CurrentPosition,
                        ProgDescription = newEpg.ProgDescription,
                        ProgEnd = newEpg.ProgEnd,
                        ProgName = newEpg.ProgName,
                        ProgStart = newEpg.ProgStart,
                        Protected = newEpg.Protected,
                        RegHours = newEpg.RegHours,
                        TimeInfo = Utils.GetDateString(newEpg.ProgStart, newEpg.ProgEnd)
                    };
                    my.ChannelImage = new BitmapImage();
                    my.ChannelImage.BeginInit();
                    my.ChannelImage.CacheOption = BitmapCacheOption.None;
                    my.ChannelImage.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    my.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
                    my.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    my.ChannelImage.UriSource = new Uri(m_user.GetChannelImage(newEpg.ChannelID), UriKind.RelativeOrAbsolute);
                    my.ChannelImage.EndInit();
                    // Uses the same key as elsewhere to carry over a resume position from the
                    // last-played list.
                    var e1 = _lastPlayed.Where(
                        (v) =>
                        {
                            return (v.ChannelID == my.ChannelID &&
                                    v.ProgName == my.ProgName &&
                                    v.ProgStart == my.ProgStart);
                        })
                        .FirstOrDefault();
                    if (e1 != null)
                        my.CurrentPosition = e1.CurrentPosition;
                    _myProgs.Add(my);
                }

                // The confirmation popup is shown whether or not the program was added.
                popupChannels.IsOpen = false;
                // The popup is anchored to the container of the first search result, not the
                // clicked item.
                var itm = dgvSearch.Items[0];
                var EpgC = dgvSearch.ItemContainerGenerator.
                         ContainerFromItem(itm) as ListBoxItem;
                popText.Text = "Добавлено в мои передачи !";
                popupChannels.PlacementTarget = EpgC;
                popupChannels.PopupAnimation = PopupAnimation.Slide;
                popupChannels.AllowsTransparency = true;
                popupChannels.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                popupChannels.IsOpen = true;
            }
        }
    }
}
