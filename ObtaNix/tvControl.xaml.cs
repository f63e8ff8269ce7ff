/*
 * Plays live TV and recorded streams through a VLC player, with an overlay control panel that
 * docks below the video in a window and floats, draggable and auto-hiding, in full screen. Play
 * loads the URL with a network-caching option and marks the control as buffering. VLC events are
 * marshalled to the UI dispatcher, where they update the play/pause icon and the buffering
 * overlay; a new video output restores the channel's saved ratio, audio track, subtitle, volume
 * and equalizer. A thread-pool timer advances current_position, and a dispatcher timer turns it
 * into the position label, a 0–1000 slider value and program switches found in the channel's EPG
 * history. Seeks for recordings are not done here but raised as OnShift with a new absolute time,
 * while Shift and ShiftSync take a new CurrentInfo and play it. Per-channel choices are kept as
 * "id=value" pairs joined by '&' in the settings and saved on every change.
 */
using Meta.Vlc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TvCore;
namespace ObtaNix
{
    /// <summary>
    /// Interaction logic for tvControl.xaml
    /// </summary>
    public partial class tvControl : UserControl
    {

        /// <summary>
        /// Holds the current volume, not only a startup default: ReadSettings loads it from
        /// settings (falling back to 50 when outside 0..100), SetVolume updates it, and each video
        /// output change reapplies it to the player.
        /// </summary>
        int VOLUME_DEFAULT = 20;
        /// <summary>
        /// Panel width in full screen; leaving full screen sets the width back to NaN so the panel
        /// stretches across the control.
        /// </summary>
        int CTRL_FULLSCREEN_WIDTH = 660;
        /// <summary>
        /// Network caching in milliseconds, sent to VLC as ":network-caching=&lt;value&gt;" on
        /// every Play; the constructor replaces this initial value with the BufferSize from
        /// settings.
        /// </summary>
        int m_buffer = 500;
        /// <summary>
        /// A new value only affects later Play calls, because the caching option is added when
        /// media is loaded.
        /// </summary>
        public int BufferSize
        {

            get { return m_buffer; }
            set { m_buffer = value; }
        }
        /// <summary>
        /// In full screen this timer is restarted on every mouse movement, so the panel fades out
        /// only after hide_interval milliseconds with no movement.
        /// </summary>
        DispatcherTimer _tmrHideControl = new DispatcherTimer();

        int hide_interval = 7000;
        /// <summary>
        /// Panel opacity while shown in full screen; ShowControls treats any lower opacity as
        /// hidden, and HideControls fades from this value to 0.
        /// </summary>
        double CTRL_OPACITY = 0.95;

        /// <summary>
        /// Set once ConfigureEq has applied an equalizer, so later video output changes do not
        /// apply it again; nothing in this control clears it.
        /// </summary>
        bool eq_configured;

        /// <summary>
        /// The program last passed to Play or ShiftSync; null until the first of those calls.
        /// </summary>
        public TvCore.CurrentInfo CurrentProgram
        {
            get
            {
                return current_program;
            }
        }
        /// <summary>
        /// The estimated absolute time reached in the program, as advanced by the progress timer
        /// callback.
        /// </summary>
        public DateTime CurrentPosition
        {
            get
            {
                return current_position;
            }
        }
        /// <summary>
        /// The progress callback advances current_position only when VLC reported a position change
        /// within this window, so a stalled stream stops the clock.
        /// </summary>
        TimeSpan _lastPositionUpdateInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Period of the one-shot progress timer in milliseconds; on each tick that uses it, a
        /// recording's position moves forward by this value plus 2.
        /// </summary>
        int tmr_progress_interval = 200;
        XmlSettings _settings;
        Point _prevPoint = new Point(0, 0);
        List<AspectRatio> _ratios = new List<AspectRatio>();
        bool _isFullScreen = false;
        Meta.Vlc.Wpf.AspectRatio DEFAULT_RATIO = Meta.Vlc.Wpf.AspectRatio.Ratio169;
        /// <summary>
        /// Minutes added or removed per rewind/forward step; m_shift_step_current carries the sign
        /// of the step in progress.
        /// </summary>
        double m_shift_step = 1;
        double m_shift_step_current = 1;
        /// <summary>
        /// Delay after the last rewind/forward step before the accumulated shift is sent through
        /// OnShift.
        /// </summary>
        int m_timer_shift_interval = 4000;
        /// <summary>
        /// Panel height in window mode; the video's bottom margin is set to this plus 20 so the
        /// video does not sit under the panel.
        /// </summary>
        double CTRL_HEIGHT = 80;

        /// <summary>
        /// Set once a recording passes 98% of VLC's position; while set, every progress tick asks
        /// for the recording to be reloaded.
        /// </summary>
        bool endReached = false;

        TvCore.CurrentInfo current_program;

        /// <summary>
        /// Program requested while buffering; the pending timer plays it once buffering has ended.
        /// </summary>
        TvCore.CurrentInfo pending_program;

        /// <summary>
        /// Length of the current program (ProgEnd minus ProgStart), used for the total in the
        /// position label and as the divisor of the progress value.
        /// </summary>
        TimeSpan m_tsp_total;
        /// <summary>
        /// Set from CurrentInfo.Position on Play and ShiftSync, then moved on by the progress
        /// callback; compared with the program bounds to detect a program change.
        /// </summary>
        DateTime current_position;


        /// <summary>
        /// Time of the last PositionChanged event from VLC, read by the progress callback.
        /// </summary>
        DateTime _lastPositionUpdate;
        /// <summary>
        /// Progress on the slider's 0..1000 scale, where 1000 means the end of the program.
        /// </summary>
        double progress;
        /// <summary>
        /// Its callback runs on a thread-pool thread; it is created disarmed, first armed when
        /// buffering reaches 100%, and from then on re-arms itself once per run.
        /// </summary>
        System.Threading.Timer m_tmr_progress;
        /// <summary>
        /// Set by Release under the m_tmr_progress lock; a running callback then does not re-arm.
        /// </summary>
        bool _released;

        DispatcherTimer m_timer_hide;
        /// <summary>
        /// Fires m_timer_shift_interval milliseconds after the last rewind/forward step and sends
        /// the accumulated shift.
        /// </summary>
        DispatcherTimer m_timer_shift;
        /// <summary>
        /// Repeats SetShift while a rewind/forward button is held: its first tick comes after 500
        /// ms and the following ones every 150 ms.
        /// </summary>
        DispatcherTimer m_timer_loop;
        /// <summary>
        /// Refreshes the position label and slider once a second; the tick stops it and starts it
        /// again at the end, so the second is counted from the end of each tick.
        /// </summary>
        DispatcherTimer m_timer_progress_update;
        /// <summary>
        /// Polls every 500 ms until buffering has ended, then plays pending_program.
        /// </summary>
        DispatcherTimer m_timer_pending;
        /// <summary>
        /// Clears _isBuffering one second after buffering reported 100%.
        /// </summary>
        DispatcherTimer m_timer_buff;


        /// <summary>
        /// True while the slider thumb is dragged, so the progress refresh does not move it; Play,
        /// play/pause state events and a rejected ShiftSync clear it.
        /// </summary>
        bool _DraggingKnob;
        /// <summary>
        /// Time of the last pause; a resume within two minutes continues, a later one reloads the
        /// stream.
        /// </summary>
        DateTime _pausedTime;
        /// <summary>
        /// Date for which EPG was last requested, so SetProgram asks for it at most once per date
        /// change.
        /// </summary>
        DateTime _lastEPgLoad;

        /// <summary>
        /// Raised with the program and a new absolute position; the control does not seek itself,
        /// it leaves the seek to the subscribers.
        /// </summary>
        public event delShift OnShift;
        public event delProgramChanged OnProgramChanged;
        /// <summary>
        /// Raised with null arguments before switching programs, on each video output change and on
        /// Release.
        /// </summary>
        public event delShift OnSaveLastProgram;
        /// <summary>
        /// Saved audio track names per channel, loaded from settings in the constructor.
        /// </summary>
        List<AudioTrack> _tracks;

        /// <summary>
        /// Saved subtitle ids per channel, loaded from settings in the constructor.
        /// </summary>
        List<SubTitle> _subTitles;

        /// <summary>
        /// True while the left button is held on the panel; mouse moves then drag the panel in full
        /// screen.
        /// </summary>
        bool m_IsPressed = false;
        /// <summary>
        /// Last margin of the dragged panel; the default value means it was never dragged, so full
        /// screen centres the panel instead.
        /// </summary>
        Thickness _prevThickness;

        private TvCore.TvUser _tv_user;

        /// <summary>
        /// The setter subscribes to OnEPGReceived on each assignment, so assigning the same user
        /// twice adds a second handler, and a null value throws when subscribing.
        /// </summary>
        public TvUser Tv_User
        {
            get { return _tv_user; }
            set
            {
                _tv_user = value;
                _tv_user.OnEPGReceived += Tv_User_OnEPGReceived;

            }
        }
        /// <summary>
        /// Accumulated shift in minutes (negative means back); reset to 0 once it has been sent.
        /// </summary>
        double m_shift = 0;
        /// <summary>
        /// True from Play until one second after buffering reaches 100%, or until a stop/pause
        /// event; while it is set Play defers, and the context menu and the volume popup are
        /// blocked.
        /// </summary>
        bool _isBuffering = false;
        /// <summary>
        /// Background at construction, restored when leaving full screen.
        /// </summary>
        Brush _backBrush;

        /// <summary>
        /// Invoke runs the update synchronously on the UI dispatcher before current_program and its
        /// EPG list are touched.
        /// </summary>
        void Tv_User_OnEPGReceived(object Sender, TvEPGEvenArgs Args)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                PopulateEPG(Args.EPG);
            });
        }
        /// <summary>
        /// Appends only the entries for the channel that is playing, with no de-duplication;
        /// SetProgram takes the first matching entry, so repeated entries do not change which
        /// program is picked.
        /// </summary>
        void PopulateEPG(List<ChannelEpg> Data)
        {
            if (current_program == null) return;
            foreach (var epg in Data)
            {
                if (epg.ChannelID == current_program.Channel.ChannelID && epg.EPG.Count > 0)
                {
                    current_program.Channel.EPG_HISTORY.AddRange(epg.EPG);
                }
            }
        }

        /// <summary>
        /// Setting the value it already has does nothing; otherwise the panel and video layout are
        /// switched between floating overlay and docked bar.
        /// </summary>
        public bool IsFullScreen
        {
            get { return _isFullScreen; }
            set
            {
                if (_isFullScreen == value) { return; }
                _isFullScreen = value;
                if (_isFullScreen)
                {
                    pnlControls.Width = CTRL_FULLSCREEN_WIDTH;
                    Thickness m = vlcControl.Margin;
                    m.Bottom = 0;
                    vlcControl.Margin = m;
                    pnlControls.Opacity = CTRL_OPACITY;
                    pnlControls.Height = 90;
                    lblProgramName.Visibility = Visibility.Visible;
                    this.Background = Brushes.Black;
                    pnlControls.VerticalAlignment = VerticalAlignment.Top;
                    // The first time in full screen the panel is centred near the bottom; after a
                    // drag the dragged position is reused.
                    if (_prevThickness == default(Thickness))
                    {
                        // Left is half the grid width minus half the panel width minus 20, top is
                        // the grid height minus 105; for example a 1920×1080 grid and a 660-wide
                        // panel give (610, 975).
                        pnlControls.Margin = new Thickness(mainGrid.ActualWidth / 2 - pnlControls.ActualWidth / 2-20, mainGrid.ActualHeight - 85-20, 0, 0);
                    }
                    else
                    {
                        pnlControls.Margin = _prevThickness;
                    }
                }
                else
                {
                    // NaN makes the width automatic, so the panel stretches between its margins
                    // again.
                    pnlControls.Width = Double.NaN;
                    Thickness m = vlcControl.Margin;
                    m.Bottom = CTRL_HEIGHT + 20;
                    m.Left = 0;
                    vlcControl.Margin = m;
                    pnlControls.Opacity = 1;
                    pnlControls.Height = CTRL_HEIGHT;
                    lblProgramName.Visibility = Visibility.Collapsed;
                    pnlControls.VerticalAlignment = VerticalAlignment.Bottom;

                    Thickness thickness = default(Thickness);
                    thickness.Left = 10;
                    thickness.Bottom = 10;
                    thickness.Right = 10;

                    
                    pnlControls.Margin = thickness;
                    // A finished fade animation still holds the opacity at 0 over the local value
                    // set above, so ShowControls sees it below CTRL_OPACITY and removes the
                    // animation.
                    ShowControls();
                    this.Background = _backBrush;

                }
            }
        }
        public event myDelEvent OnMyDoubleClick;


        /// <summary>
        /// Settings must be read after InitializeComponent because ReadSettings sets the volume
        /// slider, and the saved per-channel lists are loaded at the end once _settings is
        /// assigned.
        /// </summary>
        public tvControl()
        {
            InitializeComponent();
            _settings = XmlSettings.Instance;
            m_buffer = _settings.Options.BufferSize;
            pbProgress.Foreground = new SolidColorBrush(Colors.Green);
            pbProgress.BorderBrush = new SolidColorBrush(Colors.Yellow);
            // Press uses the bubbling MouseLeftButtonDown event, while release and move use the
            // preview events; the video shares the move handler and has its own release handler.
            pnlControls.MouseLeftButtonDown += PnlControls_PreviewMouseLeftButtonDown;
            pnlControls.PreviewMouseUp += PnlControls_PreviewMouseLeftButtonUp;
            pnlControls.PreviewMouseMove += PnlControls_PreviewMouseMove;
            vlcControl.PreviewMouseMove += PnlControls_PreviewMouseMove;
            vlcControl.PreviewMouseUp += VlcControl_MouseUp;
            pbProgress.ValueChanged += PbProgress_ValueChanged;
            _backBrush = this.Background;
            ReadSettings();

            mnuFullScreen.Click += MnuFullScreen_Click;
            mnuExitFullScreen.Click += MnuFullScreen_Click;
            this.SizeChanged += TvControl_SizeChanged;

            _tmrHideControl.Interval = TimeSpan.FromMilliseconds(hide_interval);
            _tmrHideControl.Tick += _tmrHideControl_Tick;

            
            vlcControl.VlcMediaPlayer.Buffering += VlcMediaPlayer_Buffering;
            vlcControl.VlcMediaPlayer.Playing += VlcMediaPlayer_Playing;
            vlcControl.VlcMediaPlayer.Paused += VlcMediaPlayer_Paused;
            vlcControl.VlcMediaPlayer.Stoped += VlcMediaPlayer_Stoped;
            vlcControl.VlcMediaPlayer.VideoOutChanged += VlcMediaPlayer_VideoOutChanged;
            vlcControl.PositionChanged += VlcControl_PositionChanged;

            m_timer_loop = new DispatcherTimer();
            m_timer_loop.Interval = TimeSpan.FromMilliseconds(150);
            m_timer_loop.Tick += M_timer_loop_Tick;

            m_timer_shift = new DispatcherTimer();
            m_timer_shift.Interval = TimeSpan.FromMilliseconds(m_timer_shift_interval);
            m_timer_shift.Tick += M_timer_shift_Tick;

            m_timer_pending = new DispatcherTimer();
            m_timer_pending.Tick += M_timer_pending_Tick;
            m_timer_pending.Interval = TimeSpan.FromMilliseconds(500);

            m_timer_buff = new DispatcherTimer();
            m_timer_buff.Interval = TimeSpan.FromMilliseconds(1000);
            m_timer_buff.Tick += M_timer_buff_Tick;

            m_timer_progress_update = new DispatcherTimer();
            m_timer_progress_update.Interval = TimeSpan.FromMilliseconds(1000);
            m_timer_progress_update.Tick += M_timer_progress_update_Tick;


            // Created disarmed (Infinite due time and period); SetBuffering arms it when loading
            // is complete.
            m_tmr_progress = new System.Threading.Timer(m_tmr_progress_callback, null, Timeout.Infinite, Timeout.Infinite);

            // Each ratio menu item is made checkable; its Tag holds a ratio string that
            // GetRatioFromString maps.
            foreach (var item in mnuRatios.Items)
            {
                if (item is MenuItem)
                {
                    MenuItem m = item as MenuItem;
                    m.IsCheckable = true;
                    m.Click += Item_Click;
                }
            }

            _ratios = GetAllSavedRatios();
            _tracks = GetAllSavedTracks();
            _subTitles = GetAllSavedSubTitles();

            vlcControl.ContextMenuOpening += VlcControl_ContextMenuOpening;

        }

        /// <summary>
        /// Works only in full screen. When the button is held and a previous point exists, the
        /// panel margin moves by the delta; for example from (100,50) to (110,45) Left grows by 10
        /// and Top drops by 5. The first move after a press only records the point. Without a press
        /// _prevPoint stays at the origin, so nearly any move has a non-zero delta and shows the
        /// panel and restarts the hide timer.
        /// </summary>
        void PnlControls_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isFullScreen) { return; }
            Point current = Mouse.GetPosition(this);
            double dx = current.X - _prevPoint.X;
            double dy = current.Y - _prevPoint.Y;
            if (m_IsPressed)
            {
                if (_prevPoint.X != 0 || _prevPoint.Y != 0)
                {
                    Thickness t = pnlControls.Margin;
                    t.Left += dx;
                    t.Top += dy;
                    pnlControls.Margin = t;
                    _prevThickness = t;
                }
                _prevPoint = current;
            }
            if (dx != 0 || dy != 0)
            {
                _tmrHideControl.Stop();
                ShowControls();
                _tmrHideControl.Start();
            }
        }
        /// <summary>
        /// Releasing the button ends the drag and resets the origin, so the next drag starts by
        /// recording a fresh point.
        /// </summary>
        void VlcControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            m_IsPressed = false;
            _prevPoint = new Point(0, 0);
        }
        void PnlControls_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_IsPressed = false;
            _prevPoint = new Point(0, 0);
        }
        /// <summary>
        /// Only a left press starts a drag; any other button ends it.
        /// </summary>
        void PnlControls_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                m_IsPressed = true;
                return;
            }
            m_IsPressed = false;
            _prevPoint = new Point(0, 0);
        }
        /// <summary>
        /// The slider runs 0..1000, so dividing by 1000 gives a fraction for the P0 format; 500
        /// shows as 50 percent, with culture-dependent spacing.
        /// </summary>
        void PbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            lblProgress.Content = String.Format("{0:P0}", pbProgress.Value / 1000);
        }

        /// <summary>
        /// One-shot: stops itself and marks buffering as finished.
        /// </summary>
        void M_timer_buff_Tick(object sender, EventArgs e)
        {
            m_timer_buff.Stop();
            _isBuffering = false;
        }
        /// <summary>
        /// If still buffering, the player is stopped through the stop handler (which ignores its
        /// null arguments); the resulting stop event clears _isBuffering, and the next poll 500 ms
        /// later plays the pending program.
        /// </summary>
        void M_timer_pending_Tick(object sender, EventArgs e)
        {
            m_timer_pending.Stop();
            if (!_isBuffering)
            {
                Play(pending_program);
            }
            else
            {
                btnStop_PreviewMouseLeftButtonUp(null, null);
                m_timer_pending.Start();
            }
        }
        /// <summary>
        /// Runs once per control and only when EQ settings exist and are active. A named preset is
        /// parsed as a PresetAudioEqualizerType name; an unknown name throws, the caller logs it,
        /// and eq_configured stays false so the next video output tries again.
        /// </summary>
        void ConfigureEq()
        {
            if (eq_configured || _settings.Options.EQ == null) { return; }
            if (!_settings.Options.EQ.IsActive) { return; }
            string preset = _settings.Options.EQ.EqPreset;

            if (preset != "Вручную")
            {
                AudioEqualizer f = new AudioEqualizer((PresetAudioEqualizerType)Enum.Parse(typeof(PresetAudioEqualizerType), preset));

                this.SETEQ(f);
            }
            else
            {
                AudioEqualizer f = new AudioEqualizer();


                // Preamp is used when it is in -12..12; otherwise 12 is used.
                double pream = _settings.Options.EQ.PreAmp<=12 && _settings.Options.EQ.PreAmp>=-12? _settings.Options.EQ.PreAmp : 12;
                    
                f.Preamp = (float)pream;

                // Copies bands up to EqualizerBandCount and ignores any extra values; fewer values
                // leave the remaining bands as the constructor set them.
                for (int i = 0; i < _settings.Options.EQ.Eq.Length; i++)
                {
                    if (i < AudioEqualizer.EqualizerBandCount)
                    {
                        f[(uint)i] = (float)_settings.Options.EQ.Eq[i];
                    }
                    else
                    {
                        break;
                    }
                }


                this.SETEQ(f);
            }


            eq_configured = true;
        }

        /// <summary>
        /// Restores state for a stream that now has video: equalizer, volume, then the channel's
        /// saved ratio, audio track and subtitle. Work that needs current_program is skipped when
        /// nothing has been played.
        /// </summary>
        void VlcMediaPlayer_VideoOutChanged(object sender, EventArgs e)
        {
            try
            {
                ConfigureEq();
            }
            catch (Exception ex)
            {
                System.Console.Write(ex.Message);
            }

            Utils.SetExecutionState();

            // VOLUME_DEFAULT holds the last slider value, so each new stream starts at the volume
            // the user last chose.
            if (vlcControl.Volume != VOLUME_DEFAULT) { vlcControl.Volume = VOLUME_DEFAULT; }

            if (current_program == null) { return; }

            FireSaveLast();

            // A channel with no saved ratio gets "16:9".
            string saved_ratio = GetSavedRatio(current_program.Channel.ChannelID);
            Meta.Vlc.Wpf.AspectRatio m_ratio = GetRatioFromString(saved_ratio);
            // Invoke puts the ratio change on the UI dispatcher, as this event can be raised off
            // that thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() => vlcControl.AspectRatio = m_ratio);

            string saved_track_id = GetSavedTrackID(current_program.Channel.ChannelID);

            // The saved value is the cleaned menu header, matched by substring against VLC's track
            // names; for example "eng" saved from "Track 1 - [eng]" matches that track again.
            if (saved_track_id != null)
            {
                TrackDescriptionList track_names = vlcControl.AudioTrackDescription;
                if (track_names != null)
                {
                    var track = track_names.Where(t => t.Name.Contains(saved_track_id)).FirstOrDefault();
                    if (track != null)
                    {
                        vlcControl.AudioTrack = track.Id;
                    }
                }
            }

            // The subtitle is saved as a numeric id; a value that fails to parse leaves 0, which
            // is then looked up like any other id.
            string saved_subs_id = GetSavedSubtitleID(current_program.Channel.ChannelID);
            if (saved_subs_id != null)
            {
                TrackDescriptionList subs_names = vlcControl.VlcMediaPlayer.SubtitleDescription;
                int title_id = 0;
                int.TryParse(saved_subs_id, out title_id);
                if (subs_names != null)
                {
                    var sub = subs_names.Where(t => t.Id == title_id).FirstOrDefault();
                    if (sub != null)
                    {
                        vlcControl.VlcMediaPlayer.Subtitle = sub.Id;
                    }
                }
            }
        }
        /// <summary>
        /// Suppressed while buffering; otherwise the full-screen items, the ratio checks and both
        /// the track and subtitle submenus are rebuilt each time the menu opens.
        /// </summary>
        void VlcControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if(_isBuffering)
            { e.Handled = true;return; }
            if (_isFullScreen)
            {
                mnuFullScreen.Visibility = Visibility.Collapsed;
                mnuExitFullScreen.Visibility = Visibility.Visible;
            }
            else
            {
                mnuFullScreen.Visibility = Visibility.Visible;
                mnuExitFullScreen.Visibility = Visibility.Collapsed;
            }
            //ratios
            foreach (var item in mnuRatios.Items)
            {
                if (item is MenuItem)
                {
                    MenuItem m = item as MenuItem;
                    Meta.Vlc.Wpf.AspectRatio mr = GetRatioFromString(m.Tag.ToString());
                    // An item is checked when its tag maps to the ratio the player currently uses.
                    m.IsChecked = mr == vlcControl.AspectRatio;
                }
            }
            //tracks
            mnuSoundTracks.Items.Clear();
            mnuSoundTracks.IsEnabled = false;
            TrackDescriptionList track_names = vlcControl.AudioTrackDescription;
            bool s_tracks = true;
            // The audio menu is enabled only with more than one entry, and not for exactly two
            // whose first has id -1; for example [-1, 1] offers no real choice.
            if (track_names == null || track_names.Count <= 1)
            {
                s_tracks = false;
            }

            else
            {
                if (track_names.Count == 2)
                {
                    if (track_names[0].Id == -1)
                    {
                        s_tracks = false;
                    }
                }
            }
            if (s_tracks)
            {
                mnuSoundTracks.IsEnabled = true;
                foreach (TrackDescription t in track_names)
                {


                    // The id -1 entry is left out of the audio menu, while the subtitle menu keeps
                    // it as its "off" item.
                    if (t.Id != -1)
                    {
                        MenuItem m = new MenuItem();
                        m.IsCheckable = true;
                        m.Header = ClearTrackName(t.Name);
                        m.Tag = t.Id;
                        m.Click += Item_Click1;
                        mnuSoundTracks.Items.Add(m);
                        if (t.Id == vlcControl.AudioTrack)
                        {
                            m.IsChecked = true;
                        }
                    }
                }

            }
            //titles
            mnuSubTitles.Items.Clear();
            mnuSubTitles.IsEnabled = false;
            TrackDescriptionList sub_names = vlcControl.VlcMediaPlayer.SubtitleDescription;
            bool s_subs = true;
            // The subtitle menu needs at least two entries to be enabled.
            if (sub_names == null || sub_names.Count <= 1)
            {
                s_subs = false;
            }

          
            if (s_subs)
            {
                mnuSubTitles.IsEnabled = true;
                foreach (TrackDescription t in sub_names)
                {


                    MenuItem m = new MenuItem();
                    m.IsCheckable = true;
                    // The id -1 entry gets a fixed label instead of VLC's name.
                    m.Header = t.Id != -1 ? t.Name : "Отключено";
                    m.Tag = t.Id;
                    m.Click += Item_Click2;
                    mnuSubTitles.Items.Add(m);
                    if (t.Id == vlcControl.VlcMediaPlayer.Subtitle)
                    {
                        m.IsChecked = true;
                    }
                    
                }
              
            }
        }

        /// <summary>
        /// Stop and pause events arrive from the player and are marshalled to the UI dispatcher
        /// before the button and overlay change.
        /// </summary>
        void VlcMediaPlayer_Stoped(object sender, ObjectEventArgs<Meta.Vlc.Interop.Media.MediaState> e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SetPlayButton();
            });
        }

        void VlcMediaPlayer_Paused(object sender, ObjectEventArgs<Meta.Vlc.Interop.Media.MediaState> e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SetPlayButton();
            });

        }

        /// <summary>
        /// Switching to the pause icon also clears the drag flag and hides a status overlay left
        /// from buffering.
        /// </summary>
        void VlcMediaPlayer_Playing(object sender, ObjectEventArgs<Meta.Vlc.Interop.Media.MediaState> e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SetPauseButton();
            });

        }

        /// <summary>
        /// NewCache is the buffering percentage; SetBuffering treats 100 as loading complete.
        /// </summary>
        void VlcMediaPlayer_Buffering(object sender, MediaPlayerBufferingEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SetBuffering(e.NewCache);
            });
        }

        /// <summary>
        /// Records the time of the event for the progress callback; a recording past 98% of VLC's
        /// position is marked as ended, which makes every later progress tick reload it.
        /// </summary>
        void VlcControl_PositionChanged(object sender, EventArgs e)
        {
            Utils.SetExecutionState();
            _lastPositionUpdate = DateTime.Now;
            if (vlcControl.Position > 0.98 && current_program.ProgramType == ProgType.Record)
            {
                this.endReached = true;
            }
        }

        /// <summary>
        /// Parses "channel=track&amp;channel=track"; pieces without exactly one '=' are skipped, so
        /// "5=eng&amp;7=rus&amp;x" gives two entries and a name containing '=' or '&amp;' is lost
        /// on reload.
        /// </summary>
        List<AudioTrack> GetAllSavedTracks()
        {
            List<AudioTrack> tracks = new List<AudioTrack>();

            string tracks_settings = _settings.Options.AudioTracks;
            if (tracks_settings != null)
            {
                string[] snapshot = tracks_settings.Split('&');
                foreach (string r in snapshot)
                {
                    string[] track_string = r.Split('=');
                    if (track_string.Length == 2)
                    {
                        AudioTrack ch_track = new AudioTrack();
                        ch_track.ChannelID = track_string[0];
                        ch_track.TrackName = track_string[1];
                        tracks.Add(ch_track);
                    }
                }
            }
            return tracks;
        }


        /// <summary>
        /// Updates the channel's entry or adds a new one, then writes the whole list back to
        /// settings.
        /// </summary>
        private void SaveRatio(string ChannelID, string Ratio)
        {
            var r = _ratios.Where(t => t.ChannelID == ChannelID).FirstOrDefault();
            if (r != null)
            {
                r.Ratio = Ratio;
            }
            else
            {
                r = new AspectRatio();
                r.ChannelID = ChannelID;
                r.Ratio = Ratio;
                _ratios.Add(r);
            }
            SaveAllRatios();
        }
        /// <summary>
        /// Rebuilds the complete "id=ratio" string each time and saves settings immediately.
        /// </summary>
        private void SaveAllRatios()
        {
            List<string> list = new List<string>();
            foreach (AspectRatio ratio in _ratios)
            {
                list.Add(string.Format("{0}={1}", ratio.ChannelID, ratio.Ratio));
            }

            string str_ratios = string.Join("&", list.ToArray());
            _settings.Options.Ratios = str_ratios;
            _settings.SaveSettings();
        }

        /// <summary>
        /// Same format as the audio track list: '&amp;' between pairs, '=' inside, malformed pieces
        /// dropped.
        /// </summary>
        private List<AspectRatio> GetAllSavedRatios()
        {
            List<AspectRatio> ratios = new List<AspectRatio>();

            string ratios_settings = _settings.Options.Ratios;
            if (ratios_settings != null)
            {
                string[] snapshot = ratios_settings.Split('&');
                foreach (string r in snapshot)
                {
                    string[] ratio_string = r.Split('=');
                    if (ratio_string.Length == 2)
                    {
                        AspectRatio ch_ratio = new AspectRatio();
                        ch_ratio.ChannelID = ratio_string[0];
                        ch_ratio.Ratio = ratio_string[1];
                        ratios.Add(ch_ratio);
                    }
                }
            }
            return ratios;
        }

        /// <summary>
        /// Same format again, with the subtitle id kept as a string.
        /// </summary>
        List<SubTitle> GetAllSavedSubTitles()
        {
            List<SubTitle> titles = new List<SubTitle>();

            string settings = _settings.Options.SubTitles;
            if (settings != null)
            {
                string[] snapshot = settings.Split('&');
                foreach (string r in snapshot)
                {
                    string[] title_string = r.Split('=');
                    if (title_string.Length == 2)
                    {
                        SubTitle s = new SubTitle();
                        s.ChannelID = title_string[0];
                        s.TitleID = title_string[1];
                        titles.Add(s);
                    }
                }
            }
            return titles;
        }
        /// <summary>
        /// An empty string becomes null, which GetRatioFromString maps to the default ratio.
        /// </summary>
        public void SetScreenRatio(string Ratio)
        {
            Ratio = Ratio == "" ? null : Ratio;
            vlcControl.AspectRatio = GetRatioFromString(Ratio);
        }

        /// <summary>
        /// Null or any unlisted string falls back to DEFAULT_RATIO (16:9).
        /// </summary>
        Meta.Vlc.Wpf.AspectRatio GetRatioFromString(string Ratio)
        {
            Meta.Vlc.Wpf.AspectRatio v = DEFAULT_RATIO;
            switch (Ratio)
            {
                case "16:9":
                    v = Meta.Vlc.Wpf.AspectRatio.Ratio169;
                    break;
                case "21:9":
                    v = Meta.Vlc.Wpf.AspectRatio.Ratio219;
                    break;
                case "4:3":
                    v = Meta.Vlc.Wpf.AspectRatio.Ratio43;
                    break;
                case "5:4":
                    v = Meta.Vlc.Wpf.AspectRatio.Ratio54;
                    break;
                case "16:10":
                    v = Meta.Vlc.Wpf.AspectRatio.Ratio1610;
                    break;
                default:
                    break;
            }
            return v;
        }

        /// <summary>
        /// The ratio is applied even without a program, but saved only when there is a current
        /// channel.
        /// </summary>
        private void Item_Click(object sender, RoutedEventArgs e)
        {
            MenuItem m = sender as MenuItem;
            if (m != null)
            {
                string r = m.Tag.ToString();
                SetScreenRatio(r);
                if (current_program == null) { return; }
                SaveRatio(current_program.Channel.ChannelID, r);
            }
        }

        /// <summary>
        /// Saves the last program and stops the progress timer, which a running callback then no
        /// longer re-arms, before disposing the player; the VLC API state is then released for the
        /// whole process.
        /// </summary>
        public void Release()
        {
            FireSaveLast();
            lock (m_tmr_progress)
            {
                _released = true;
                m_tmr_progress.Change(Timeout.Infinite, Timeout.Infinite);
            }
            vlcControl.Stop();
            vlcControl.Dispose();
            Meta.Vlc.Wpf.ApiManager.ReleaseAll();
        }
        /// <summary>
        /// Runs on a thread-pool thread, and moves the clock only while playing with a fresh VLC
        /// position. A recording adds 202 ms per tick, so five ticks add about 1.01 s. Live TV with
        /// a real current program snaps to the local clock plus TvUser.TimeDIFF; otherwise it
        /// counts like a recording.
        /// </summary>
        void m_tmr_progress_callback(object state)
        {
            if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Playing)
            {
                if (DateTime.Now - _lastPositionUpdate < _lastPositionUpdateInterval)
                {
                    if (current_program.ProgramType == ProgType.Record)
                    {
                        current_position = current_position.AddMilliseconds(tmr_progress_interval + 2);
                    }
                    else
                    {
                        if (current_program.CurrentProgram != null && current_program.CurrentProgram.ProgStart != current_program.CurrentProgram.ProgEnd && current_program.CurrentProgram.ProgName != null)
                        {
                            current_position = DateTime.Now.AddMilliseconds(TvUser.TimeDIFF);
                        }
                        else
                        {
                            current_position = current_position.AddMilliseconds(tmr_progress_interval + 2);
                        }
                    }
                }
            }
            // Checked on every tick, so a recording that has reached its end is restarted again on
            // each tick until a new Play clears endReached.
            if (endReached)
            {
                RestartRec();
            }

            // Re-armed for a single run, so the next tick starts only after this one has finished;
            // not once Release has stopped it.
            lock (m_tmr_progress)
                if (!_released)
                    m_tmr_progress.Change(tmr_progress_interval, Timeout.Infinite);
        }
        /// <summary>
        /// Asks subscribers to reload the current program at the estimated position cut to whole
        /// seconds; for example 20:15:07.640 becomes 20:15:07.000.
        /// </summary>
        void RestartRec()
        {

            TvShiftEventArgs args = new TvShiftEventArgs();
            args.ProgramInfo = current_program;
            args.NewPosition = current_position;
            args.NewPosition = args.NewPosition.AddMilliseconds(-args.NewPosition.Millisecond);
            FireOnShift(args);

        }
        void FireOnShift(TvShiftEventArgs Args)
        {
            if (OnShift != null)
            {
                OnShift(this, Args);
            }
        }

        /// <summary>
        /// The label shows elapsed time and total as h:mm:ss, using the Hours component only.
        /// Progress is elapsed divided by total times 1000, held within 0..1000; 15 minutes into a
        /// one-hour program gives 250. A position outside the program bounds triggers SetProgram.
        /// </summary>
        void M_timer_progress_update_Tick(object sender, EventArgs e)
        {
            m_timer_progress_update.Stop();

            TimeSpan rest = current_position - current_program.CurrentProgram.ProgStart;

            lblPosition.Content = String.Format("{0}:{1:00}:{2:00} / {3}:{4:00}:{5:00}", rest.Hours, rest.Minutes, rest.Seconds, m_tsp_total.Hours, m_tsp_total.Minutes, m_tsp_total.Seconds);

            progress = m_tsp_total.TotalMilliseconds != 0 ? rest.TotalMilliseconds * 1000 / m_tsp_total.TotalMilliseconds : 0;

            progress = progress > 1000 ? 1000 : progress;
            progress = progress < 0 ? 0 : progress;

            if (!_DraggingKnob)
            {
                pbProgress.Value = progress;
            }
            if (current_position > current_program.CurrentProgram.ProgEnd || current_position < current_program.CurrentProgram.ProgStart)
            {
                SetProgram();
            }
            m_timer_progress_update.Start();

        }
        /// <summary>
        /// Picks the first history entry that strictly contains the position, then updates the
        /// title, the total and raises OnProgramChanged. With no match it requests EPG for the
        /// position's date once per date; PopulateEPG adds the results, and a later tick finds
        /// them.
        /// </summary>
        void SetProgram()
        {
            // A local copy gives the query one fixed value, since the progress callback keeps
            // changing current_position on another thread.
            DateTime tmp = current_position;
            var exs_epg = current_program.Channel.EPG_HISTORY.Where(p => p.ProgStart < tmp && p.ProgEnd > tmp).FirstOrDefault();
            if (exs_epg != null)
            {
                current_program.CurrentProgram = exs_epg;
                lblProgramName.Text = String.Format("{0} - {1}", current_program.Channel.ChannelName.ToUpper(), current_program.CurrentProgram.ProgName.ToUpper());
                m_tsp_total = current_program.CurrentProgram.ProgEnd - current_program.CurrentProgram.ProgStart;
                FireOnProgramChanged(current_program);
            }
            else
            {
                if (_lastEPgLoad.Date != current_position.Date)
                {
                    _lastEPgLoad = current_position.Date;
                    this.Tv_User.GetEpgByDateAsync(current_program.Channel, current_position);
                }
            }

        }
        void FireOnProgramChanged(TvCore.CurrentInfo Current)
        {
            if (OnProgramChanged != null)
            {
                OnProgramChanged(this, new TvProgramChangedEventArgs() { ProgramInfo = Current });
            }
        }

        /// <summary>
        /// Below 100 the loading overlay is shown and buffering stays set. At 100 the progress
        /// callback is armed, the overlay hidden, the one-second refresh started, and m_timer_buff
        /// clears the flag one second later.
        /// </summary>
        void SetBuffering(float Value)
        {
            lblStatus.Content = string.Format("Загрузка : {0}%", Value);
            if (Value < 100)
            {
                _isBuffering = true;
                if (progressLoad.Visibility != Visibility.Visible || pnlProgress.Visibility != Visibility.Visible)
                {
                    progressLoad.Visibility = Visibility.Visible;
                    lblStatus.Visibility = Visibility.Visible;
                    pnlProgress.Visibility = Visibility.Visible;
                }
            }
            else
            {
                this.m_tmr_progress.Change(tmr_progress_interval, Timeout.Infinite);
                progressLoad.Visibility = Visibility.Collapsed;
                lblStatus.Visibility = Visibility.Hidden;
                pnlProgress.Visibility = Visibility.Hidden;

                if (!m_timer_progress_update.IsEnabled)
                {
                    m_timer_progress_update.Start();
                }
                m_timer_buff.Start();
            }
        }
        /// <summary>
        /// Playing shows the pause icon, and a status overlay left from buffering is hidden.
        /// </summary>
        void SetPauseButton()
        {
            _DraggingKnob = false;
            iconPlay.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            if (lblStatus.Visibility == Visibility.Visible)
            {
                pnlProgress.Visibility = Visibility.Hidden;
                lblStatus.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Also clears _isBuffering, so a Play request or a pending program is no longer deferred
        /// after a stop or pause. When paused the status overlay stays visible with the pause text.
        /// </summary>
        void SetPlayButton()
        {
            _isBuffering = false;
            _DraggingKnob = false;
            iconPlay.Kind = MaterialDesignThemes.Wpf.PackIconKind.Play;
            if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Paused)
            {
                pnlProgress.Visibility = Visibility.Visible;
                lblStatus.Visibility = Visibility.Visible;
                lblStatus.Content = "Пауза";
            }
            else
            {
                pnlProgress.Visibility = Visibility.Collapsed;
            }
            Utils.UnSetExecutionState();
        }

        /// <summary>
        /// In full screen, shows the panel and restarts the hide countdown.
        /// </summary>
        void VlcControl_OnMyMouseMove(MouseButtonEventArgs e)
        {
            if (!_isFullScreen) { return; }
            _tmrHideControl.Stop();
            ShowControls();
            _tmrHideControl.Start();
        }
        /// <summary>
        /// One-shot: stops itself, and fades the panel only if still in full screen.
        /// </summary>
        void _tmrHideControl_Tick(object sender, EventArgs e)
        {
            _tmrHideControl.Stop();
            if (!_isFullScreen) { return; }
            HideControls();
        }
        /// <summary>
        /// The old animation is removed before a one-second fade to 0 starts; the local opacity is
        /// also set to 0, which is the value left once the animation is removed.
        /// </summary>
        void HideControls()
        {
            try
            {
                DoubleAnimation da = new DoubleAnimation();
                da.From = CTRL_OPACITY;
                da.To = 0;
                da.Duration = new Duration(TimeSpan.FromSeconds(1));
                da.AutoReverse = false;

                pnlControls.BeginAnimation(UIElement.OpacityProperty, null);
                pnlControls.BeginAnimation(UIElement.OpacityProperty, da);
            }
            catch (Exception)
            {
            }
            finally
            {
                pnlControls.Opacity = 0;
            }
        }
        /// <summary>
        /// Removing the animation first is needed, because a held fade would otherwise override the
        /// opacity set here.
        /// </summary>
        void ShowControls()
        {
            if (pnlControls.Opacity < CTRL_OPACITY || pnlControls.Visibility != Visibility.Visible)
            {
                pnlControls.BeginAnimation(UIElement.OpacityProperty, null);
                pnlControls.Opacity = CTRL_OPACITY;
                pnlControls.Visibility = Visibility.Visible;
            }

        }

        void TvControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }



        /// <summary>
        /// Both full-screen menu items raise OnMyDoubleClick; the control leaves the switching
        /// itself to the subscribers.
        /// </summary>
        void MnuFullScreen_Click(object sender, RoutedEventArgs e)
        {
            FireDClick();
            return;
        }

        void VlcControl_OnMyRightMouseClick(MouseButtonEventArgs e)
        {
            OpenOptionsMenu();

        }
        void OpenOptionsMenu()
        {

        }
        /// <summary>
        /// Applies the id only if the player lists it among its subtitle tracks; otherwise nothing
        /// changes.
        /// </summary>
        void SetTitle(int TitleID)
        {


            TrackDescriptionList track_names = vlcControl.VlcMediaPlayer.SubtitleDescription;

            if (track_names == null)
            {
                return;
            }
            TrackDescription trc = track_names.Where(t => t.Id == TitleID).FirstOrDefault();
            if (trc == null) { return; }
            vlcControl.VlcMediaPlayer.Subtitle = trc.Id;

        }
        /// <summary>
        /// A tag that is not an integer is ignored; the chosen id is applied and saved for the
        /// current channel.
        /// </summary>
        void Item_Click2(object sender, RoutedEventArgs e)
        {
            int title_id = 0;
            object tag = (sender as MenuItem).Tag;
            if (tag != null && int.TryParse(tag.ToString(), out title_id))
            {
                SetTitle(title_id);
                SaveTitleID(current_program.Channel.ChannelID, title_id.ToString());
            }
        }
        /// <summary>
        /// Applies the chosen track by id but saves the menu header text, which the next video
        /// output matches by name.
        /// </summary>
        void Item_Click1(object sender, RoutedEventArgs e)
        {
            int track_id = 0;
            object tag = (sender as MenuItem).Tag;
            if (tag != null && int.TryParse(tag.ToString(), out track_id))
            {
                SetTrackID(track_id);
                object head = (sender as MenuItem).Header;
                SaveTrackID(current_program.Channel.ChannelID, head.ToString());
            }
        }

        /// <summary>
        /// Updates the channel's entry or adds one, then saves the whole subtitle list.
        /// </summary>
        void SaveTitleID(string ChannelID, string TitleID)
        {
            var r = _subTitles.Where(t => t.ChannelID == ChannelID).FirstOrDefault();
            if (r != null)
            {
                r.TitleID = TitleID;
            }
            else
            {
                r = new SubTitle();
                r.ChannelID = ChannelID;
                r.TitleID = TitleID;
                _subTitles.Add(r);
            }
            SaveAllSubTitles();
        }
        void SaveAllSubTitles()
        {
            List<string> list = new List<string>();
            foreach (var title in _subTitles)
            {
                list.Add(string.Format("{0}={1}", title.ChannelID, title.TitleID));
            }

            string str_titles = string.Join("&", list.ToArray());
            _settings.Options.SubTitles = str_titles;
            _settings.SaveSettings();
        }

        /// <summary>
        /// Updates the channel's entry or adds one, then saves the whole track list.
        /// </summary>
        void SaveTrackID(string ChannelID, string TrackName)
        {
            var r = _tracks.Where(t => t.ChannelID == ChannelID).FirstOrDefault();
            if (r != null)
            {
                r.TrackName = TrackName;
            }
            else
            {
                r = new AudioTrack();
                r.ChannelID = ChannelID;
                r.TrackName = TrackName;
                _tracks.Add(r);
            }
            SaveAllTracks();
        }
        void SaveAllTracks()
        {
            List<string> list = new List<string>();
            foreach (var track in _tracks)
            {
                list.Add(string.Format("{0}={1}", track.ChannelID, track.TrackName));
            }

            string str_tracks = string.Join("&", list.ToArray());
            _settings.Options.AudioTracks = str_tracks;
            _settings.SaveSettings();
        }
        /// <summary>
        /// Applies the id only if the player lists it among its audio tracks.
        /// </summary>
        void SetTrackID(int TrackID)
        {


            TrackDescriptionList track_names = vlcControl.AudioTrackDescription;

            if (track_names == null)
            {
                return;
            }
            TrackDescription trc = track_names.Where(t => t.Id == TrackID).FirstOrDefault();
            if (trc == null) { return; }
            vlcControl.AudioTrack = trc.Id;
        }

        /// <summary>
        /// Returns the text inside the first pair of square brackets, so "Track 1 - [English]"
        /// becomes "English"; names without brackets come back unchanged, and null stays null.
        /// </summary>
        string ClearTrackName(string Track)
        {
            if (Track == null) { return Track; }
            string regex_pattern = @"(?<=\[)(.*?)(?=\])";
            Regex reg_exes = new Regex(regex_pattern);

            Match match = reg_exes.Match(Track);
            if (match.Success)
            {
                Track = match.Value;
            }

            return Track;

        }

        void VlcControl_OnMyDoubleClick(MouseButtonEventArgs e)
        {
            FireDClick();
        }

        void FireDClick()
        {
            if (OnMyDoubleClick != null)
            {
                OnMyDoubleClick();
            }
        }

        /// <summary>
        /// Reacts only to the fourth press of a left-button click sequence.
        /// </summary>
        private void PnlOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 4)
            {
                this.OnMouseDoubleClick(e);
            }
        }
        /// <summary>
        /// Reads and writes the player's equalizer directly, without touching eq_configured.
        /// </summary>
        public Meta.Vlc.AudioEqualizer EQ
        {
            get { return vlcControl.AudioEqualizer; }
            set { vlcControl.AudioEqualizer = value; }
        }
        public void SETEQ(Meta.Vlc.AudioEqualizer eq)
        {
            vlcControl.AudioEqualizer = eq;
        }
        /// <summary>
        /// Builds an equalizer from a preset and applies it at once.
        /// </summary>
        public void SETPREEQ(Meta.Vlc.PresetAudioEqualizerType EqType)
        {
            AudioEqualizer f = new AudioEqualizer(EqType);

            vlcControl.AudioEqualizer = f;
        }
        #region STYLE
        /// <summary>
        /// The ValueChanged handler is attached after the slider is set, so the initial value does
        /// not call SetVolume and save settings again.
        /// </summary>
        void ReadSettings()
        {
            VOLUME_DEFAULT = _settings.Options.Volume;
            VOLUME_DEFAULT = (VOLUME_DEFAULT < 0 || VOLUME_DEFAULT > 100) ? 50 : VOLUME_DEFAULT;
            sliderVolume.Value = VOLUME_DEFAULT;

            sliderVolume.ValueChanged += SliderVolume_ValueChanged;
        }


        string GetSavedRatio(string ChannelID)
        {
            var r = _ratios.Where(t => t.ChannelID == ChannelID).FirstOrDefault();
            return r != null ? r.Ratio : "16:9";

        }
        string GetSavedTrackID(string ChannelID)
        {
            var r = _tracks.Where(t => t.ChannelID == ChannelID).FirstOrDefault();
            return r != null ? r.TrackName : null;
        }
        string GetSavedSubtitleID(string ChannelID)
        {
            var r = _subTitles.Where(t => t.ChannelID == ChannelID).FirstOrDefault();
            return r != null ? r.TitleID : null;
        }
        void SliderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetVolume((int)sliderVolume.Value);
        }
        /// <summary>
        /// Clamps to 0..100, applies the value and saves settings on every call, so each slider
        /// change writes the settings file.
        /// </summary>
        public void SetVolume(int Value)
        {
            Value = Value > 100 ? 100 : Value;
            Value = Value < 0 ? 0 : Value;
            VOLUME_DEFAULT = Value;
            vlcControl.Volume = Value;
            _settings.Options.Volume = Value;
            _settings.SaveSettings();
        }
        #endregion
        /// <summary>
        /// For a recording, a pause is resumed if it lasted at most two minutes, otherwise the
        /// recording is reloaded at the estimated position; a stopped recording is always reloaded.
        /// For live TV a long pause is answered by stop and play, and a stopped stream simply
        /// plays.
        /// </summary>
        public void PlayPause()
        {
            if (current_program == null) { return; }
            if (current_program.ProgramType == ProgType.Record)
            {
                if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Playing)
                {
                    _pausedTime = DateTime.Now;
                    vlcControl.Pause();
                    return;
                }
                if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Paused)
                {
                    var rest = DateTime.Now - _pausedTime;
                    if (rest.TotalMinutes <= 2)
                    {
                        vlcControl.Play();
                    }
                    else
                    {
                        RestartRec();
                    }
                    return;
                }
                RestartRec();
                return;
            }
            if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Playing)
            {
                _pausedTime = DateTime.Now;
                vlcControl.Pause();
                return;
            }
            if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Paused)
            {
                if ((DateTime.Now - _pausedTime).TotalMinutes <= 2)
                {
                    vlcControl.Play();
                }
                else
                {
                    vlcControl.Stop();
                    vlcControl.Play();
                }
                return;
            }
            if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Stopped)
            {
                vlcControl.Play();
                return;
            }
        }
        /// <summary>
        /// Acts only while playing: a recording is reloaded through OnShift, live TV is stopped and
        /// played again.
        /// </summary>
        public void Restart()
        {
            if (current_program == null) { return; }

            if (current_program.ProgramType == ProgType.Record)
            {
                if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Playing)
                {
                    RestartRec();
                    return;
                }
            }
            else
            {
                if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Playing)
                {
                    vlcControl.Stop();
                    Play(current_program);
                }
            }
        }

        private void btnVolume_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void slVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            System.Console.WriteLine(sliderVolume.Value.ToString());
        }

        private void btnPlay_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }
        #region control panel


        private void vlcControl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void UserControl_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void Rectangle_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Console.WriteLine("");
        }

        private void Rectangle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

        }


        private void vlcControl_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            System.Console.WriteLine("");
        }



        #endregion
        public void Stop()
        {
            return;
        }
        /// <summary>
        /// While buffering, the request is only stored for the pending timer. Otherwise it saves
        /// the last program, stops and clears the old media, then loads the new URL, adds the
        /// caching option and plays with _isBuffering set. Current.CurrentProgram must not be null,
        /// as its bounds are read here.
        /// </summary>
        public void Play(CurrentInfo Current)
        {
            if (_isBuffering)
            {
                pending_program = Current;
                m_timer_pending.Start();
                return;
            }
            FireSaveLast();
            _DraggingKnob = false;

            endReached = false;
            vlcControl.Stop();
            vlcControl.VlcMediaPlayer.Media = null;
            current_program = Current;



            string c = current_program.CurrentProgram.ProgName != null ? current_program.CurrentProgram.ProgName.ToUpper() : "";
            lblProgramName.Text = String.Format("{0} - {1}", current_program.Channel.ChannelName.ToUpper(), c);


            // Rewind, forward and the progress slider are enabled only for recordings.
            btnForward.Visibility = Current.ProgramType == ProgType.Record ? Visibility.Visible : Visibility.Collapsed;
            btnRewind.Visibility = Current.ProgramType == ProgType.Record ? Visibility.Visible : Visibility.Collapsed;
            pbProgress.IsEnabled = Current.ProgramType == ProgType.Record;

            m_tsp_total = current_program.CurrentProgram.ProgEnd - current_program.CurrentProgram.ProgStart;

            current_position = Current.Position;
            vlcControl.LoadMedia(new Uri(current_program.URL));
            string option = string.Format(":network-caching={0}", m_buffer);
            vlcControl.AddOption(new string[] { option });
            _isBuffering = true;
            vlcControl.Play();
        }
      
        /// <summary>
        /// For a recording the position goes back to the program's own starting Position.
        /// </summary>
        private void btnStop_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            vlcControl.Stop();
            if (current_program == null) { return; }
            if (current_program.ProgramType == ProgType.Record)
            {
                current_position = current_program.Position;
            }
        }

        /// <summary>
        /// Marks the drag so the progress refresh stops moving the thumb.
        /// </summary>
        private void pbProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _DraggingKnob = true;
        }
        /// <summary>
        /// The seek runs on a background task, so the wait in SetNewPosition does not block the UI.
        /// </summary>
        private void pbProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            Task.Factory.StartNew(() => SetNewPosition());
        }
        /// <summary>
        /// Waits 800 ms, then for a paused or playing recording maps the slider to a time: a
        /// two-hour program (7,200,000 ms) at 250 gives 1,800,000 ms, so ProgStart plus 30 minutes,
        /// cut to whole seconds and raised through OnShift.
        /// </summary>
        void SetNewPosition()
        {
            System.Threading.Thread.Sleep(800);
            if (vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Paused || vlcControl.State == Meta.Vlc.Interop.Media.MediaState.Playing)
            {
                if (current_program.ProgramType == ProgType.Record)
                {
                    double v = m_tsp_total.TotalMilliseconds;
                    double val = GetSafeSliderValue();
                    double rest = v * val / 1000;

                    TvShiftEventArgs args = new TvShiftEventArgs();
                    args.ProgramInfo = current_program;
                    args.NewPosition = current_program.CurrentProgram.ProgStart.AddMilliseconds(rest);
                    args.NewPosition = args.NewPosition.AddMilliseconds(-args.NewPosition.Millisecond);
                    FireOnShift(args);
                }
            }
        }
        /// <summary>
        /// Reads the slider on the UI dispatcher and blocks the worker until the value is copied.
        /// </summary>
        double GetSafeSliderValue()
        {
            double vl = 0;
            System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (ThreadStart)delegate
            {
                vl = pbProgress.Value;
            });
            return vl;
        }

        /// <summary>
        /// Runs ShiftSync synchronously on the UI dispatcher, so callers on other threads may use
        /// it.
        /// </summary>
        public void Shift(TvCore.CurrentInfo Current)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ShiftSync(Current);
            });

        }
        /// <summary>
        /// Null input or a URL not starting with "http" is rejected and only clears the drag flag;
        /// otherwise the program and position are set and Play is called.
        /// </summary>
        public void ShiftSync(TvCore.CurrentInfo Current)
        {

            if (Current == null) { _DraggingKnob = false; return; }
            if (Current.URL == null || !Current.URL.StartsWith("http")) { _DraggingKnob = false; return; }
            endReached = false;
            current_program = Current;
            m_tsp_total = current_program.CurrentProgram.ProgEnd - current_program.CurrentProgram.ProgStart;
            current_position = Current.Position;
            Play(Current);
        }

        /// <summary>
        /// The first tick comes 500 ms after the press; from then on every 150 ms, so holding for
        /// two seconds adds about eleven steps.
        /// </summary>
        private void M_timer_loop_Tick(object sender, EventArgs e)
        {
            SetShift();
            if (m_timer_loop.Interval != TimeSpan.FromMilliseconds(150))
            {
                m_timer_loop.Interval = TimeSpan.FromMilliseconds(150);
            }
        }
        /// <summary>
        /// Moves the position by the accumulated minutes; for example -3 gives a time three minutes
        /// earlier, cut to whole seconds. Without a program the shift is simply dropped.
        /// </summary>
        private void M_timer_shift_Tick(object sender, EventArgs e)
        {
            m_timer_shift.Stop();
            pnlProgress.Visibility = Visibility.Hidden;
            lblStatus.Visibility = Visibility.Hidden;
            if (current_program == null) { m_shift = 0; return; }
            TvShiftEventArgs args = new TvShiftEventArgs();
            args.ProgramInfo = current_program;
            args.NewPosition = current_position.AddMilliseconds(m_shift * 60 * 1000);
            args.NewPosition = args.NewPosition.AddMilliseconds(-args.NewPosition.Millisecond);
            FireOnShift(args);
            m_shift = 0;
        }
        /// <summary>
        /// Each step adds to m_shift, shows the signed total in minutes and restarts the send
        /// timer, so steps keep adding up until m_timer_shift_interval passes with no new step.
        /// </summary>
        void SetShift()
        {
            m_timer_shift.Stop();
            m_shift += m_shift_step_current;
            pnlProgress.Visibility = Visibility.Visible;
            lblStatus.Visibility = Visibility.Visible;
            string plus = m_shift >= 0 ? "+" : "";
            lblStatus.Content = String.Format("{0}{1} минут", plus, m_shift);
            m_timer_shift.Start();
        }
        void SetBackWard()
        {
            m_shift_step_current = -m_shift_step;
            SetShift();
        }
        void SetForWard()
        {
            m_shift_step_current = m_shift_step;
            SetShift();
        }
        private void btnRewind_Click(object sender, RoutedEventArgs e)
        {
            SetBackWard();
            return;
        }

        private void btnForward_Click(object sender, RoutedEventArgs e)
        {
            SetForWard();
            return;
        }

        /// <summary>
        /// Pressing sets the direction and starts the repeat timer with its longer first delay;
        /// releasing the button stops it.
        /// </summary>
        private void btnRewind_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_shift_step_current = -m_shift_step;
            m_timer_loop.Interval = TimeSpan.FromMilliseconds(500);
            m_timer_loop.Start();
        }

        private void btnForward_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_shift_step_current = m_shift_step;
            m_timer_loop.Interval = TimeSpan.FromMilliseconds(500);
            m_timer_loop.Start();
        }

        private void btnRewind_MouseUp(object sender, MouseButtonEventArgs e)
        {
            m_timer_loop.Stop();
        }

        private void btnForward_MouseUp(object sender, MouseButtonEventArgs e)
        {
            m_timer_loop.Stop();
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            PlayPause();
        }

        /// <summary>
        /// Subscribers receive null arguments.
        /// </summary>
        void FireSaveLast()
        {
            if (OnSaveLastProgram != null) { OnSaveLastProgram(this, null); }
        }

        /// <summary>
        /// A double click on the video raises OnMyDoubleClick.
        /// </summary>
        private void vlcControl_PreviewMouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {

            if (e.ClickCount == 2)
            {
                FireDClick();
            }
        }

        /// <summary>
        /// The volume popup is closed again at once while the stream is buffering.
        /// </summary>
        private void PopupBox_Opened(object sender, RoutedEventArgs e)
        {
            if (_isBuffering)
            {
                volPopup.IsPopupOpen = false;
            }
        }
        public delegate void delProgramChanged(object Sender, TvProgramChangedEventArgs Args);
        public delegate void delShift(object Sender, TvShiftEventArgs Args);
        public delegate void myDelEvent();
        delegate int GetSliderValueCallback();
    }
}
