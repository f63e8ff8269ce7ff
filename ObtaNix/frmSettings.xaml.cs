/*
 * Drives the settings window: a side menu switches tabs, and a toggle saves the dark-theme flag
 * and raises OnThemeChange. An equalizer section maps a preset list and band sliders onto
 * tv_ctrl's equalizer and mirrors the values into XmlSettings.Instance.Options.EQ. Account data
 * arrives asynchronously: once the window has loaded it asks the TvUser for settings, and when
 * OnSettingsLoaded fires it fills the service, user, server, time-zone and buffer controls on the
 * UI thread. Saving sends a changed server or time zone through TvUser.SetServer, stores a changed
 * buffer size locally and on the player, and sets ServerSettingsChanged; a separate action
 * replaces the closed-channel code through TvUser.SetNewCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TvCore;
using Meta.Vlc.Wpf;
using Meta.Vlc;

namespace ObtaNix
{
    /// <summary>
    /// Логика взаимодействия для frmSettings.xaml
    /// </summary>
    public partial class frmSettings : Window
    {
        /// <summary>
        /// Server-side settings from the last OnSettingsLoaded; null until then, and
        /// SaveServerSettings reads its current server and time zone.
        /// </summary>
        private Settings _set;
        private TvUser m_tv_user;

        private  tvControl tv_ctrl;
        /// <summary>
        /// Shared local settings instance; theme, equalizer and buffer changes are written into its
        /// Options.
        /// </summary>
        private XmlSettings _settings;
        public delegate void delTheme(object sender, ThemeChangesArg e);
        public event delTheme OnThemeChange;
        /// <summary>
        /// Raises OnThemeChange with the new flag, and skips the call when no handler is attached.
        /// </summary>
        private void FireThemeChange(bool IsDark)
        {
            if (OnThemeChange != null)
            {
                OnThemeChange(this, new ThemeChangesArg()
                {
                   IsDark = IsDark
                });
            }
        }

        /// <summary>
        /// Set to true by SaveServerSettings when a server or time-zone change is accepted or the
        /// buffer size changes; nothing in this class sets it back to false.
        /// </summary>
        public bool ServerSettingsChanged
        {
            get;
            set;
        }

        /// <summary>
        /// Handlers are attached before the saved equalizer state is restored, so assigning
        /// chkEq.IsChecked and cmbEQ.SelectedItem runs the same handlers a user change would, and
        /// that applies the stored preset or manual bands.
        /// </summary>
        public frmSettings(Window Owner, TvUser User, tvControl Tv)
        {
            InitializeComponent();

            _settings = XmlSettings.Instance;

            this.btnTheme.IsChecked = _settings.Options.IsDarkTheme;
            btnTheme.Checked += BtnTheme_Checked;
            btnTheme.Unchecked += BtnTheme_Checked;

            var icn = Utils.GetIcon();
            if (icn != null)
                this.Icon = icn;

            this.Owner = Owner;
            m_tv_user = User;
            tv_ctrl = Tv;
            this.Loaded += FrmSettings_Loaded;
            // Entries follow the order of mainTab's tabs, because DgvMenu_SelectionChanged copies
            // the selected index straight to the tab control.
            List<MnuItem> items = new List<MnuItem>();

            items.Add(new MnuItem() { Name = "Информация", Icon="InformationOutline" });
            items.Add(new MnuItem() { Name = "Настройки сервиса", Icon = "Settings" });
            items.Add(new MnuItem() { Name = "Код закрытых каналов", Icon = "Key" });
            items.Add(new MnuItem() { Name = "Аудио / Звук", Icon="VolumeHigh" });
            items.Add(new MnuItem() { Name = "Приложение", Icon = "Application" });
            dgvMenu.ItemsSource = items;
            dgvMenu.SelectionChanged += DgvMenu_SelectionChanged;

            // The preset list is built only when a player control is given; with a null tv_ctrl
            // the combo stays empty, so restoring a stored preset selects nothing.
            if (tv_ctrl != null)
            {
                var opts = new List<string>();
                // "Вручную" must match exactly the string compared in SetEqControls, the slider
                // handlers and SetEqualizer. Renaming it here alone treats manual mode as a preset
                // and breaks Enum.Parse.
                opts.Add("Вручную");
                
                // Every entry after the manual one is an enum member name, which SetEqualizer
                // turns back into the value with Enum.Parse.
                var eq_s=Enum.GetNames(typeof(PresetAudioEqualizerType));
                opts.AddRange(eq_s);
                cmbEQ.ItemsSource = opts;
            }

            cmbEQ.SelectionChanged += CmbEQ_SelectionChanged;
            chkEq.Unchecked += ChkEq_Unchecked;
            chkEq.Checked += ChkEq_Unchecked;
            // Sliders are collected in pnlEq child order, and that position is the band number
            // used by SetEqualizerManual and SetEqualizer; children that are not sliders are
            // skipped.
            sliders = new List<Slider>();
            foreach (var chd in pnlEq.Children)
            {
                var sld = chd as Slider;
                if (sld != null)
                {
                    sliders.Add(sld);
                    sld.ValueChanged += Slider_ValueChanged;
                }
            }

            sliderPreamp.ValueChanged += SliderPreamp_ValueChanged;
            // IsChecked is restored before the preset: if it is checked, ChkEq_Unchecked finds no
            // selection yet and returns early, and the later SelectedItem assignment fires
            // CmbEQ_SelectionChanged, which applies the equalizer. A stored preset name not in the
            // list leaves the selection null.
            if (_settings.Options.EQ != null)
            {

                chkEq.IsChecked = _settings.Options.EQ.IsActive;
                cmbEQ.SelectedItem = _settings.Options.EQ.EqPreset;


            }
            // Sets enablement for the starting state, including when no EQ was stored or the
            // selection did not change.
            SetEqControls();
        }

        /// <summary>
        /// Handles both Checked and Unchecked, so each toggle saves the flag at once and notifies
        /// listeners.
        /// </summary>
        private void BtnTheme_Checked(object sender, RoutedEventArgs e)
        {
            _settings.Options.IsDarkTheme = btnTheme.IsChecked.Value;
            _settings.SaveSettings();
            FireThemeChange(btnTheme.IsChecked.Value);
        }

        /// <summary>
        /// The combo is usable whenever the equalizer is on; the band and preamp panels only in
        /// manual mode, and they stay as they are while nothing is selected.
        /// </summary>
        private void SetEqControls()
        {
            if (chkEq.IsChecked == false)
            {
                cmbEQ.IsEnabled = false;
                pnlEq.IsEnabled = false;
                pnlPreamp.IsEnabled = false;

                return;
            }
            cmbEQ.IsEnabled = true;

            if (cmbEQ.SelectedItem == null)
                return;
            var eq_name = cmbEQ.SelectedItem as string;
            pnlEq.IsEnabled = eq_name == "Вручную";
            pnlPreamp.IsEnabled = pnlEq.IsEnabled;
        }

        /// <summary>
        /// Changes reach the player only when the equalizer is on and in manual mode, so while
        /// PopulateEq moves this slider for a preset the handler returns early. The player is
        /// written only when the value differs, but the stored PreAmp is updated every time the
        /// checks pass.
        /// </summary>
        private void SliderPreamp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (chkEq.IsChecked == false)
                return;

            if (cmbEQ.SelectedItem == null)
                return;
            var eq_name = cmbEQ.SelectedItem as string;
            if (eq_name != "Вручную")
                return;

            if (tv_ctrl.EQ == null)
                return;

            var eq = tv_ctrl.EQ;
            if (sliderPreamp.Value != eq.Preamp)
            {

                eq.Preamp = (float)sliderPreamp.Value;
            }
            _settings.Options.EQ.PreAmp = sliderPreamp.Value;
        }

        /// <summary>
        /// Finds where the moved slider sits in sliders and passes that index on as the band
        /// number.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (chkEq.IsChecked == false)
                return;

            if (cmbEQ.SelectedItem == null)
                return;
            var eq_name = cmbEQ.SelectedItem as string;
            if (eq_name != "Вручную")
                return;
            var sld = sender as Slider;
            if (sld != null)
            {
                for (var b=0;b<sliders.Count;b++)
                {
                    if (sliders[b] == sld)
                    {
                        SetEqualizerManual(b);
                    }
                }
            }
        }

        List<Slider> sliders=new List<Slider>();
        /// <summary>
        /// Handles both check states. Turning off clears the player equalizer with SETEQ(null) and
        /// marks the stored EQ inactive; turning on re-enables the combo and, once something is
        /// selected, reapplies it through SetEqualizer.
        /// </summary>
        private void ChkEq_Unchecked(object sender, RoutedEventArgs e)
        {
            if (chkEq.IsChecked == false)
            {
                tv_ctrl.SETEQ(null);
                cmbEQ.IsEnabled = false;
                pnlEq.IsEnabled = false;
                pnlPreamp.IsEnabled = false;
                _settings.Options.EQ.IsActive = false;
                return;
            }
            cmbEQ.IsEnabled = true;

            if (cmbEQ.SelectedItem == null)
                return;
            var eq_name = cmbEQ.SelectedItem as string;
            pnlEq.IsEnabled = eq_name=="Вручную" ;
            pnlPreamp.IsEnabled = pnlEq.IsEnabled;
            _settings.Options.EQ.IsActive = true;
            SetEqualizer();

        }

        /// <summary>
        /// Converts the slider position to a band gain by subtracting 17: a slider at 20 gives 3,
        /// and one at 0 gives -17. It writes only when tv_ctrl.EQ exists and the band is below
        /// EqualizerBandCount, and stores the gain only when the saved array is long enough.
        /// </summary>
        private void SetEqualizerManual(int Band)
        {



            if (tv_ctrl.EQ == null)
                return;
            var eq=tv_ctrl.EQ;
            if (Band < AudioEqualizer.EqualizerBandCount)
            {
                
                var val = sliders[Band].Value-17;

                if (eq[(uint)Band] != (float)val)
                {
                    eq[(uint)Band] = (float)val;
                }


                if (_settings.Options.EQ!=null)
                {
                    if(Band<_settings.Options.EQ.Eq.Length)
                    {
                        _settings.Options.EQ.Eq[Band]=val;

                    }
                }
            }

        }
        /// <summary>
        /// Records the chosen name as EqPreset, then either builds a preset equalizer or rebuilds
        /// the manual one from stored values. Any exception, such as Enum.Parse rejecting a name,
        /// is written to the console and the remaining steps are skipped.
        /// </summary>
        private void SetEqualizer()
        {
            var eq_name =  (string)cmbEQ.SelectedItem;
            _settings.Options.EQ.EqPreset = eq_name;
            try
            {
                // Preset branch: the sliders always show the preset values, but the player
                // receives them only when the equalizer is checked.
                if(eq_name!="Вручную")
                {
                   
                var eq = new AudioEqualizer((PresetAudioEqualizerType)Enum.Parse(typeof(PresetAudioEqualizerType), eq_name));
                    PopulateEq(eq);
                    if (chkEq.IsChecked == true)
                    {
                        tv_ctrl.EQ = eq;
                    }
                }
                else
                {
                    // Manual branch: the player equalizer is cleared, then a new one is built from
                    // stored values and applied only if the checkbox is checked.
                    tv_ctrl.SETEQ(null);
                    if (_settings.Options.EQ != null)
                    {
                        var eq = new AudioEqualizer();
                        // A stored preamp is kept in the slider's -12..12; other values fall back
                        // to 12.
                        var preamp = _settings.Options.EQ.PreAmp <= 12d && _settings.Options.EQ.PreAmp >= -12d ? _settings.Options.EQ.PreAmp : 12d;
                        eq.Preamp = (float)preamp;
                        // Stored bands beyond the number of sliders are ignored.
                        for (int i = 0; i < _settings.Options.EQ.Eq.Length; i++)
                        {
                            if (i < sliders.Count)
                            {
                                // Stored gains outside -17..17 become 0, and each slider is set to
                                // gain plus 17: a stored -5 puts the slider at 12, and a stored 25
                                // puts it at 17.
                                var val = _settings.Options.EQ.Eq[i] <= 17d && _settings.Options.EQ.Eq[i] >= -17d ? _settings.Options.EQ.Eq[i] : 0d;
                                eq[(uint)i] = (float)val;
                                sliders[i].Value = val + 17d;
                            }
                        }
                        sliderPreamp.Value = preamp;
                        if (chkEq.IsChecked == true)
                        {
                            tv_ctrl.SETEQ(eq);
                        }
                    }
                }
               
                
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);

            }
        }

        /// <summary>
        /// Shows an equalizer on the controls: each band gain plus 17 on its slider (a gain of -4
        /// gives 13), and the preamp as it is. Bands without a slider are skipped.
        /// </summary>
        private void PopulateEq(AudioEqualizer Eq)
        {
            for (uint i=0;i<AudioEqualizer.EqualizerBandCount;i++)
            {
                if(Eq[i]>17f || Eq[i]<-17f)
                {
                  Console.Write("");
                }
              if(Eq.Preamp>12f || Eq.Preamp<-12f)
                {
                    
                   Console.Write("");
                }
             
                if (i <sliders.Count)
                {
                  
                    sliders[(int)i].Value = Eq[i]+17d;
                }

            }

            sliderPreamp.Value = Eq.Preamp;
        }

        private void CmbEQ_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enablement is updated before the equalizer is applied, so the panels match the newly
            // chosen mode.
            SetEqControls();
            SetEqualizer();
        }

        private void DgvMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            mainTab.SelectedIndex = dgvMenu.SelectedIndex;
        }

        /// <summary>
        /// Does nothing without a user. Otherwise it subscribes, removes the handler again when the
        /// window closes, and requests the server settings; the results come back through
        /// M_tv_user_OnSettingsLoaded.
        /// </summary>
        private void FrmSettings_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_tv_user == null)
                return;

            m_tv_user.OnSettingsLoaded += M_tv_user_OnSettingsLoaded;
            this.Closed += (s, a) => m_tv_user.OnSettingsLoaded -= M_tv_user_OnSettingsLoaded;

            m_tv_user.GetSettingsAsync();

        }

        /// <summary>
        /// Keeps the settings, then runs PopulateData through the application dispatcher, because
        /// it touches WPF controls that belong to the UI thread.
        /// </summary>
        private void M_tv_user_OnSettingsLoaded(object Sender, TvSettingsEventArgs Args)
        {
            _set = Args.Settings;

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {

                PopulateData();
            }));
        }

        /// <summary>
        /// Hides the progress indicator, shows the tabs and binds the lists. Servers and time zones
        /// are displayed by DisplayInfo and selected by the ID of the current entry.
        /// </summary>
        private void PopulateData()
        {
            progress.Visibility = Visibility.Collapsed;
            mainTab.Visibility = Visibility.Visible;

            dgvServices.ItemsSource = m_tv_user.UserInfo.Services;
            dgvUserInfo.DataContext = m_tv_user.UserInfo;

            cmbServer.ItemsSource = _set.Servers;
            cmbServer.DisplayMemberPath = "DisplayInfo";
            cmbServer.SelectedValuePath = "ServerID";
            cmbServer.SelectedValue = _set.CurrentServer.ServerID;

            cmbTimeZone.ItemsSource = _set.TimeZones;
            cmbTimeZone.DisplayMemberPath = "DisplayInfo";
            cmbTimeZone.SelectedValuePath = "TimeZoneID";
            cmbTimeZone.SelectedValue = _set.CurrentTimeZone.TimeZoneID;


            // Values are milliseconds matching the labels, from 500 to 10000 in steps of 500. A
            // stored BufferSize missing from this list leaves nothing selected, and
            // SaveServerSettings then skips the buffer.
            List<BufferInfo> bfs = new List<BufferInfo>();

            bfs.Add(new BufferInfo() { Name = "0.5 секунд", Value = 500 });
            bfs.Add(new BufferInfo() { Name = "1 секунда", Value = 1000 });
            bfs.Add(new BufferInfo() { Name = "1.5 секунды", Value = 1500 });
            bfs.Add(new BufferInfo() { Name = "2 секунды", Value = 2000 });
            bfs.Add(new BufferInfo() { Name = "2.5 секунды", Value = 2500 });
            bfs.Add(new BufferInfo() { Name = "3 секунды", Value = 3000 });
            bfs.Add(new BufferInfo() { Name = "3.5 секунды", Value = 3500 });
            bfs.Add(new BufferInfo() { Name = "4 секунды", Value = 4000 });
            bfs.Add(new BufferInfo() { Name = "4.5 секунды", Value = 4500 });
            bfs.Add(new BufferInfo() { Name = "5 секунд", Value = 5000 });
            bfs.Add(new BufferInfo() { Name = "5.5 секунд", Value = 5500 });
            bfs.Add(new BufferInfo() { Name = "6 секунд", Value = 6000 });
            bfs.Add(new BufferInfo() { Name = "6.5 секунд", Value = 6500 });
            bfs.Add(new BufferInfo() { Name = "7 секунд", Value = 7000 });
            bfs.Add(new BufferInfo() { Name = "7.5 секунд", Value = 7500 });
            bfs.Add(new BufferInfo() { Name = "8 секунд", Value = 8000 });
            bfs.Add(new BufferInfo() { Name = "8.5 секунд", Value = 8500 });
            bfs.Add(new BufferInfo() { Name = "9 секунд", Value = 9000 });
            bfs.Add(new BufferInfo() { Name = "9.5 секунд", Value = 9500 });
            bfs.Add(new BufferInfo() { Name = "10 секунд", Value = 10000 });



            cmbBuffer.ItemsSource = bfs;
            cmbBuffer.DisplayMemberPath = "Name";
            cmbBuffer.SelectedValuePath = "Value";
            cmbBuffer.SelectedValue = _settings.Options.BufferSize;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            SaveServerSettings();
        }

        /// <summary>
        /// The server and time zone go to SetServer only if either differs from the current one.
        /// The buffer is handled independently, even when SetServer fails, and a single
        /// confirmation appears if anything changed.
        /// </summary>
        private void SaveServerSettings()
        {
            var srv = cmbServer.SelectedItem as Server;
            var tz = cmbTimeZone.SelectedItem as TvCore.TimeZone;
            var buff = cmbBuffer.SelectedItem as BufferInfo;
            bool settings_changed = false;
            if (srv != null && tz != null)
            {
                if (srv.ServerID != _set.CurrentServer.ServerID || tz.TimeZoneID != _set.CurrentTimeZone.TimeZoneID)
                {
                    if (m_tv_user.SetServer(srv.ServerID, tz.TimeZoneID))
                    {
                        settings_changed = true;
                        ServerSettingsChanged = true;
                    }
                }
            }

            // A new buffer size is written to local settings, saved and applied to tv_ctrl.
            if (buff != null && buff.Value != _settings.Options.BufferSize)
            {
                _settings.Options.BufferSize = buff.Value;
                tv_ctrl.BufferSize = buff.Value;
                settings_changed = true;
                _settings.SaveSettings();
                ServerSettingsChanged = true;
            }

            if (settings_changed)
            {
                System.Windows.MessageBox.Show("Настройки сохранены !", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);

            }

        }

        /// <summary>
        /// Item for the buffer combo: Name is displayed and Value is the selected value.
        /// </summary>
        private class BufferInfo
        {
            public string Name
            {
                get;
                set;
            }
            public int Value
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Menu entry; Icon holds an icon name as a string.
        /// </summary>
        private class MnuItem
        {
            public string Name
            {
                get;
                set;
            }
            public string Icon
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Both codes are trimmed and must be non-empty, or the method returns without a message. A
        /// confirmation appears only when SetNewCode returns true.
        /// </summary>
        private void SaveCode()
        {
            var new_code = txtNewCode.Password.Trim();
            var old_code = txtOldCode.Password.Trim();

            if (new_code == "")
                return;
            if (old_code == "")
                return;

            if (m_tv_user.SetNewCode(new_code, old_code))
            {
                System.Windows.MessageBox.Show("Код сохранен !", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

        }

        /// <summary>
        /// This handler and Button_Click_3 both route to SaveCode.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SaveCode();
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            SaveCode();
        }
    }
}
