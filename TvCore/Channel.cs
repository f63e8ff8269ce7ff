using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace TvCore
{
    public enum ProgType { Live, Record }

    /// <summary>
    /// NoRecord comes first, so a new EPGInfo counts as not flagged.
    /// </summary>
    public enum EpgStatus { NoRecord, HasRecord, Current }

    public class EPGInfo : INotifyPropertyChanged
    {
        private double _currentProgress;
        public event PropertyChangedEventHandler PropertyChanged;
        public string ProgName { get; set; }
        public string ProgDescription { get; set; }
        public DateTime ProgStart { get; set; }
        public DateTime ProgEnd { get; set; }
        /// <summary>
        /// The guide day the programme belongs to, at midnight.
        /// </summary>
        public DateTime Date { get; set; }
        public EpgStatus Status { get; set; }
        public bool HasRecord { get; set; }
        public DateTime Position { get; set; }
        public double CurrentProgress
        {
            get { return _currentProgress; }
            set { _currentProgress = value; Changed(PropertyChanged, this, "CurrentProgress"); }
        }

        internal static void Changed(PropertyChangedEventHandler Handler, object Sender, string Name)
        {
            if (Handler != null)
                Handler(Sender, new PropertyChangedEventArgs(Name));
        }
    }

    public class Channel : INotifyPropertyChanged
    {
        private EPGInfo _epgCurrent = new EPGInfo();
        private double _currentProgress;
        private BitmapImage _channelImage;
        public event PropertyChangedEventHandler PropertyChanged;

        public Channel()
        {
            EPG_HISTORY = new List<EPGInfo>();
        }
        public string ChannelID { get; set; }
        public string ChannelName { get; set; }
        public string ChannelImageUri { get; set; }
        /// <summary>
        /// "1" when the channel needs the parental code.
        /// </summary>
        public string Protected { get; set; }
        /// <summary>
        /// Archive depth in hours; "0" or empty means no archive.
        /// </summary>
        public string RegHours { get; set; }
        public List<EPGInfo> EPG_HISTORY { get; set; }
        public bool TryedGetEpg { get; set; }
        /// <summary>
        /// Starts as a blank programme with no name, not null.
        /// </summary>
        public EPGInfo EPG_CURRENT
        {
            get { return _epgCurrent; }
            set { _epgCurrent = value; EPGInfo.Changed(PropertyChanged, this, "EPG_CURRENT"); }
        }
        public double CurrentProgress
        {
            get { return _currentProgress; }
            set { _currentProgress = value; EPGInfo.Changed(PropertyChanged, this, "CurrentProgress"); }
        }
        public BitmapImage ChannelImage
        {
            get { return _channelImage; }
            set { _channelImage = value; EPGInfo.Changed(PropertyChanged, this, "ChannelImage"); }
        }
    }
}
