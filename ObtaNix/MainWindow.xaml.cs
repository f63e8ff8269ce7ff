/*
 * Runs the main window of a TV client: it signs a TvUser in, shows categories, channels and a
 * dated program guide, and plays live or archived streams in myTvControl. The constructor wires
 * handlers and applies stored layout and font settings. The first content render reads the saved
 * credentials and calls Connect. TvUser events are marshalled onto the UI thread with
 * Dispatcher.Invoke and drive a chain of login, channel and category binding, and guide filling.
 * Shared state (current_category, current_channel, current_epg, current_epg_date, code) ties the
 * lists to playback, and a 30-second timer refreshes current-program progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObtaNix
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using System.Windows.Media.Imaging;
	using TvCore;

	using ListBox = System.Windows.Controls.ListBox;
	using Point = System.Windows.Point;
	using ContextMenu = System.Windows.Controls.ContextMenu;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{

		#region private fields

		/// <summary>
		/// Last mouse position seen during a day-strip drag, relative to the window; (0,0) means no
		/// earlier sample, and dgvDays_MouseLeftButtonUp resets it to that.
		/// </summary>
		private Point _prevPoint;
		/// <summary>
		/// Window state saved by FullScreenOn and restored by FullScreenOff.
		/// </summary>
		private WindowState _winState;
		/// <summary>
		/// Position, relative to the window root, where a press on a Favorites channel began;
		/// ListBoxItem_MouseMove_1 measures drag distance from it.
		/// </summary>
		private Point _startPoint;
		/// <summary>
		/// Offset last passed to SetDaysOffsetAnimated; Animate_Completed applies it again as a
		/// real margin once the animation ends.
		/// </summary>
		private double _moveMargin;
		/// <summary>
		/// Target width of the channel column animation, written as the real width by
		/// Anim_Completed.
		/// </summary>
		private double _chanAnimWidth;
		/// <summary>
		/// Key passed to Cipher.Encrypt and Cipher.Decrypt for the stored user name and password.
		/// </summary>
		private string       ps            = "enEN1234";
		/// <summary>
		/// Points added to the base channel-list font sizes, changed in 0.5 steps and kept within
		/// plus or minus m_font_max_increment.
		/// </summary>
		private double       m_font_increment;
		/// <summary>
		/// Entries of the day strip, built by FillDays in ascending date order and searched by date
		/// when the calendar selection changes.
		/// </summary>
		private List<MyDay>  myDays        = new List<MyDay>();
		/// <summary>
		/// Same as m_font_increment, but for the guide (EPG) list fonts.
		/// </summary>
		private double       m_font_epg_increment;
		/// <summary>
		/// True between a left press on the day strip and the next left-button release;
		/// ListBoxItem_MouseMove scrolls the strip only while it is set.
		/// </summary>
		private bool         isDayDragging;
		/// <summary>
		/// Set by a press on a channel while the Favorites category is shown; a drag-reorder can
		/// start only while it is set, and any left release in the window clears it.
		/// </summary>
		private bool         _isChannelsClicked = false;

		/// <summary>
		/// A running program counts as having an archive only after it has been on longer than this
		/// (7 minutes); Frm_OnPlay also uses it to choose live over archive.
		/// </summary>
		private TimeSpan     tspRecordEnable = TimeSpan.FromMinutes(7);
		/// <summary>
		/// Context menu opened most recently, either the channel or the guide menu; stays null
		/// until one has opened, which makes the font label methods stop early.
		/// </summary>
		private ContextMenu  mnuChannels = null;

		/// <summary>
		/// Makes OnContentRendered start the login only once.
		/// </summary>
		private bool _shown = false;
		/// <summary>
		/// Session object, created on the first Connect and reused, with its event subscriptions,
		/// on later reconnects.
		/// </summary>
		private TvUser m_tv_user = null;
		/// <summary>
		/// Plain credentials, taken from decrypted settings or from the login dialog, and passed to
		/// TvUser by Connect.
		/// </summary>
		private string user_name;
		private string user_password;
		/// <summary>
		/// Channel whose guide is shown and whose details drive playback; cleared on a category
		/// change and replaced by a built Channel in Frm_OnPlay.
		/// </summary>
		private Channel current_channel;
		/// <summary>
		/// Set only when the channel selection changes; the calendar handler reloads the guide for
		/// this channel.
		/// </summary>
		private Channel selected_channel;
		private Category current_category;
		/// <summary>
		/// Index in dgvEpg of the program now running, or -1; SetEpgFlags sets it and FillEpg
		/// resets it.
		/// </summary>
		private int k_row = -1;
		/// <summary>
		/// Guide list bound to dgvEpg whose Status, HasRecord and progress values SetEpgFlags
		/// updates in place.
		/// </summary>
		private List<EPGInfo> current_epg = null;
		/// <summary>
		/// What was last handed to myTvControl.Play; read by SetCurrentProgram, SaveLastProgram and
		/// the program-changed handler.
		/// </summary>
		private CurrentInfo current_program = null;

		/// <summary>
		/// Collapsed width of the channel column; widths above it count as expanded.
		/// </summary>
		int min_chan_width = 125;
		/// <summary>
		/// Width used when expanding the channel column and no larger earlier width is known.
		/// </summary>
		int def_chan_width = 210;

		/// <summary>
		/// сворачивание панели каналов
		/// </summary>
		double last_chan_width = 210;

		/// <summary>
		/// Indexed by (int)DayOfWeek, so Sunday is entry 0.
		/// </summary>
		string[] daysArr = new string[] { "воскресенье", "понедельник", "вторник", "среда", "четверг", "пятница", "суббота" };
		/// <summary>
		/// Refreshes current-program progress; started only in BindCategories, once the categories
		/// are bound.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer m_timer_update_epg;
		/// <summary>
		/// Day whose guide is shown; changed by the calendar and by HistoryBack and HistoryForward.
		/// </summary>
		private DateTime current_epg_date = DateTime.Now;
		/// <summary>
		/// Lets SetEpgFlags scroll to the running program only once after each FillEpg, so later
		/// timer ticks keep the user's scroll position.
		/// </summary>
		private bool _isEpgAutoScrolled;
		/// <summary>
		/// Timer period in milliseconds (30 seconds).
		/// </summary>
		private int interval_update_epg = 30000;
        #endregion

        /// <summary>
        /// Local time shifted by TvUser.TimeDIFF milliseconds; every guide status, progress and
        /// archive comparison in this window uses it instead of DateTime.Now.
        /// </summary>
        public DateTime DateNow
        {
            get
            {
                return DateTime.Now.AddMilliseconds(TvCore.TvUser.TimeDIFF);
            }
        }

		#region Font stuff
		/// <summary>
		/// Limit for both font increments; with 0.5 steps they range from -6 to +6.
		/// </summary>
		double m_font_max_increment = 6.0;
		/// <summary>
		/// Defaults only; the constructor overwrites all six sizes with the XAML resource values,
		/// and the increments are added on top of them.
		/// </summary>
		private double base_channel_font_size = 15;
		private double base_channel_program_font_size = 12;
		private double base_channel_time_font_size = 10;
		private double base_epg_font_size = 15;
		private double base_epg_program_font_size = 12;
		private double base_epg_time_font_size = 10;

		#endregion

		private string code;
		private XmlSettings _settings;

		#region Launch and Close

		public MainWindow()
		{
			// Must run first, because everything below reads named elements and window resources
			// created from XAML.
			this.InitializeComponent();
			this.ContentRendered += MainWindow_ContentRendered;
			// Set Icon
			var icon = Utils.GetIcon();
			if (icon != null)
				this.Icon = icon;

			// Base sizes are read here, before LoadAppSettings writes base plus increment into the
			// same resource keys; reading them after that would add the increment twice.
			base_channel_font_size = (double)this.Resources["fntChannelChannelName"];
			base_channel_program_font_size = (double)this.Resources["fntChannelProgramName"];
			base_channel_time_font_size = (double)this.Resources["fntChannelTime"];
			base_epg_font_size = (double)this.Resources["fntEpgChannelName"];
			base_epg_program_font_size = (double)this.Resources["fntEpgProgramName"];
			base_epg_time_font_size = (double)this.Resources["fntEpgTime"];
			
			_settings = XmlSettings.Instance;
			// The date label, for example "05 March, Friday" shown in the UI culture, is rewritten
			// on each calendar change.
			dtDate.Text = DateTime.Now.ToString("dd MMMM, dddd");
			Calendar2.SelectedDate = DateTime.Now;
			var cal_lang = System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU");
			Calendar2.Language = cal_lang;

			// The calendar range (14 days back, 7 ahead) matches the limits that HistoryBack and
			// HistoryForward stop at.
			Calendar2.DisplayDateStart = DateTime.Now.AddDays(-14);
			Calendar2.DisplayDateEnd = DateTime.Now.AddDays(7);

			myTvControl.OnMyDoubleClick += MyTvControl_OnMyDoubleClick;
			dgvCats.SelectionChanged += DgvCats_SelectionChanged;
			dgvChannels.SelectionChanged += DgvChannels_SelectionChanged;
			// The timer is only set up here; nothing polls until categories are bound.
			m_timer_update_epg = new System.Windows.Threading.DispatcherTimer();
			m_timer_update_epg.Interval = TimeSpan.FromMilliseconds(interval_update_epg);
			m_timer_update_epg.Tick += M_timer_update_epg_Tick;
			Calendar2.SelectedDatesChanged += Calendar2_SelectedDatesChanged;
			Calendar2.FirstDayOfWeek = DayOfWeek.Sunday;
			this.Closing += MainWindow_Closing;
			myTvControl.OnSaveLastProgram += MyTvControl_OnSaveLastProgram;
			mnuSettings.Opened += MnuSettings_Opened;
			LoadAppSettings();

			SearchBox.KeyDown += SearchBox_KeyDown;
			dgvDays.MouseMove += DgvDays_MouseMove;
			// FillDays selects today's entry before SelectionChanged is hooked on the next line,
			// so that first selection does not feed back into the calendar.
			FillDays();
			dgvDays.SelectionChanged += DgvDays_SelectionChanged;
			// Day-strip dragging is tracked on the whole window, so the strip keeps following the
			// pointer after it leaves the strip.
			this.PreviewMouseMove += ListBoxItem_MouseMove;
			// Any left-button release ends both a day-strip drag and a pending channel drag.
			this.PreviewMouseLeftButtonUp += MainWindow_PreviewMouseLeftButtonUp;
			SearchBox.TextChanged += SearchBox_TextChanged;
			ctrDays.Visibility = Visibility.Visible;
			if (_settings.Options.IsDarkTheme)
				SetDarkTheme(true);
		}

		/// <summary>
		/// Listens for WM_SHOWME, which a second start of the app posts.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// The window handle exists only from this point, so the hook for WM_SHOWME is added
			// here.
			System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle).AddHook(WndProc);
		}

		/// <summary>
		/// Restores a minimized window and brings it to the front on WM_SHOWME; it never sets
		/// handled, so every message still reaches default processing.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg == NativeMethods.WM_SHOWME)
			{
				if (WindowState == WindowState.Minimized)
					WindowState = WindowState.Normal;
				Activate();
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// The size hook is added only after the first render, when the day items have real widths
		/// to measure.
		/// </summary>
		private void MainWindow_ContentRendered(object sender, EventArgs e)
		{
			ctrDays.SizeChanged += CtrDays_SizeChanged;
			// Shifts the strip so its right end, the latest days, is in view.
			ScrollDaysLeft();
		}

		private void CtrDays_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			System.Console.Write("");
			ScrollDaysLeft();
		}

		private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The clear button shows only while the search box holds more than whitespace.
			btnSearchClear.Visibility = SearchBox.Text.Trim() != "" ? Visibility.Visible : Visibility.Hidden;
		}

		private void MainWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			isDayDragging = false;
			_isChannelsClicked = false;
		}

		private void DgvDays_MouseMove(object sender, MouseEventArgs e)
		{
			if (isDayDragging)
			{
				System.Console.Write("");
			}
		}

		/// <summary>
		/// Choosing a day pushes its date into Calendar2; that control's SelectedDatesChanged
		/// handler then loads the guide.
		/// </summary>
		private void DgvDays_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dgvDays.SelectedItem != null)
			{
				var item = dgvDays.SelectedItem as MyDay;

				if (item != null)
				{
					Calendar2.SelectedDate = item.Date;
					Calendar2.DisplayDate = item.Date;

				}
			}
		}

		/// <summary>
		/// Builds 16 day entries: prevDate starts three days ahead and steps back one day before
		/// each use, so the entries run from two days ahead down to 13 days back. Five dates near
		/// today get relative labels and the rest get the weekday name from daysArr. They are then
		/// sorted ascending and bound to dgvDays.
		/// </summary>
		private void FillDays()
		{
			DateTime dt = DateTime.Now;
			DateTime prevDate = dt.AddDays(3);

			int delta_days = 15;

			myDays = new List<MyDay>();

			// Example: i=15 gives now+2 days, i=14 gives now+1, and so on down to i=0, which gives
			// now-13.
			for (int i = delta_days; i >= 0; i--)
			{

				prevDate = prevDate.AddDays(-1);
				string strDay =
					(prevDate.Date == DateTime.Now.AddDays(1).Date ? "завтра" :
					prevDate.Date == DateTime.Now.Date ? "сегодня" :
					prevDate.Date == DateTime.Now.AddDays(-1).Date ? "вчера" :
					prevDate.Date == DateTime.Now.AddDays(-2).Date ? "позавчера" :
					prevDate.Date == DateTime.Now.AddDays(2).Date ? "послезавтра" :
					daysArr[(int)prevDate.DayOfWeek]);
				myDays.Add(new MyDay() { DayName = strDay, Date = prevDate });
			}
			myDays = myDays.OrderBy(x => x.Date).ToList();
			dgvDays.ItemsSource = myDays;
			// Re-selects the strip entry for the calendar's current date, if that date lies in the
			// strip.
			if (Calendar2.SelectedDate != null)
			{
				var selDate = Calendar2.SelectedDate.Value;
				var curDay = myDays.Where(c => c.Date.Date == selDate.Date).FirstOrDefault();
				if (curDay != null)
					dgvDays.SelectedItem = curDay;
			}
		}

		private void SearchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter runs the same path as the search button, with null sender and args, but
				// only for non-blank text.
				if (!String.IsNullOrEmpty(SearchBox.Text.Trim()))
				{
					btnSearch_Click(null, null);
				}
			}
		}



		/// <summary>
		/// Загрузка настроек Программы
		/// </summary>
		private void LoadAppSettings()
		{
			// The window always opens at the top-left offset; only size and maximized state are
			// restored.
			this.Left = 10;
			this.Top = 10;

            int channelsSplitterPosition = _settings.Options.ChannelsSplitterPosition;
			// A stored splitter of 0 or above 1024 is replaced by 350; the EPG splitter below
			// falls back to 490 the same way.
			channelsSplitterPosition = (channelsSplitterPosition == 0 || channelsSplitterPosition > 1024) ? 350 : channelsSplitterPosition;
			column1.Width = new GridLength(channelsSplitterPosition);

			int epgSplitterPosition = _settings.Options.EpgSplitterPosition;
			epgSplitterPosition = (epgSplitterPosition == 0 || epgSplitterPosition > 1024) ? 490 : epgSplitterPosition;
			column2.Width = new GridLength(epgSplitterPosition);

			int width = _settings.Options.Width;
			// Sizes below 400 wide or 200 high are treated as unset and become 1200 by 700.
			width = (width < 400) ? 1200 : width;

			int height = _settings.Options.Height;
			height = (height < 200) ? 700 : height;

			// When maximized, the stored size is not applied, so the restored size comes from
			// XAML.
			if (_settings.Options.IsMaximazed)
			{
				WindowState = WindowState.Maximized;
			}
			else
			{
				Width = width;
				Height = height;
			}
			// A stored increment outside plus or minus 6 resets to 0.
			m_font_increment = (Math.Abs(_settings.Options.Delta_Font_Channels) <= m_font_max_increment) ? _settings.Options.Delta_Font_Channels : 0;
			m_font_epg_increment = (Math.Abs(_settings.Options.Delta_Font_Epg) <= m_font_max_increment) ? _settings.Options.Delta_Font_Epg : 0;
			
			// At startup mnuChannels is still null, so these two calls only write font resources
			// and return before saving settings.
			SetFontLabel();
			SetFontEpgLabel();


		}

		/// <summary>
		/// Сохранить настройки Программы
		/// </summary>
		private void SaveAppSettings()
		{
			// Column widths are truncated to whole pixels when stored.
			_settings.Options.ChannelsSplitterPosition = (int)column1.Width.Value;
			_settings.Options.EpgSplitterPosition = (int)column2.Width.Value;

			_settings.Options.IsMaximazed = this.WindowState == WindowState.Maximized;
			// Size is stored only in the Normal state, so closing while maximized or minimized
			// keeps the last normal size.
			if (this.WindowState == WindowState.Normal)
			{
				_settings.Options.Height = (int)Math.Truncate(this.Height);
				_settings.Options.Width = (int)Math.Truncate(this.Width);
			}

			_settings.SaveSettings();
		}


		private void MnuSettings_Opened(object sender, RoutedEventArgs e)
		{
			// Items that need a session are enabled only while the user is logged in.
			bool isLogedIn = (m_tv_user != null && m_tv_user.IsLogedIn);
			mnuServiceSettings.IsEnabled = isLogedIn;
			mnuNews.IsEnabled = isLogedIn;
			mnuCats.IsEnabled = isLogedIn;
			mnuMyProg.IsEnabled = isLogedIn;
		}

		#endregion

		#region ChannelsListPrivate Methods

		/// <summary>
		/// Starts a drag-reorder of a channel, only in the Favorites category, only after a press
		/// recorded by DgvChannels_PreviewMouseLeftButtonDown, and only once the pointer has moved
		/// past the system drag distance on either axis.
		/// </summary>
		private void ListBoxItem_MouseMove_1(object sender, MouseEventArgs e)
		{
			if (!_isChannelsClicked)
				return;

			if (sender is ListBoxItem)
			{
				var item = sender as ListBoxItem;

				if (item.DataContext is Channel)
				{
					if (current_category != null && current_category.ID == TvUser.FavoritesID)
					{
						Point position = e.GetPosition(null);
						Vector vv = _startPoint - position;

						if (e.LeftButton == MouseButtonState.Pressed)
						{
							// As soon as the mouse is moved by some amount, you have to start the drag.
							// By doing this during the MouseMove event rather than during the MouseDown event,
							// you allow the user to double-click in the listbox or click on the ScrollBar
							// without starting a drag.
							// A listbox usually starts dragging as soon as the left mouse button goes down over a listboxitem.
							// That's not the user experience we want here.
							if (Math.Abs(vv.X) > SystemParameters.MinimumHorizontalDragDistance ||
								Math.Abs(vv.Y) > SystemParameters.MinimumVerticalDragDistance)
							{
								// DoDragDrop returns only after the drop finishes; the dragged
								// item is then selected again.
								DragDrop.DoDragDrop(item, item.DataContext, DragDropEffects.Move);
								item.IsSelected = true;
							}
						}
					}
				}
			}
		}

		private void DgvChannels_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is ListBoxItem && (sender as ListBoxItem).DataContext is Channel)
			{
				if (current_category != null && current_category.ID == TvUser.FavoritesID)
				{
					_startPoint = e.GetPosition(null);
					_isChannelsClicked = true;
				}

			}
		}

		/// <summary>
		/// Moves the dropped channel to the target's index in the Favorites list and sends that
		/// index to the server. The list indices are used as positions in
		/// current_category.Channels, so both must be in the same order. Example: dragging index 4
		/// onto index 1 removes it at 4 and inserts it at 1, and former items 1 to 3 move down one
		/// place.
		/// </summary>
		private void listbox1_Drop(object sender, DragEventArgs e)
		{
			Channel Source = e.Data.GetData(typeof(Channel)) as Channel;
			Channel Target = ((ListBoxItem)(sender)).DataContext as Channel;

			if (Source == null || Target == null)
				return;

			if (current_category == null || current_category.ID != TvUser.FavoritesID)
				return;

			var sourceIndex = dgvChannels.Items.IndexOf(Source);
			var targetIndex = dgvChannels.Items.IndexOf(Target);

			// A drop on itself, or on an item not in the list, changes nothing.
			if (sourceIndex == targetIndex)
				return;

			if (sourceIndex == -1 || targetIndex == -1)
				return;

			current_category.Channels.RemoveAt(sourceIndex);
			current_category.Channels.Insert(targetIndex, Source);
			m_tv_user.UpdateFavoritesAsync(Source.ChannelID, targetIndex);
		}

		#endregion


		private void MyTvControl_OnSaveLastProgram(object Sender, TvShiftEventArgs Args)
		{
			// The event is marshalled onto the UI thread; Invoke waits until the save has run.
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				SaveLastProgram();
			}));
		}

		private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The player is released before the layout settings are saved.
			myTvControl.Release();

			SaveAppSettings();
		}

		private void ChannelsContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			System.Console.Write("");
		}

		private void AddFav(string ChannelID)
		{
			m_tv_user.Add2Fav(ChannelID);
		}

		private void RemoveFav(string ChannelID)
		{
			m_tv_user.RemoveFromFav(ChannelID);
		}

		private void ChannelsContextMenu_Opened(object sender, RoutedEventArgs e)
		{
		}

		private void EpgContextMenu_Opened(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Keeps the day strip in step with the calendar: the strip entry is selected when one
		/// matches, and the selection is cleared when the date lies outside the strip. It then
		/// closes the calendar popup and reloads the guide. A cleared calendar selection keeps the
		/// previous current_epg_date.
		/// </summary>
		private void Calendar2_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
		{
			if (Calendar2.SelectedDate != null)
			{
				var selDate = Calendar2.SelectedDate.Value;
				var curDay = myDays.Where(c => c.Date.Date == selDate.Date).FirstOrDefault();
				if (curDay != null)
				{
					if (dgvDays.SelectedItem != curDay)
						dgvDays.SelectedItem = curDay;
				}
				else
					dgvDays.SelectedItem = null;
			}
			Console.WriteLine(Calendar2.SelectedDate.ToString());
			popCalendar.IsPopupOpen = false;
			current_epg_date = Calendar2.SelectedDate ?? current_epg_date;
			dtDate.Text = current_epg_date.ToString("dd MMMM, dddd");
			FillEpg(selected_channel, current_epg_date);
		}

		private void M_timer_update_epg_Tick(object sender, EventArgs e)
		{
			// The timer is stopped while the work runs, so a slow refresh cannot overlap the next
			// tick; errors are only logged, so the timer always restarts.
			m_timer_update_epg.Stop();
			try
			{
				UpdateCategoryEpg(current_category);
				SetEpgFlags();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Update programs error: " + ex.Message);
			}
			m_timer_update_epg.Start();
		}

		private void DgvChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count > 0)
			{
				// Only the first added item counts; its guide is loaded for the date already
				// chosen.
				Channel channel = e.AddedItems[0] as Channel;
				if (channel != null)
				{
					current_channel = channel;
					selected_channel = channel;
					dgvEpg.ItemsSource = null;
					FillEpg(current_channel, current_epg_date);
				}
			}
		}

		/// <summary>
		/// Shows a channel's guide for one day from its cached EPG_HISTORY, sorted by start time.
		/// When the cache has nothing for that day it shows the progress bar and asks the server
		/// for that day and, after 500 ms on a background task, the day before. Those replies come
		/// back through m_tv_user_OnEPGReceived into PopulateEPG, which fills the list if the date
		/// still matches.
		/// </summary>
		private void FillEpg(Channel channel, DateTime Date)
		{
			if (channel == null)
				return;

			k_row = -1;
			piCurrentLogo2.Source = channel.ChannelImage;
			lblCurrentChannel2.Text = channel.ChannelName;
			_isEpgAutoScrolled = false;

			if (channel == null)
				return;

			dgvEpg.ItemsSource = null;
			List<EPGInfo> lst = channel.EPG_HISTORY.Where(e => e.Date.Date == Date.Date).OrderBy(x => x.ProgStart).ToList();
			if (lst == null || lst.Count == 0)
			{ 
				progressEpg.Visibility = Visibility.Visible;
				m_tv_user.GetEpgByDateAsync(channel, Date);
				Task.Factory.StartNew(() => { Thread.Sleep(500); m_tv_user.GetEpgByDateAsync(channel, Date.AddDays(-1)); });
				return;
			}
			dgvEpg.ItemsSource = lst;
			current_epg = lst;
			SetEpgFlags();
		}

		/// <summary>
		/// Marks each shown program as Current, HasRecord or NoRecord against DateNow. The archive
		/// window reaches RegHours hours back; an unparsable RegHours gives 0. A running program
		/// gets HasRecord only when the channel has archive hours and the program has run longer
		/// than tspRecordEnable. Its progress is the elapsed share of its length. Past programs
		/// inside the window become HasRecord; everything else, future programs included, becomes
		/// NoRecord.
		/// </summary>
		private void SetEpgFlags()
		{
			if (current_epg == null || current_epg.Count == 0)
				return;

			int recHours = 0;
			int.TryParse(current_channel.RegHours, out recHours);
			DateTime track_back_global = DateNow.AddHours(-recHours);


			for (int i = 0; i < current_epg.Count; i++)
			{
				if (current_epg[i].ProgStart < DateNow && current_epg[i].ProgEnd >= DateNow)
				{
					current_epg[i].Status = EpgStatus.Current;
					if (current_channel.RegHours != null && current_channel.RegHours != "" && current_channel.RegHours != "0" &&
						DateNow - current_epg[i].ProgStart > tspRecordEnable)
						current_epg[i].HasRecord = true;

					//вычисляем прогресс текущей передачи
					TimeSpan dur = current_epg[i].ProgEnd - current_epg[i].ProgStart;
					TimeSpan dur2 = DateNow - current_epg[i].ProgStart;
					// Example: program 20:00 to 21:00 at 20:15 gives 900 s of 3600 s, so 25;
					// overrun values are capped at 100.
					double perc = (dur2.TotalSeconds * 100) / dur.TotalSeconds;
					perc = perc > 100 ? 100 : perc;
					current_epg[i].CurrentProgress = perc;

					// прокручваем в список до текущей программы
					if (i < dgvEpg.Items.Count)
					{
						k_row = i;

						if (!_isEpgAutoScrolled)
						{
							// Selects the running program once, then scrolls the next row into
							// view so one later program shows below it; for the last row it
							// scrolls that row itself.
							dgvEpg.SelectedItem = dgvEpg.Items[i];
							if (i < dgvEpg.Items.Count - 1)
								dgvEpg.ScrollIntoView(dgvEpg.Items[i + 1]);
							else
								dgvEpg.ScrollIntoView(dgvEpg.Items[i]);
							_isEpgAutoScrolled = true;
						}
					}
				}
				else if (current_epg[i].ProgEnd < DateNow && current_epg[i].ProgStart >= track_back_global)
				{
					if (current_epg[i].ProgStart < DateNow)
						current_epg[i].Status = EpgStatus.HasRecord;
				}
				else
					current_epg[i].Status = EpgStatus.NoRecord;

			}

		}

		/// <summary>
		/// Runs only once item containers exist and there is a running-program row; it adds up the
		/// desired heights of the rows above the row before it, then unhooks itself so the sum is
		/// taken once.
		/// </summary>
		private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
		{
			if (dgvEpg.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
			{
				return;
			}

			if (dgvEpg.Items == null)
				return;

			try
			{

			if (dgvEpg.Items.Count == 0)
				return;

			double dist = 0;
			if (k_row == -1 || k_row >= dgvEpg.Items.Count)
				return;

				// For k_row 0 the limit stays 0; otherwise it is one row earlier.
				double pos_prog = k_row > 0 ? (k_row-1) : k_row;

				for (int i = 0; i < dgvEpg.Items.Count; i++)
				{
					if (i == pos_prog)
						break;

					var dragItem = (ListBoxItem)dgvEpg.ItemContainerGenerator.ContainerFromItem(dgvEpg.Items[i]);

					if (dragItem != null)
						dist += dragItem.DesiredSize.Height;
				}

			dgvEpg.ItemContainerGenerator.StatusChanged -= this.ItemContainerGenerator_StatusChanged;
			}
			catch(Exception ex)
			{
				Console.Write(ex.Message);
			}
		}

		/// <summary>
		/// A category change clears both lists and the current channel. Channels already cached on
		/// the category are shown at once. Otherwise they are requested asynchronously, and the
		/// reply arrives in PopulateChannels(string). The Favorites category is never requested
		/// here.
		/// </summary>
		private void DgvCats_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count > 0)
			{
				Category cat = e.AddedItems[0] as Category;
				dgvChannels.ItemsSource = null;
				dgvEpg.ItemsSource = null;
				current_channel = null;

				if (cat != null)
				{
					current_category = cat;
					lblCurrenctCat.Text = current_category.Name_RU;
					if (cat.Channels != null)
					{
						PopulateChannels(cat.Channels);
						return;
					}

					if (m_tv_user != null)
					{
						if (cat.ID != TvUser.FavoritesID)
						{
							progressChannels.Visibility = Visibility.Visible;
							m_tv_user.LoadChannelsAsync(cat);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates a logo bitmap for each channel that has a URI but no image yet, and binds the
		/// list. Selecting item 0 raises DgvChannels_SelectionChanged, which loads that channel's
		/// guide; then current programs and progress are refreshed for the category.
		/// </summary>
		private void PopulateChannels(IList<Channel> Channels)
		{
			foreach (Channel item in Channels)
			{
				if (item.ChannelImage == null && item.ChannelImageUri != null)
				{
					item.ChannelImage = new BitmapImage();
					item.ChannelImage.BeginInit();
					item.ChannelImage.CacheOption = BitmapCacheOption.None;
					// Bypassing the request cache and the image cache makes each new bitmap fetch
					// the logo again instead of reusing a copy loaded earlier.
					item.ChannelImage.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
					item.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
					item.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
					item.ChannelImage.UriSource = new Uri(item.ChannelImageUri, UriKind.RelativeOrAbsolute);
					item.ChannelImage.EndInit();
				}
			}
			dgvChannels.ItemsSource = Channels;
			if (dgvChannels.Items.Count > 0)
				dgvChannels.SelectedItem = dgvChannels.Items[0];


			UpdateCategoryEpg(current_category);
		}

		#region Login

		protected override void OnContentRendered(EventArgs e)
		{
			base.OnContentRendered(e);

			if (_shown)
				return;

			this._shown = true;
			// Login starts after the first render, so the credential dialog can have the shown
			// window as its owner.
			GetUserName();

		}

		private void SetPosition()
		{
		}

		/// <summary>
		/// Decrypts the stored credentials; a failure only logs and leaves both empty. Empty values
		/// open the login dialog, and a cancelled dialog leaves the app without a connection.
		/// </summary>
		private void GetUserName()
		{
			user_name = "";
			user_password = "";
			try
			{
				user_name = Cipher.Decrypt(_settings.Options.UserName, ps);
				user_password = Cipher.Decrypt(_settings.Options.UserPassword, ps);
			}
			catch (Exception ex)
			{
				Console.Write(ex.Message);
			}

			if (user_name == "" || user_password == "" || user_name == null || user_password == null)
			{
				if (GetUserCredentials(null))
					Connect();
			}
			else
			{
				Connect();
			}
		}

		/// <summary>
		/// The first call creates the TvUser and subscribes all handlers. Later calls log out an
		/// active session and swap the credentials, which keeps the handlers from being added
		/// twice. The category filter comes from settings, with "1,2" when empty. After LoginAsync,
		/// login success leads to InitCats, then InitChannelsAsync, then BindCategories.
		/// </summary>
		private void Connect()
		{
			if (m_tv_user == null)
			{
				m_tv_user = new TvUser(user_name, user_password);
				myTvControl.Tv_User = m_tv_user;

				m_tv_user.OnLoginCompleted += m_tv_user_OnLoginCompleted;
				m_tv_user.OnInitChannelsComplete += m_tv_user_OnInitChannelsComplete;
				m_tv_user.OnEPGReceived += m_tv_user_OnEPGReceived;
				m_tv_user.OnChannelsLoadComplete += M_tv_user_OnChannelsLoadComplete;
				m_tv_user.OnLoginFailed += M_tv_user_OnLoginFailed;
				m_tv_user.OnServiceNotFound += M_tv_user_OnServiceNotFound;
				m_tv_user.OnConnectionFailed += M_tv_user_OnConnectionFailed;
				m_tv_user.OnInvalidProtectedCode += M_tv_user_OnInvalidProtectedCode;
				m_tv_user.OnCurrentEPGReceived += M_tv_user_OnCurrentEPGReceived;
				m_tv_user.OnLogoReceived += M_tv_user_OnLogoReceived;

				myTvControl.OnShift += CtrlVideo_OnShift;
				myTvControl.OnProgramChanged += MyTvControl_OnProgramChanged;
			}
			else
			{
				if (m_tv_user.IsLogedIn)
				{
					myTvControl.Stop();
					m_tv_user.LogOut();
				}
				m_tv_user.m_login = user_name;
				m_tv_user.m_password = user_password;
			}
			var strCats = _settings.Options.Categories;
			if (strCats == null || strCats == "")
				strCats = "1,2";

			List<string> filter = strCats.Split(new char[] { ',' }).ToList();
			m_tv_user.CategoriesFilter = filter;

			progressCommon.Visibility = Visibility.Visible;
			m_tv_user.LoginAsync();
		}

		private void M_tv_user_OnServiceNotFound(object Sender, TvEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				ServiceNotFound();
			}));
		}

		private void ServiceNotFound()
		{
			MessageBox.Show("Не найдены доступные сервисы !" + Environment.NewLine + "Возможно вам следует пополнить свой баланс !",
				"Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void M_tv_user_OnInvalidProtectedCode(object Sender, TvEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				InvalidCode();
			}));
		}

		/// <summary>
		/// Clearing the code makes the next protected channel ask for it again.
		/// </summary>
		private void InvalidCode()
		{
			code = null;
			MessageBox.Show("Неправильный код закрытых каналов !", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void M_tv_user_OnConnectionFailed(object Sender, TvEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				ConnectionFailed();
			}));
		}

		private void ConnectionFailed()
		{
			progressCommon.Visibility = Visibility.Hidden;
			MessageBox.Show("Ошибка соединения с сервером !", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void M_tv_user_OnLogoReceived(object Sender, TvLogoEventArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				PopulateLogo(Args.Logo);
			}));
		}

		/// <summary>
		/// A logo can belong to a channel listed in several categories, so every copy with that ID
		/// gets the new URI and a fresh bitmap. If the shown list still matches the current
		/// category's count, a popup opens above that channel's row; the same index is used in both
		/// lists.
		/// </summary>
		private void PopulateLogo(ChannelImage Logo)
		{
			if (m_tv_user == null || m_tv_user.AllCategories == null)
				return;

			foreach (Category item in m_tv_user.AllCategories)
			{
				if (item.Channels != null)
				{
					foreach (Channel channel in item.Channels)
					{
						if (channel.ChannelID == Logo.ChannelID)
						{
							channel.ChannelImageUri = Logo.LogoUri;
							channel.ChannelImage = null;
							channel.ChannelImage = new BitmapImage();
							channel.ChannelImage.BeginInit();
							channel.ChannelImage.CacheOption = BitmapCacheOption.None;
							channel.ChannelImage.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
							channel.ChannelImage.CacheOption = BitmapCacheOption.OnLoad;
							channel.ChannelImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
							channel.ChannelImage.UriSource = new Uri(channel.ChannelImageUri, UriKind.RelativeOrAbsolute);
							channel.ChannelImage.EndInit();
						}
					}
				}
			}

			if (current_category != null && current_category.Channels.Count == dgvChannels.Items.Count)
			{
				for (int i = 0; i < current_category.Channels.Count; i++)
				{
					if (current_category.Channels[i].ChannelID == Logo.ChannelID)
					{
						popupChannels.IsOpen = false;
						var item = dgvChannels.Items[i];
						var dragItem = (ListBoxItem)dgvChannels.ItemContainerGenerator.ContainerFromItem(item);
						popText.Text = "Логотип обновлен !";
						popupChannels.PlacementTarget = dragItem;
						popupChannels.PopupAnimation = PopupAnimation.Slide;
						popupChannels.AllowsTransparency = true;
						popupChannels.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
						popupChannels.IsOpen = true;
					}
				}
			}

		}

		private void MyTvControl_OnProgramChanged(object Sender, TvProgramChangedEventArgs Args)
		{
			// A live program that has ended may have changed the current guide entry, so guide
			// data is refreshed before the info panel.
			if (current_program != null && current_program.ProgramType == ProgType.Live)
			{
				UpdateCategoryEpg(current_category);
				SetEpgFlags();
			}
			SetCurrentProgram();
		}

		/// <summary>
		/// Asks for the archive URL at the new position; when none is returned, Shift(null) is
		/// passed to the player.
		/// </summary>
		private void CtrlVideo_OnShift(object Sender, TvShiftEventArgs Args)
		{
			RecordInfo rec = m_tv_user.GetRecTranslation(Args.ProgramInfo.Channel, code, Args.NewPosition);
			if (rec == null)
			{
				myTvControl.Shift(null);
				return;
			}
			Args.ProgramInfo.URL = rec.URL;
			Args.ProgramInfo.Position = Args.NewPosition;
			myTvControl.Shift(Args.ProgramInfo);
		}

		private void M_tv_user_OnLoginFailed(object Sender, TvEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				LoginFailed();
			}));
		}

		private void LoginFailed()
		{
			progressCommon.Visibility = Visibility.Hidden;
			// The dialog shows the error text; confirming reconnects, and each new failure repeats
			// this.
			if (GetUserCredentials("Неправильный логин или пароль !"))
				Connect();
		}

		private void M_tv_user_OnChannelsLoadComplete(object Sender, TvEvenChannelsLoadArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				PopulateChannels(Args.CategoryID);
			}));

		}

		/// <summary>
		/// A reply for a category that is no longer selected only hides the progress bar.
		/// </summary>
		private void PopulateChannels(string CategoryID)
		{
			progressChannels.Visibility = Visibility.Hidden;
			if (current_category.ID == CategoryID && current_category.Channels != null)
			{
				PopulateChannels(current_category.Channels);
			}
		}

		private void M_tv_user_OnCurrentEPGReceived(object Sender, TvCurrentEPGEventArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				SetCurrentEpg(Args.EPG);
			}));
		}

		/// <summary>
		/// The first entry of the reply becomes EPG_CURRENT on every channel instance with that ID,
		/// in all categories; an empty reply changes nothing.
		/// </summary>
		private void SetCurrentEpg(ChannelEpg EPG)
		{
			if (m_tv_user == null)
				return;

			foreach (Category item in m_tv_user.AllCategories)
			{
				if (item.Channels != null)
				{
					foreach (Channel channel in item.Channels)
					{
						if (channel.ChannelID == EPG.ChannelID && EPG.EPG.Count > 0)
						{
							channel.EPG_CURRENT = EPG.EPG[0];
						}
					}
				}
			}


		}

		private void m_tv_user_OnEPGReceived(object Sender, TvEPGEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				PopulateEPG(Args.EPG);
			}));
		}

		/// <summary>
		/// Each reply batch is shown only when it belongs to current_channel and its first entry
		/// falls on the shown date. It is appended to EPG_HISTORY of each matching channel in
		/// m_tv_user.Categories unless that history already holds an entry whose Date equals the
		/// batch's first Date. That is a full DateTime comparison, not a day comparison.
		/// </summary>
		private void PopulateEPG(List<ChannelEpg> Data)
		{
			if (Data == null)
				return;

			progressEpg.Visibility = Visibility.Hidden;
			foreach (ChannelEpg epg in Data)
			{
				if (epg.EPG == null || epg.EPG.Count == 0)
					continue;

				if (current_channel != null && current_channel.ChannelID == epg.ChannelID)
				{
					// спрашиваем дату
					if (current_epg_date.Date == epg.EPG[0].Date.Date)
					{
						dgvEpg.ItemsSource = epg.EPG;
						current_epg = epg.EPG;
						SetEpgFlags();
					}
				}

				foreach (Category cat in m_tv_user.Categories)
				{
					if (cat.Channels == null)
						continue;

					foreach (Channel ch in cat.Channels)
					{
						if (ch.ChannelID != epg.ChannelID)
							continue;

						if (ch.EPG_HISTORY.Where(e => e.Date == epg.EPG[0].Date).FirstOrDefault() == null)
						{
							ch.EPG_HISTORY.AddRange(epg.EPG);
						}
					}
				}
			}
		}
		/// <summary>
		/// Пользователь залогинился
		/// </summary>
		/// <param name="Sender"></param>
		/// <param name="Args"></param>
		private void m_tv_user_OnLoginCompleted(object Sender, TvEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				InitCats();
			}));
		}

		/// <summary>
		/// Списки каналов и категории загружены
		/// </summary>
		/// <param name="Sender"></param>
		/// <param name="Args"></param>
		private void m_tv_user_OnInitChannelsComplete(object Sender, TvEvenArgs Args)
		{
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				BindCategories();
			}));
		}

		/// <summary>
		/// Also called after the category filter changes; Start on a running timer leaves it
		/// running.
		/// </summary>
		private void BindCategories()
		{
			progressChannels.Visibility = Visibility.Hidden;
			dgvCats.ItemsSource = m_tv_user.Categories;
			m_timer_update_epg.Start();
			logoTop.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Инициализацию сервисов
		/// </summary>
		private void InitCats()
		{
			progressCommon.Visibility = Visibility.Hidden;
			if (m_tv_user != null)
			{
				progressChannels.Visibility = Visibility.Visible;
				m_tv_user.InitChannelsAsync();
			}
		}

		#endregion

		#region Full-screen
		// Для перевода на полноэкранный режим дважды кликните на видео области
		private void MyTvControl_OnMyDoubleClick()
		{
			ToggleView();
		}

		private void MyTvControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			Console.WriteLine("DOUBLE CLICK !!!!!");
			ToggleView();
		}

		private void ToggleView()
		{
			// The current flag is read before switching and stored only after the layout has
			// changed.
			bool on = !myTvControl.IsFullScreen;
			if (on)
			{
				FullScreenOn();
			}
			else
			{
				FullScreenOff();
			}
			myTvControl.IsFullScreen = on;
		}

		/// <summary>
		/// The player is removed from its panel before becoming the window content, because a WPF
		/// element can have only one parent. The state goes through Normal so that maximizing
		/// happens after the border is removed and resizing is disabled.
		/// </summary>
		private void FullScreenOn()
		{
			this.Topmost = true;
			wrapperTvControl.Children.Remove(myTvControl);
			this.Content = myTvControl;
			_winState = this.WindowState;
			this.WindowState = System.Windows.WindowState.Normal;
			this.WindowStyle = System.Windows.WindowStyle.None;

			this.ResizeMode = System.Windows.ResizeMode.NoResize;
			this.WindowState = System.Windows.WindowState.Maximized;
			this.Topmost = false;
		}

		private void FullScreenOff()
		{
			// The root layout must be window content again before the player can return to its
			// panel.
			this.Content = ctrlRoot;
			wrapperTvControl.Children.Add(myTvControl);
			this.ResizeMode = System.Windows.ResizeMode.CanResize;
			this.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
			this.WindowState = _winState;
		}
		#endregion

		#region Event handler
		private void DemoItemsListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// See if any of the parents of the mouse cursor is a scroll bar
			DependencyObject dep = (DependencyObject)Mouse.Captured;
			while (dep != null)
			{
				if (dep is ScrollBar)
					return;
				dep = VisualTreeHelper.GetParent(dep);
			}

			// Get the element that was clicked
			ListBoxItem lbi = ItemsControl.ContainerFromElement((ListBox)sender,
				(DependencyObject)e.OriginalSource) as ListBoxItem;

			if (lbi != null)
			{
				var item = lbi.DataContext as Category;
				if (item != null)
				{
					lblCurrenctCat.Text = item.Name_RU;
				}
			}
			MenuToggleButton.IsChecked = false;
		}

		private void dgvChannels_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Get the element that was clicked
			var lbi = ItemsControl.ContainerFromElement((ListBox)sender,
				(DependencyObject)e.OriginalSource) as ListBoxItem;

			if (lbi != null)
			{
				var item = lbi.DataContext as Channel;

			}
		}
		#endregion


		public void CalendarDialogOpenedEventHandler(object sender, MaterialDesignThemes.Wpf.DialogOpenedEventArgs eventArgs)
		{
		}
		public void CalendarDialogClosingEventHandler(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
		{
		}

		public void ClockDialogOpenedEventHandler(object sender, MaterialDesignThemes.Wpf.DialogOpenedEventArgs eventArgs)
		{
		}

		public void ClockDialogClosingEventHandler(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
		{
		}

		private void mnuUserSettings_Click(object sender, RoutedEventArgs e)
		{
			if (GetUserCredentials(null))
				Connect();
		}

		/// <summary>
		/// Opens the login dialog filled with the current credentials and an optional error text.
		/// The result is true only when the dialog is confirmed and both fields are non-empty; only
		/// then are the new values kept and saved encrypted.
		/// </summary>
		private bool GetUserCredentials(string ErrorMessage)
		{
			bool credOk = false;

			var l = new userLogin(user_name, user_password, ErrorMessage, this);
			if (l.ShowDialog() == true)
			{
				credOk = (l.UserName != "" && l.UserPassword != "");
				if (credOk)
				{
					user_name = l.UserName;
					user_password = l.UserPassword;
						SaveSettings();
				}
			}

			return credOk;
		}

		private void SaveSettings()
		{
			_settings.Options.UserName = Cipher.Encrypt(user_name, ps);
			_settings.Options.UserPassword = Cipher.Encrypt(user_password, ps);
			_settings.SaveSettings();
		}

		#region PlayerContext

		/// <summary>
		/// For each channel in the category, EPG_CURRENT is refreshed when missing or ended, and
		/// progress is stored on both the channel and its entry. Example: 45 minutes into a
		/// 90-minute program gives 50. Channels without a named current program keep their old
		/// progress.
		/// </summary>
		private void UpdateCategoryEpg(Category Cat)
		{
			if (Cat == null || Cat.Channels == null)
				return;

			foreach (Channel item in Cat.Channels)
			{
				if (item.EPG_CURRENT == null || item.EPG_CURRENT.ProgEnd < DateNow)
				{
					UpdateCurrentEpg(item);
				}

				if (item.EPG_CURRENT != null && item.EPG_CURRENT.ProgName != null)
				{
					TimeSpan dur = item.EPG_CURRENT.ProgEnd - item.EPG_CURRENT.ProgStart;
					TimeSpan dur2 = DateNow - item.EPG_CURRENT.ProgStart;
					double perc = (dur2.TotalSeconds * 100) / dur.TotalSeconds;
					perc = perc > 100 ? 100 : perc;
					item.CurrentProgress = perc;
					item.EPG_CURRENT.CurrentProgress = perc;
				}
			}
		}

		/// <summary>
		/// Takes the running program from local history if possible. Otherwise it asks the server:
		/// every time when the channel already had a named program, and once per channel
		/// (TryedGetEpg) when it never had one, so guideless channels are not asked again on each
		/// 30-second tick.
		/// </summary>
		private void UpdateCurrentEpg(Channel Ch)
		{
			var epg = Ch.EPG_HISTORY.Where(c => (c.ProgStart < DateNow && c.ProgEnd > DateNow)).FirstOrDefault();
			if (epg != null)
			{
				Ch.EPG_CURRENT = epg;
				return;
			}


			if (m_tv_user != null && m_tv_user.IsLogedIn)
			{
				if (Ch.EPG_CURRENT != null && Ch.EPG_CURRENT.ProgName != null)
					m_tv_user.GetCurrentEpgAsync(Ch.ChannelID);
				else if (!Ch.TryedGetEpg)
				{
					m_tv_user.GetCurrentEpgAsync(Ch.ChannelID);
					Ch.TryedGetEpg = true;
				}
			}
		}


		private void mnuAddFav_Click(object sender, RoutedEventArgs e)
		{
			Channel item = dgvChannels.SelectedItem as Channel;
			if (item != null)
				AddFav(item.ChannelID);
				
		}

		private void mnuRemoveFav_Click(object sender, RoutedEventArgs e)
		{
			Channel item = dgvChannels.SelectedItem as Channel;
			if (item != null)
				RemoveFav(item.ChannelID);
		}

		/// <summary>
		/// Adds the selected channel's current program to the saved list; a popup over the row
		/// confirms only when AddMyProgram reports a new entry.
		/// </summary>
		private void mnuAddMyProgs_Click(object sender, RoutedEventArgs e)
		{
			Channel item = dgvChannels.SelectedItem as Channel;
			if (item == null)
				return;

			var epg = item.EPG_CURRENT;
			XmlSettings.EpgSerialized ep = new XmlSettings.EpgSerialized();
			ep.ChannelID = current_channel.ChannelID;
			ep.ChannelName = current_channel.ChannelName;
			ep.ProgDescription = epg.ProgDescription;
			ep.ProgName = epg.ProgName;
			ep.ProgStart = epg.ProgStart;
			ep.ProgEnd = epg.ProgEnd;
			ep.Protected = current_channel.Protected;
			ep.RegHours = current_channel.RegHours;
			var added = _settings.AddMyProgram(ep);
			if (added)
			{
				popupChannels.IsOpen = false;
				var item2 = dgvChannels.SelectedItem;
				var dragItem = (ListBoxItem)dgvChannels.ItemContainerGenerator.ContainerFromItem(item2);
				popText.Text = "Добавлено в мои передачи !";
				popupChannels.PlacementTarget = dragItem;
				popupChannels.PopupAnimation = PopupAnimation.Slide;
				popupChannels.AllowsTransparency = true;
				popupChannels.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
				popupChannels.IsOpen = true;
			}
		}

		private void mnuAddMyProgs2_Click(object sender, RoutedEventArgs e)
		{
			// Same as above, but for the selected guide row of current_channel.
			EPGInfo epg = dgvEpg.SelectedItem as EPGInfo;
			if (epg == null)
				return;

			XmlSettings.EpgSerialized ep = new XmlSettings.EpgSerialized();
			ep.ChannelID = current_channel.ChannelID;
			ep.ChannelName = current_channel.ChannelName;
			ep.ProgDescription = epg.ProgDescription;
			ep.ProgName = epg.ProgName;
			ep.ProgStart = epg.ProgStart;
			ep.ProgEnd = epg.ProgEnd;
			ep.Protected = current_channel.Protected;
			ep.RegHours = current_channel.RegHours;
			var added = _settings.AddMyProgram(ep);
			if (added)
			{
				popupChannels.IsOpen = false;
				var item2 = dgvEpg.SelectedItem;
				var dragItem = (ListBoxItem)dgvEpg.ItemContainerGenerator.ContainerFromItem(item2);
				popText.Text = "Добавлено в мои передачи !";
				popupChannels.PlacementTarget = dragItem;
				popupChannels.PopupAnimation = PopupAnimation.Slide;
				popupChannels.AllowsTransparency = true;
				popupChannels.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
				popupChannels.IsOpen = true;
			}
		}

		private void mnuCats_Click(object sender, RoutedEventArgs e)
		{
			frmActiveCats f = new frmActiveCats(m_tv_user, this);
			f.ShowDialog();

		}

		/// <summary>
		/// Настройка фильтра по категориям
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void mnuCats_Click_1(object sender, RoutedEventArgs e)
		{
			// An empty or cancelled selection changes nothing; otherwise the IDs are saved
			// comma-joined and the categories are bound again under the new filter.
			frmActiveCats f = new frmActiveCats(m_tv_user, this);
			if (f.ShowDialog() == true)
			{
				var cats = f.Filter;
				if (cats == null || cats.Count == 0)
					return;

				string strCats = String.Join(",", cats);
				_settings.Options.Categories = strCats;
				_settings.SaveSettings();


				m_tv_user.CategoriesFilter = cats;
				BindCategories();
			}
		}

		private void dgvEpg_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			var itemSelected = VisualUpwardSearch(e.OriginalSource as DependencyObject);
			if (itemSelected != null)
			{
				itemSelected.Focus();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Walks up the visual tree from the clicked element to the nearest TreeViewItem, or null
		/// if there is none.
		/// </summary>
		static TreeViewItem VisualUpwardSearch(DependencyObject source)
		{
			while (source != null && !(source is TreeViewItem))
				source = VisualTreeHelper.GetParent(source);

			return source as TreeViewItem;
		}

		private void lbxs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A channel row plays live; a guide row plays live when it is the running program and
			// from the archive otherwise.
			var lbi = e.Source as ListBoxItem;
			var channel = lbi.DataContext as Channel;

			if (channel != null)
			{
				PlayChannel(channel);
				return;
			}
			var epg = lbi.DataContext as EPGInfo;
			if (epg != null)
			{
				bool isLive = (epg.Status == EpgStatus.Current);
				PlayEpG(epg, isLive, false);
				return;
			}
		}

		/// <summary>
		/// For a channel whose Protected is "1", the parental code is asked once and then reused. A
		/// cancelled dialog leaves code null and the caller goes on with it. Any other channel
		/// clears the code, so the next protected channel asks again.
		/// </summary>
		private void CheckCode(Channel Ch)
		{
			if (Ch.Protected == "1")
			{
				if (code == null)
				{
					var dlg = new frmChannelCode(this);
					if (dlg.ShowDialog() != true)
						return;
					code = dlg.ParentCode;
				}
			}
			else
			{
				code = null;
			}
		}

        private void SetCurrentProgram()
        {
            if (pnlInfo2.Visibility == Visibility.Hidden)
                pnlInfo2.Visibility = Visibility.Visible;
            // image
            picCurrentLogo.Source = current_program.Channel.ChannelImage;
            lblCurrentChannel.Text = (current_program.Channel.ChannelName);
            // program name
            lblCurrentProgram.Text = current_program.CurrentProgram.ProgName;

            // Live is shown with a green icon, archive with a red one.
            if (current_program.ProgramType == ProgType.Live)
            {
                iconProgramType.Foreground = Brushes.Green;
                lblProgramType.Content = "Текущая";
            }
            else
            {
                iconProgramType.Foreground = new SolidColorBrush(Color.FromRgb(168, 0, 4));
                lblProgramType.Content = "Архив";
            }
            // date
            var strDate = Utils.GetDateString(current_program.CurrentProgram.ProgStart, current_program.CurrentProgram.ProgEnd);


            lblDateNew.Text = strDate;
        }

		/// <summary>
		/// Plays the channel's live stream, with the position at the start of its current program.
		/// Nothing plays when no link comes back or the link reads "protected" in any case.
		/// </summary>
		private void PlayChannel(Channel Ch)
		{
			CheckCode(Ch);

			CurrentInfo info = new CurrentInfo();
			info.Channel = Ch;
			info.CurrentProgram = Ch.EPG_CURRENT;
			LiveInfo live = m_tv_user.GetLiveTranslation(Ch, code);

			if (live == null || live.URL.ToLower() == "protected")
				return;

			info.ProgramType = ProgType.Live;
			info.URL = live.URL;
			info.Position = Ch.EPG_CURRENT.ProgStart;

			myTvControl.Play(info);
            current_program = info;
            SetCurrentProgram();

        }

		/// <summary>
		/// Plays a guide entry either live or from the archive; NoRecord entries are ignored. The
		/// archive start is the saved resume position only when PlayFromPosition is set and that
		/// position lies strictly inside the program, otherwise the program start. Example: 20:00
		/// to 21:00 with resume 20:40 starts at 20:40, and resume 21:05 starts at 20:00.
		/// </summary>
		private void PlayEpG(EPGInfo Epg, bool IsLive, bool PlayFromPosition)
		{
			if (Epg.Status == EpgStatus.NoRecord)
				return;

			CheckCode(current_channel);

			CurrentInfo info = new CurrentInfo();
			info.Channel = current_channel;
			info.CurrentProgram = Epg;


			if (IsLive)
			{
				LiveInfo live = m_tv_user.GetLiveTranslation(current_channel, code);

				if (live == null || live.URL.ToLower() == "protected")
					return;
				info.ProgramType = ProgType.Live;
				info.URL = live.URL;
				info.Position = Epg.ProgStart;
				myTvControl.Play(info);
                current_program = info;
            }
            else
			{
				DateTime pos = PlayFromPosition && Epg.Position > Epg.ProgStart && Epg.Position < Epg.ProgEnd ?
					Epg.Position : Epg.ProgStart;
				RecordInfo rec = m_tv_user.GetRecTranslation(current_channel, code, pos);

				if (rec == null || rec.URL.ToLower() == "protected")
					return;
				info.ProgramType = ProgType.Record;
				info.URL = rec.URL;
				info.Position = pos;
				myTvControl.Play(info);
                current_program = info;
            }
            SetCurrentProgram();
        }

		/// <summary>
		/// A left click opens the row's context menu. The menus are shared resources, so the Opened
		/// handler is removed before it is added again to keep a single subscription.
		/// </summary>
		private void ListBoxItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			var lbi = sender as ListBoxItem;
            if (lbi != null)
            {
                if (lbi.DataContext is Channel)
                {
                    ContextMenu ctx = this.FindResource("channelsContextMenu") as System.Windows.Controls.ContextMenu;
                    ctx.Opened -= Cm_Opened;
                    ctx.Opened += Cm_Opened;
                    ctx.PlacementTarget = lbi;
                    ctx.IsOpen = true;
                }
                else
                {

                    if (lbi.DataContext is EPGInfo)
                    {
                        ContextMenu ctx = this.FindResource("epgContextMenu") as System.Windows.Controls.ContextMenu;
                        ctx.Opened -= CmEpg_Opened;
                        ctx.Opened += CmEpg_Opened;
                        ctx.PlacementTarget = lbi;
                        ctx.IsOpen = true;
                    }
                }
            }
		}
		
		/// <summary>
		/// Sets up the guide menu on each opening. Both play items start hidden. A HasRecord row
		/// offers archive; the running row offers live, plus archive once the channel keeps archive
		/// hours and the program has run over 7 minutes. Without a selected row, the add item keeps
		/// its previous visibility.
		/// </summary>
		private void CmEpg_Opened(object sender, RoutedEventArgs e)
        {
            var cm = sender as System.Windows.Controls.ContextMenu;
            mnuChannels = cm;
            if (cm != null)
            {
                var mnuPlayLive = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuPlayLive");
                var mnuPlayRecord = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuPlayRecord");
                var mnuAddMyProgs2 = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuAddMyProgs2");
                Label fntIncerment2 = (Label)LogicalTreeHelper.FindLogicalNode(mnuChannels, "fntIncerment2");

                string str = m_font_epg_increment > 0 ? string.Format("+{0}", m_font_epg_increment) : m_font_epg_increment.ToString();
                fntIncerment2.Content = str;

                mnuPlayLive.Visibility = Visibility.Collapsed;
                mnuPlayRecord.Visibility = Visibility.Collapsed;

                EPGInfo epg = dgvEpg.SelectedItem as EPGInfo;
                if (epg != null)
                {
                    bool hasRec = (this.current_channel.RegHours != null && this.current_channel.RegHours != "" && this.current_channel.RegHours != "0");

                    mnuAddMyProgs2.Visibility = hasRec ? Visibility.Visible : Visibility.Collapsed;
                    if (epg.Status == EpgStatus.HasRecord)
                    {
                        mnuPlayRecord.Visibility = Visibility.Visible;
                    }
                    else
                    if (epg.Status == EpgStatus.Current)
                    {
                        mnuPlayLive.Visibility = Visibility.Visible;
                        if (hasRec && (DateNow - epg.ProgStart > tspRecordEnable))
                            mnuPlayRecord.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Sets up the channel menu. Add and remove favorite swap by membership. Archive play and
        /// add-to-mine show only when the channel keeps archive hours; archive play also needs a
        /// named current program that has run over 7 minutes.
        /// </summary>
        private void Cm_Opened(object sender, RoutedEventArgs e)
		{
			var cm = sender as System.Windows.Controls.ContextMenu;
			mnuChannels = cm;
			if (cm != null)
			{
				var mnuRecordPlay = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuRecordPlay");
				var mnuRemoveFav = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuRemoveFav");
				var mnuAddFav = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuAddFav");
				var mnuAddMyProgs = (MenuItem)LogicalTreeHelper.FindLogicalNode(cm, "mnuAddMyProgs");
				Label fntIncerment = (Label)LogicalTreeHelper.FindLogicalNode(mnuChannels, "fntIncerment");

				string str = m_font_increment > 0 ? string.Format("+{0}", m_font_increment) : m_font_increment.ToString();
				fntIncerment.Content = str;

				if (!m_tv_user.IsChannelFavorite(current_channel.ChannelID))
				{
					mnuRemoveFav.Visibility = Visibility.Collapsed;
					mnuAddFav.Visibility = Visibility.Visible;
				}
				else
				{
					mnuRemoveFav.Visibility = Visibility.Visible;
					mnuAddFav.Visibility = Visibility.Collapsed;
				}
				mnuRecordPlay.Visibility = Visibility.Collapsed;

				bool hasRec =( this.current_channel.RegHours != null && this.current_channel.RegHours != "" && this.current_channel.RegHours != "0");
				mnuAddMyProgs.Visibility = hasRec ? Visibility.Visible : Visibility.Collapsed;
				if (hasRec)
				{
					EPGInfo epg = current_channel.EPG_CURRENT;
					if (epg.ProgName != null && epg.ProgName != "")
					{
						if (DateNow - epg.ProgStart > tspRecordEnable)
							mnuRecordPlay.Visibility = Visibility.Visible;
						else 
                            mnuRecordPlay.Visibility = Visibility.Collapsed;
					}
				}
			}
		}

		private void mnuPlayRecord_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EPGInfo epg = dgvEpg.SelectedItem as EPGInfo;
				if (epg != null)
				{
					PlayEpG(epg, false, false);
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex.Message);
			}
		}

		private void mnuPlayLive_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				EPGInfo epg = dgvEpg.SelectedItem as EPGInfo;
				if (epg != null)
				{
					PlayEpG(epg, true, false);
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex.Message);
			}
		}

		private void MenuItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Channel channel = dgvChannels.SelectedItem as Channel;
				if (channel != null)
				{
					PlayChannel(channel);
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex.Message);
			}
		}

		private void mnuRecordPlay_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Channel channel = dgvChannels.SelectedItem as Channel;
				if (channel != null)
				{
					// PlayEpG ignores NoRecord entries, so that status is raised to Current first;
					// the program then plays from the archive from its start.
					if (channel.EPG_CURRENT.Status == EpgStatus.NoRecord)
						channel.EPG_CURRENT.Status = EpgStatus.Current;

					PlayEpG(channel.EPG_CURRENT, false, false);
				}
			}
			catch (Exception ex)
			{
				Console.Write(ex.Message);
			}
		}

		private void mnuMyProg_Click(object sender, RoutedEventArgs e)
		{
			frmMyProgram frm = new frmMyProgram(this, m_tv_user);
			frm.Show();
		}

		private void mnuMyProg_Click_1(object sender, RoutedEventArgs e)
		{
			frmMyProgram frm = new frmMyProgram(this, m_tv_user);
			frm.OnPlay += Frm_OnPlay;
			frm.ShowDialog();
		}

		/// <summary>
		/// Сохранить последнее воспроизводимое
		/// </summary>
		private void SaveLastProgram()
		{
			// Stores the program last played, with a position only when it lies strictly inside
			// the program, otherwise the program start.
			if (myTvControl.CurrentProgram == null || current_program == null)
				return;


			var epg = new XmlSettings.EpgSerialized();
			epg.ChannelID = current_program.Channel.ChannelID;
			epg.ChannelName = current_program.Channel.ChannelName;
			epg.ProgDescription = current_program.CurrentProgram.ProgDescription;
			epg.ProgName = current_program.CurrentProgram.ProgName;
			epg.ProgStart = current_program.CurrentProgram.ProgStart;
			epg.ProgEnd = current_program.CurrentProgram.ProgEnd;
			epg.Protected = current_program.Channel.Protected;
			epg.RegHours = current_program.Channel.RegHours;
			epg.CurrentPosition = (myTvControl.CurrentPosition > myTvControl.CurrentProgram.CurrentProgram.ProgStart
				&& myTvControl.CurrentPosition < myTvControl.CurrentProgram.CurrentProgram.ProgEnd) ?
				myTvControl.CurrentPosition : myTvControl.CurrentProgram.CurrentProgram.ProgStart;

			_settings.AddLastProgram(epg);
			_settings.SaveSettings();
		}

		/// <summary>
		/// Plays an entry chosen in another window. Milliseconds are trimmed and the position is
		/// never earlier than the program start; example: 20:31:15.640 becomes 20:31:15. The entry
		/// is live when its saved position is within 7 minutes of now. A new Channel built from the
		/// entry replaces current_channel.
		/// </summary>
		private void Frm_OnPlay(object Sender, PlayEventArgs Args)
		{
			EPGInfo info = new EPGInfo();
			info.ProgDescription = Args.EPG.ProgDescription;
			info.ProgEnd = Args.EPG.ProgEnd;
			info.ProgName = Args.EPG.ProgName;
			info.ProgStart = Args.EPG.ProgStart;
			info.Status = EpgStatus.HasRecord;
			info.Position = Args.EPG.CurrentPosition;

			info.Position = info.Position.AddMilliseconds(-info.Position.Millisecond);
			info.Position = info.Position < info.ProgStart ? info.ProgStart : info.Position;

			Channel ch = new Channel();
			ch.ChannelID = Args.EPG.ChannelID;
			ch.ChannelImage = Args.EPG.ChannelImage;
			ch.ChannelName = Args.EPG.ChannelName;
			ch.Protected = Args.EPG.Protected;
			ch.RegHours = Args.EPG.RegHours;
			bool isLive = (DateNow - Args.EPG.CurrentPosition < tspRecordEnable);
			current_channel = ch;
			PlayEpG(info, isLive, Args.PlayFromLastPosition);
		}

		private void mnuServiceSettings_Click(object sender, RoutedEventArgs e)
		{
			frmSettings frm = new frmSettings(this, m_tv_user, myTvControl);
			frm.OnThemeChange += Frm_OnThemeChange;
			frm.ShowDialog();
			// A changed server setting restarts the player after the dialog closes.
			if (frm.ServerSettingsChanged)
				myTvControl.Restart();
		}

		private void Frm_OnThemeChange(object sender, ThemeChangesArg e)
		{
			SetDarkTheme(e.IsDark);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			frmNews frm = new frmNews(m_tv_user, this);
			frm.Show();
		}

		private void mnuGoToSite_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://media-portal.example");
		}



		private void mnuLogoUpdate_Click(object sender, RoutedEventArgs e)
		{
			Channel item = dgvChannels.SelectedItem as Channel;
			if (m_tv_user != null)
			{
				m_tv_user.UpdateChannelLogoAsync(item);
			}
		}

		private void MenuItem_Click_1(object sender, RoutedEventArgs e)
		{
			double fnt = 18;
			this.Resources["fntMiddle"] = fnt;
		}

		private void MenuItem_Click_2(object sender, RoutedEventArgs e)
		{
			double fnt = 15;
			this.Resources["fntMiddle"] = fnt;
		}

		private void btnFontUp_Click(object sender, RoutedEventArgs e)
		{
			// Example: at +6.0 another step gives 6.5, above the limit, so the click is ignored.
			double delta = m_font_increment + 0.5;
			if (Math.Abs(delta) > m_font_max_increment)
				return;

			m_font_increment = delta;
			SetFontLabel();
		}

		/// <summary>
		/// Writes base plus increment into the channel font resources. Only once a context menu has
		/// been opened does it also update the shown label and save the increment.
		/// </summary>
		private void SetFontLabel()
		{
			this.Resources["fntChannelChannelName"] = (base_channel_font_size + m_font_increment);
			this.Resources["fntChannelProgramName"] = (base_channel_program_font_size + m_font_increment);
			this.Resources["fntChannelTime"] = (base_channel_time_font_size + m_font_increment);
			if (mnuChannels == null)
				return;

			Label fntIncerment = (Label)LogicalTreeHelper.FindLogicalNode(mnuChannels, "fntIncerment");
			string str = m_font_increment > 0 ? string.Format("+{0}", m_font_increment) : m_font_increment.ToString();
			if (fntIncerment != null)
				fntIncerment.Content = str;
			_settings.Options.Delta_Font_Channels = m_font_increment;
			_settings.SaveSettings();
		}

		private void btnFontDown_Click(object sender, RoutedEventArgs e)
		{
			double delta = m_font_increment - 0.5;
			if (Math.Abs(delta) > m_font_max_increment)
				return;

			m_font_increment = delta;
			SetFontLabel();
		}

		private void SetFontEpgLabel()
		{
			this.Resources["fntEpgChannelName"] = (base_epg_font_size + m_font_epg_increment);
			this.Resources["fntEpgProgramName"] = (base_epg_program_font_size + m_font_epg_increment);
			this.Resources["fntEpgTime"] = (base_epg_time_font_size + m_font_epg_increment);
			if (mnuChannels == null)
				return;

			Label fntIncerment2 = (Label)LogicalTreeHelper.FindLogicalNode(mnuChannels, "fntIncerment2");
			string str = m_font_epg_increment > 0 ? string.Format("+{0}", m_font_epg_increment) : m_font_epg_increment.ToString();
			if (fntIncerment2 != null)
				fntIncerment2.Content = str;

			_settings.Options.Delta_Font_Epg = m_font_epg_increment;
			_settings.SaveSettings();
		}

		private void btnEpgFontUp_Click(object sender, RoutedEventArgs e)
		{
			double delta = m_font_epg_increment + 0.5;
			if (Math.Abs(delta) > m_font_max_increment)
				return;

			m_font_epg_increment = delta;
			SetFontEpgLabel();
		}

		private void btnEpgFontDown_Click(object sender, RoutedEventArgs e)
		{
			double delta = m_font_epg_increment - 0.5;
			if (Math.Abs(delta) > m_font_max_increment)
				return;

			m_font_epg_increment = delta;
			SetFontEpgLabel();
		}

		private void SetDarkTheme(bool IsDark)
		{
			// Switches the theme's light/dark base, then overrides the app-level brush keys the
			// XAML uses; dark mode reuses the toolbar background brush for several keys.
			var paletteHelper = new MaterialDesignThemes.Wpf.PaletteHelper();
			paletteHelper.SetLightDark(IsDark);
			if (IsDark)
			{
				Application.Current.Resources["channelBorder"] = Application.Current.Resources["MaterialDesignToolBarBackground"];
				Application.Current.Resources["progressBackground"] = new SolidColorBrush(Colors.Black);
				Application.Current.Resources["headerBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3f3f3f"));
				Application.Current.Resources["fontColor"] = new SolidColorBrush(Colors.White);
				Application.Current.Resources["channelsBackground"] = Application.Current.Resources["MaterialDesignToolBarBackground"];
				Application.Current.Resources["channelsBackgroundSelection"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3f3f3f"));
				Application.Current.Resources["headerBorder"] = Application.Current.Resources["MaterialDesignToolBarBackground"];
				Application.Current.Resources["ctrlDaysBackground"] = Application.Current.Resources["MaterialDesignToolBarBackground"];
				Application.Current.Resources["epgBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3f3f3f"));
				Application.Current.Resources["epgBorder"] = Application.Current.Resources["MaterialDesignToolBarBackground"];
				Application.Current.Resources["epgBackgroundSelection"] = Application.Current.Resources["MaterialDesignToolBarBackground"];
				Application.Current.Resources["splitterBorder"] = new SolidColorBrush(Colors.Black);
				Application.Current.Resources["dateBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3f3f3f"));

			}
			else
			{
				Application.Current.Resources["channelBorder"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d8d8"));
				Application.Current.Resources["progressBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b6b6b6"));
				Application.Current.Resources["headerBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e4e4e4"));
				Application.Current.Resources["fontColor"] = new SolidColorBrush(Colors.Black);
				Application.Current.Resources["channelsBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f3f3f3"));
				Application.Current.Resources["channelsBackgroundSelection"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dedede"));
				Application.Current.Resources["headerBorder"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c3c2c2"));
				Application.Current.Resources["ctrlDaysBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("White"));
				Application.Current.Resources["epgBackground"] = new SolidColorBrush(Colors.White);
				Application.Current.Resources["epgBorder"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d8d8"));
				Application.Current.Resources["epgBackgroundSelection"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dedede"));
				Application.Current.Resources["splitterBorder"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d8d8"));
				Application.Current.Resources["dateBackground"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f3f3f3"));
			}
		}

		private void btnSearch_Click(object sender, RoutedEventArgs e)
		{
			// The search text is stored first; the search window's OnPlay leads to Frm_OnPlay.
			SaveSuggestions();
			frmSearch frm = new frmSearch(SearchBox.Text, m_tv_user);
			frm.OnPlay += Frm_OnPlay;
			frm.Show();
		}

		/// <summary>
		/// Keeps up to 10 distinct past searches. A new text arriving when 10 are stored drops the
		/// oldest, at index 0; a text already present is not added again.
		/// </summary>
		private void SaveSuggestions()
		{
			if (SearchBox.Text.Trim() == "")
				return;
			if (_settings.Options.SearchItems.Count >= 10 && !_settings.Options.SearchItems.Contains(SearchBox.Text))
				_settings.Options.SearchItems.RemoveAt(0);

			if (!_settings.Options.SearchItems.Contains(SearchBox.Text))
				_settings.Options.SearchItems.Add(SearchBox.Text);
			_settings.SaveSettings();
		}

		private void HistoryBack()
		{
			// 336 hours is 14 days, the calendar's first date. Setting SelectedDate raises the
			// calendar handler, which reloads the guide.
			var today = DateNow.AddHours(-336).Date;
			if (current_epg_date.Date == today)
				return;

			current_epg_date = current_epg_date.AddDays(-1);
			Calendar2.SelectedDate = current_epg_date;
			Calendar2.DisplayDate = current_epg_date;
		}

		private void HistoryForward()
		{
			// Stops at 7 days ahead, the calendar's last date.
			var today = DateNow.AddDays(7).Date;
			if (current_epg_date.Date == today)
				return;

			current_epg_date = current_epg_date.AddDays(1);
			Calendar2.SelectedDate = current_epg_date;
			Calendar2.DisplayDate = current_epg_date;
		}


		#endregion

		#region Days
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			HistoryBack();
		}

		private void Button_Click_2(object sender, RoutedEventArgs e)
		{
			HistoryForward();
		}

		private void ListBoxItem_Drop(object sender, DragEventArgs e)
		{
		}

		private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A press starts a strip drag. Clearing the selection of an already selected day lets
			// selecting it again raise SelectionChanged.
			isDayDragging = true;
			var item = sender as ListBoxItem;
			if (item.IsSelected)
				item.IsSelected = false;
		}

		private void ListBoxItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
		}

		private void ListBoxItem_DragOver(object sender, DragEventArgs e)
		{
		}

		/// <summary>
		/// While a strip drag is on, the strip moves by the horizontal change since the last
		/// sample. The first sample is only stored, and jumps of 20 px or more are dropped.
		/// Example: x going from 300 to 310 shifts it right by 10.
		/// </summary>
		private void ListBoxItem_MouseMove(object sender, MouseEventArgs e)
		{
			if (!isDayDragging)
				return;

			Point p = Mouse.GetPosition(this);


			if (_prevPoint.X != 0 || _prevPoint.Y != 0)
			{
				var delta = p.X - _prevPoint.X;
				if (Math.Abs(delta) < 20)
					SetDaysOffset(delta);
			}

			_prevPoint = p;
		}

		private void dgvDays_MouseLeave(object sender, MouseEventArgs e)
		{
			System.Console.Write("");
		}

		private void dgvDays_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			isDayDragging = false;
			_prevPoint = new Point(0, 0);
		}

		private void dgvDays_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			isDayDragging = true;
		}

		/// <summary>
		/// Total item width versus the visible width gives how far the strip must move left to show
		/// its end. Example: 600 visible and 1000 of items gives -400.
		/// </summary>
		private void ScrollDaysLeft()
		{
			var act_width = wrapDays.ActualWidth;
			double itemsWidth = 0;
			for (int i = 0; i < dgvDays.Items.Count; i++)
			{
				var dragItem = (ListBoxItem)dgvDays.ItemContainerGenerator.ContainerFromIndex(i);
				if (dragItem != null)
					itemsWidth += dragItem.ActualWidth;
			}

			double XOffset = act_width - itemsWidth;
			SetDaysOffsetAnimated(XOffset);
		}

		/// <summary>
		/// Clamps the new left margin: never above 0, and when moving left past the overflow (items
		/// minus visible width), no further than minus that overflow. If everything fits and the
		/// margin is already 0, nothing moves. Example: margin 0, offset -100, items 1000, visible
		/// 600 gives -100.
		/// </summary>
		private void SetDaysOffsetAnimated(double XOffset)
		{
			var newMargin = dgvDays.Margin.Left + XOffset;
			var actual_width = wrapDays.ActualWidth;
			double itemsWidth = 0;
			for (int i = 0; i < dgvDays.Items.Count; i++)
			{
				var dragItem = (ListBoxItem)dgvDays.ItemContainerGenerator.ContainerFromIndex(i);
				if (dragItem != null)
					itemsWidth += dragItem.ActualWidth;
			}

			if (newMargin > 0)
				newMargin = 0;

			if (actual_width >= itemsWidth)
			{
				if (dgvDays.Margin.Left == 0)
					return;
			}

			var max = itemsWidth - actual_width;
			if (Math.Abs(newMargin) > max)
			{
				if (newMargin < dgvDays.Margin.Left)
					newMargin = -Math.Abs(max);

			}

			ThicknessAnimation thicknessAnimation = new ThicknessAnimation(
				new Thickness(newMargin, 0, 0, 0), // New Margin Value
				TimeSpan.FromMilliseconds(200), // Duration of the animation                
				FillBehavior.Stop); // The animation will automatically reset after it runs.
			thicknessAnimation.From = dgvDays.Margin; // Original Margin value
			thicknessAnimation.DecelerationRatio = 0.5; // Eases out the animation.
			_moveMargin = XOffset;
			thicknessAnimation.Completed += Animate_Completed;
			dgvDays.BeginAnimation(FrameworkElement.MarginProperty, thicknessAnimation);
		}
		/// <summary>
		/// Same clamping as SetDaysOffsetAnimated, but sets the margin at once; used for drag steps
		/// and to finish animations.
		/// </summary>
		private void SetDaysOffset(double XOffset)
		{
			var newMargin = dgvDays.Margin.Left + XOffset;
			var actual_width = wrapDays.ActualWidth;
			double itemsWidth = 0;
			for (int i = 0; i < dgvDays.Items.Count; i++)
			{
				var dragItem = (ListBoxItem)dgvDays.ItemContainerGenerator.ContainerFromIndex(i);
				if (dragItem != null)
					itemsWidth += dragItem.ActualWidth;
			}

			if (newMargin > 0)
				newMargin = 0;

			if (actual_width >= itemsWidth)
			{
				if (dgvDays.Margin.Left == 0)
					return;
			}

			var max = itemsWidth - actual_width;
			if (Math.Abs(newMargin) > max)
			{
				if (newMargin < dgvDays.Margin.Left)
					newMargin = -Math.Abs(max);

			}

			dgvDays.Margin = new Thickness(newMargin, 0, 0, 0);
		}

		private void ListBoxItem_Selected(object sender, RoutedEventArgs e)
		{
			// Mouse capture on the strip ends once a day is selected.
			dgvDays.ReleaseMouseCapture();
		}

		private void Button_Click_3(object sender, RoutedEventArgs e)
		{
			SetDaysOffsetAnimated(100);
		}

		private void Animate_Completed(object sender, EventArgs e)
		{
			SetDaysOffset(_moveMargin);
		}

		private void Button_Click_4(object sender, RoutedEventArgs e)
		{
			SetDaysOffsetAnimated(-100);
		}
		#endregion

		private void Button_Click_5(object sender, RoutedEventArgs e)
		{
			SearchBox.Text = "";
			btnSearchClear.Visibility = Visibility.Hidden;
		}

		private void dgvChannels_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			System.Console.Write("test");
		}

		private void Button_Click_6(object sender, RoutedEventArgs e)
		{
			ToggleChannels();
		}

		/// <summary>
		/// Collapses the channel column to min_chan_width and remembers its width, or expands it to
		/// the remembered width, or to def_chan_width if none larger is known. Channel details are
		/// shown again before expanding.
		/// </summary>
		private void ToggleChannels()
		{
			if (column1.Width.Value > min_chan_width)
			{
				last_chan_width = column1.Width.Value;
				AnimateToggle(min_chan_width);
			}
			else
			{ 
				Application.Current.Resources["ChannelsInfo"] = Visibility.Visible;
				if (last_chan_width > min_chan_width)
					AnimateToggle(last_chan_width);
				else
					AnimateToggle(def_chan_width);
			}
		}

		private void AnimateToggle(double Width)
		{
			try
			{ 
				_chanAnimWidth = Width;
				GridLengthAnimation anim = new GridLengthAnimation();
				// FillBehavior.Stop leaves the column at its old width after the animation, so
				// Anim_Completed writes the target width.
				anim.FillBehavior = FillBehavior.Stop;
				anim.From = column1.Width;
				anim.To = new GridLength(Width);

				anim.Duration = new Duration(TimeSpan.FromSeconds(0.2));
				anim.AutoReverse = false;
				anim.Completed += Anim_Completed;
				anim.DecelerationRatio = 0.5;

			this.column1.BeginAnimation(ColumnDefinition.WidthProperty, anim);

			}
			catch (Exception)
			{ 
			}
		}

		private void Anim_Completed(object sender, EventArgs e)
		{
			column1.Width = new GridLength(_chanAnimWidth);
			// Details are hidden only when the column ended fully collapsed.
			if (_chanAnimWidth == min_chan_width)
				Application.Current.Resources["ChannelsInfo"] = Visibility.Hidden;
		}

		private void Border_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The chevron points left while expanded and right while collapsed.
			btnChannelToggle.Kind = (column1.Width.Value > min_chan_width) ? MaterialDesignThemes.Wpf.PackIconKind.ChevronLeft : MaterialDesignThemes.Wpf.PackIconKind.ChevronRight;
			if (column1.Width.Value > min_chan_width)
				Application.Current.Resources["ChannelsInfo"] = Visibility.Visible;
		}

		private void ColorZone_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (pnlDateControl.Visibility == Visibility.Hidden)
				pnlDateControl.Visibility = this.Visibility;
		}

		/// <summary>
		/// One entry of the day strip; StrDate gives day and month, for example "07.03".
		/// </summary>
		private class MyDay
		{
			public string DayName { get; set; }

			public string StrDate
			{
				get { return Date.ToString("dd.MM"); }
			}

			public DateTime Date { get; set; }
		}
	}
}
