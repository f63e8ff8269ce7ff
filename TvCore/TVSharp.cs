/*
 * Plain data classes for a television client: one bundles the parts of a single HTTP exchange, and
 * the rest describe channels, programme guides, search results, news, servers, time zones and
 * login data, plus EventArgs subclasses that wrap those objects for event handlers. Nearly every
 * member is an auto-property with no logic. The few computed properties rebuild a display string
 * from other fields on each read, so they always reflect current values. Classes that own a list
 * create it empty in their constructor so callers can add items without a null check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Media.Imaging;
using System.Text;

namespace TvCore
{
    /// <summary>
    /// Keeps the request, response, stream, read buffer and accumulated text of one HTTP exchange
    /// together so they can travel as a single state object. The buffer is fixed at 1024 bytes, so
    /// one read into BufferRead takes at most that much and a longer body arrives over several
    /// reads.
    /// </summary>
    public class RequestState
    {
        // This class stores the State of the request.
        const int BUFFER_SIZE = 1024;
        public StringBuilder requestData;
        public string StrResponse;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        /// <summary>
        /// response and StrResponse are left at their default of null; setting request and
        /// streamResponse to null explicitly gives the same result as the default.
        /// </summary>
        public RequestState()
        {
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            streamResponse = null;
        }
    }
    public class SubTitle
    {
        public string ChannelID { get; set; }
        public string TitleID { get; set; }
    }
    public class AspectRatio
    {
        public string ChannelID { get; set; }
        public string Ratio { get; set; }
    }
    public class AudioTrack
    {
        public string ChannelID { get; set; }
        public string TrackName { get; set; }

    }
    public class ChannelImage
    {
        public string ChannelID { get; set; }
        public BitmapImage Logo { get; set; }
        public string LogoUri { get; set; }
    }
    public class NewsInfo
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Produces a two-digit day, two-digit month and four-digit year separated by dashes, in
        /// that order.
        /// </summary>
        public string StrDate { get { return Date.ToString("dd-MM-yyyy"); } }
        public string NewsID { get; set; }
        public string NewsTitle { get; set; }
        public string Newstext { get; set; }
    }
    /// <summary>
    /// Because this type sits in the TvCore namespace, the name TimeZone inside that namespace
    /// resolves to this class rather than System.TimeZone, despite the using System directive.
    /// </summary>
    public class TimeZone
    {
        public string TimeZoneID { get; set; }
        public string GMT { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Inserts the raw strings in the order GMT, ID, country; for example GMT "+3", TimeZoneID
        /// "A" and Country "B" give "+3 - A, [B]".
        /// </summary>
        public string DisplayInfo { get { return string.Format("{0} - {1}, [{2}]", GMT, TimeZoneID, Country); } }
    }
    public class Server
    {
        public string ServerID { get; set; }
        public string ServerName { get; set; }
        public string Load { get; set; }
        public string Power { get; set; }
        /// <summary>
        /// Load and Power are strings inserted unchanged into a Russian template meaning "name,
        /// loaded Load% of Power"; for example ServerName "S1", Load "40" and Power "100" give "S1,
        /// загружен 40% из 100".
        /// </summary>
        public string DisplayInfo { get { return string.Format("{0}, загружен {1}% из {2}", ServerName, Load, Power); } }

    }
    public class Settings
    {
        /// <summary>
        /// The lists start empty and the current server and time zone start as blank objects, so
        /// none of these properties is null after construction, though the string fields inside
        /// those blank objects are null until set.
        /// </summary>
        public Settings()
        {
            TimeZones = new List<TimeZone>();
            Servers = new List<Server>();
            CurrentServer = new Server();
            CurrentTimeZone = new TimeZone();
        }
        public Server CurrentServer { get; set; }
        public TimeZone CurrentTimeZone { get; set; }
        public List<Server> Servers { get; set; }
        public List<TimeZone> TimeZones { get; set; }
    }
    public class TvNewsEventArgs : EventArgs
    {

        public List<NewsInfo> News { get; set; }
    }

    public class TvLogoEventArgs : EventArgs
    {
        public ChannelImage Logo { get; set; }
    }
    public class TvSearchArgs : EventArgs
    {

        public SearchInfo Result { get; set; }
    }
    public class TvSettingsEventArgs : EventArgs
    {

        public Settings Settings { get; set; }
    }
    public class TvProgramChangedEventArgs : EventArgs
    {

        public CurrentInfo ProgramInfo { get; set; }
    }
    public class TvShiftEventArgs : EventArgs
    {

        public DateTime NewPosition { get; set; }
        public CurrentInfo ProgramInfo { get; set; }
    }
    public class CurrentInfo
    {
        public ProgType ProgramType { get; set; }
        public Channel Channel { get; set; }

        public EPGInfo CurrentProgram { get; set; }
        public string URL { get; set; }
        public DateTime Position { get; set; }
    }
    public class LiveInfo
    {
        public string ChannelID { get; set; }
        public string ChannelName { get; set; }
        public string Protected { get; set; }
        public string RegHours { get; set; }
        public string URL { get; set; }
    }
    public class RecordInfo
    {
        public string ChannelID { get; set; }
        public string ChannelName { get; set; }
        public string Protected { get; set; }
        public string RegHours { get; set; }
        public string ProgName { get; set; }
        public DateTime ProgStart { get; set; }
        public DateTime ProgEnd { get; set; }
        public string URL { get; set; }
    }
    public class TvEvenChannelsLoadArgs : EventArgs
    {
        public string Message { get; set; }
        public string CategoryID { get; set; }
    }
    public class TvEvenArgs : EventArgs
    {
        public string Message { get; set; }
        public int Progress { get; set; }
    }

    public class TvEPGEvenArgs : EventArgs
    {
        public List<ChannelEpg> EPG { get; set; }
    }
    public class TvCurrentEPGEventArgs : EventArgs
    {
        public ChannelEpg EPG { get; set; }

    }
    public class ChannelEpg
    {
        /// <summary>
        /// The EPG list starts empty so entries can be appended straight away.
        /// </summary>
        public ChannelEpg()
        {
            EPG = new List<EPGInfo>();
        }
        public string ChannelID { get; set; }
        public string ChannelName { get; set; }
        public List<EPGInfo> EPG { get; set; }
        public string Protected { get; set; }
        public string RegHours { get; set; }
    }
    public class SearchItem
    {
        public string Group { get; set; }
        public string Groups { get; set; }
        public List<String> GroupsNames { get; set; }
        /// <summary>
        /// A null or empty GroupsNames yields only the prefix; otherwise the names are joined with
        /// ", ", so ["News", "Sport"] gives "Категория: News, Sport".
        /// </summary>
        public string Categories
        {
            get
            {
                string categores = "";
                if (GroupsNames != null && GroupsNames.Count > 0)
                {
                    categores = string.Join(", ", GroupsNames.ToArray());
                }

                return string.Format("Категория: {0}", categores);
            }
        }
        public string ChannelImageUri { get; set; }
        public BitmapImage ChannelImage { get; set; }
        public string ChannelID { get; set; }
        public string ChannelName { get; set; }
        public string TimeInfo { get; set; }
        public string Protected { get; set; }
        public string RegHours { get; set; }
        public string ProgName { get; set; }
        public string ProgDescription { get; set; }
        public DateTime ProgStart { get; set; }
        public DateTime ProgEnd { get; set; }
    }
    public class SearchInfo
    {
        /// <summary>
        /// Items starts as an empty list, while the paging fields are plain strings that are
        /// neither parsed nor checked here.
        /// </summary>
        public SearchInfo()
        {
            Items = new List<SearchItem>();
        }
        public string Count { get; set; }
        public string SearchText { get; set; }
        public string Pages { get; set; }
        public string CurrentPage { get; set; }
        public string Limit { get; set; }
        public List<SearchItem> Items { get; set; }
    }
    public class Category
    {
        public string ID { get; set; }
        public string Name_RU { get; set; }
        public string Name_ENG { get; set; }
        public string Count { get; set; }
        /// <summary>
        /// Unlike the list properties elsewhere, Channels is not created by a constructor and stays
        /// null until assigned.
        /// </summary>
        public BindingList<Channel> Channels { get; set; }
    }
    public class TokenInfo
    {
        public string Token { get; set; }
        public DateTime ExpireDate { get; set; }
        public DateTime ServerTime { get; set; }
        public DateTime LocalTime { get; set; }
    }
    public class ServerInfo
    {
        public string ServerID { get; set; }
        public string ServerName { get; set; }
        public string TZName { get; set; }
        public string TZ { get; set; }
    }
    public class ServiceInfo
    {
        public string ServiceID { get; set; }
        public DateTime ExpireDate { get; set; }
        public string ServiceType { get; set; }
        public string ServiceName { get; set; }
    }
    public class LoginInfo
    {
        /// <summary>
        /// Services starts empty, but Server and Token stay null until assigned.
        /// </summary>
        public LoginInfo()
        {
            Services = new List<ServiceInfo>();
        }
        public string Login { get; set; }
        public string UserName { get; set; }
        public string UserMail { get; set; }
        public List<ServiceInfo> Services { get; set; }
        public ServerInfo Server { get; set; }
        public TokenInfo Token { get; set; }

    }
}
