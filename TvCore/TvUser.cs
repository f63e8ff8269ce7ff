/*
 * Wraps an IPTV service's HTTP API. Each call builds a query string, adds the session token once
 * logged in, and reads a JSON reply. LoginAsync has to succeed first, because it stores the token
 * that CreateRequest adds to later requests and sets the static TimeDIFF. InitChannelsAsync fills
 * AllCategories with the favourites first. LoadChannelsAsync fills one category's channels, which
 * Add2Fav and the other favourites methods then search and change. Asynchronous replies reach
 * callers through events raised on a worker thread, while Send-based calls block and return null
 * on a refusal or failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TvCore
{
    /// <summary>
    /// A user's session with the IPTV service. The ...Async calls answer through events raised on
    /// a worker thread; the other calls wait for the service's reply.
    /// </summary>
    public class TvUser
    {
        /// <summary>
        /// The service's address; the app and the tests may point it elsewhere.
        /// </summary>
        public static string ApiUrl = "http://api.media-portal.example";
        /// <summary>
        /// Milliseconds that, added to the local clock, give the service's clock.
        /// </summary>
        public static double TimeDIFF;
        /// <summary>
        /// The ID of the favourites category that InitChannelsAsync puts first; it is not taken
        /// from the service's category list.
        /// </summary>
        public const string FavoritesID = "-1";

        public string m_login;
        public string m_password;

        public event EventHandler<TvEvenArgs> OnLoginCompleted;
        public event EventHandler<TvEvenArgs> OnLoginFailed;
        public event EventHandler<TvEvenArgs> OnServiceNotFound;
        public event EventHandler<TvEvenArgs> OnConnectionFailed;
        /// <summary>
        /// Raised by CheckProtected when a playback reply's url is the word protected.
        /// </summary>
        public event EventHandler<TvEvenArgs> OnInvalidProtectedCode;
        public event EventHandler<TvEvenArgs> OnInitChannelsComplete;
        public event EventHandler<TvEvenChannelsLoadArgs> OnChannelsLoadComplete;
        public event EventHandler<TvEPGEvenArgs> OnEPGReceived;
        public event EventHandler<TvCurrentEPGEventArgs> OnCurrentEPGReceived;
        public event EventHandler<TvLogoEventArgs> OnLogoReceived;
        public event EventHandler<TvNewsEventArgs> OnNewsReceived;
        public event EventHandler<TvSearchArgs> OnSearchResult;
        public event EventHandler<TvSettingsEventArgs> OnSettingsLoaded;

        /// <summary>
        /// The lists start empty, not null, so Categories and the favourites lookups work before
        /// InitChannelsAsync has run.
        /// </summary>
        public TvUser(string Login, string Password)
        {
            m_login = Login;
            m_password = Password;
            AllCategories = new List<Category>();
            CategoriesFilter = new List<string>();
        }

        /// <summary>
        /// Set only by a successful LoginAsync reply and cleared by LogOut.
        /// </summary>
        public bool IsLogedIn { get; private set; }
        public LoginInfo UserInfo { get; private set; }
        /// <summary>
        /// The service's categories, after the favourites category (ID "-1").
        /// </summary>
        public List<Category> AllCategories { get; private set; }
        /// <summary>
        /// IDs of the categories to show besides the favourites.
        /// </summary>
        public List<string> CategoriesFilter { get; set; }
        /// <summary>
        /// Built anew on each read from AllCategories, keeping its order: with categories -1, 3 and
        /// 7 and a filter holding 7, it gives -1 and 7. The favourites pass whatever the filter
        /// holds.
        /// </summary>
        public List<Category> Categories
        {
            get { return AllCategories.Where(c => c.ID == FavoritesID || CategoriesFilter.Contains(c.ID)).ToList(); }
        }

        #region Login
        public void LoginAsync()
        {
            // Login is the one path whose refused replies SendAsync passes on, so this handler
            // sees error itself. The value login raises OnLoginFailed and service raises
            // OnServiceNotFound; any other reply is read as the account data.
            SendAsync("login", "login=" + Esc(m_login) + "&password=" + Esc(m_password), reply =>
            {
                string error = (string)reply["error"];
                if (error == "login")
                {
                    Fire(OnLoginFailed, new TvEvenArgs() { Message = error });
                    return;
                }
                if (error == "service")
                {
                    Fire(OnServiceNotFound, new TvEvenArgs() { Message = error });
                    return;
                }
                var info = new LoginInfo()
                {
                    Login = (string)reply["login"],
                    UserName = (string)reply["name"],
                    UserMail = (string)reply["mail"],
                    Server = new ServerInfo()
                    {
                        ServerID = (string)reply["server"]["id"],
                        ServerName = (string)reply["server"]["name"],
                        TZName = (string)reply["timezone"]["id"],
                        TZ = (string)reply["timezone"]["gmt"]
                    },
                    Token = new TokenInfo()
                    {
                        Token = (string)reply["token"],
                        ExpireDate = (DateTime)reply["expire"],
                        ServerTime = (DateTime)reply["time"],
                        LocalTime = DateTime.Now
                    }
                };
                foreach (var s in reply["services"])
                {
                    info.Services.Add(new ServiceInfo()
                    {
                        ServiceID = (string)s["id"],
                        ServiceName = (string)s["name"],
                        ServiceType = (string)s["type"],
                        ExpireDate = (DateTime)s["expire"]
                    });
                }
                // A server time of 12:00:05 read when the local clock says 12:00:00 gives 5000.
                // LocalTime is taken when this handler runs, after the reply has arrived.
                TimeDIFF = (info.Token.ServerTime - info.Token.LocalTime).TotalMilliseconds;
                // UserInfo is set before IsLogedIn and the event, so handlers and later requests
                // already find the token.
                UserInfo = info;
                IsLogedIn = true;
                Fire(OnLoginCompleted, new TvEvenArgs());
            });
        }

        public void LogOut()
        {
            // SendAsync builds the request before it returns, so the token is still added;
            // UserInfo is cleared only afterwards. The local state is cleared without waiting for
            // the reply.
            if (IsLogedIn)
                SendAsync("logout", "", reply => { });
            IsLogedIn = false;
            UserInfo = null;
            AllCategories = new List<Category>();
        }
        #endregion

        #region Channels
        /// <summary>
        /// Loads the categories and the favourites' channels.
        /// </summary>
        public void InitChannelsAsync()
        {
            // The favourites request is sent only from the categories reply handler, so both
            // replies are in hand when the list is built. A failure of either raises
            // OnConnectionFailed and leaves AllCategories as it was.
            SendAsync("categories", "", cats => SendAsync("favorites", "", favs =>
            {
                var all = new List<Category>();
                // The favourites come first and already carry their channels; the service's
                // categories get Channels only later, from LoadChannelsAsync.
                all.Add(new Category() { ID = FavoritesID, Name_RU = "Избранное", Name_ENG = "Favorites", Channels = ReadChannels(favs) });
                foreach (var c in cats["items"])
                {
                    all.Add(new Category()
                    {
                        ID = (string)c["id"],
                        Name_RU = (string)c["name_ru"],
                        Name_ENG = (string)c["name_eng"],
                        Count = (string)c["count"]
                    });
                }
                // The finished list replaces AllCategories in one assignment, so readers see
                // either the old list or the whole new one.
                AllCategories = all;
                Fire(OnInitChannelsComplete, new TvEvenArgs());
            }));
        }

        public void LoadChannelsAsync(Category Cat)
        {
            SendAsync("channels", "category=" + Esc(Cat.ID), reply =>
            {
                // Replaces this category's channel list on the worker thread;
                // OnChannelsLoadComplete handlers find the category by CategoryID.
                Cat.Channels = ReadChannels(reply);
                Fire(OnChannelsLoadComplete, new TvEvenChannelsLoadArgs() { CategoryID = Cat.ID });
            });
        }

        private BindingList<Channel> ReadChannels(JObject Reply)
        {
            var list = new BindingList<Channel>();
            foreach (var c in Reply["items"])
            {
                // The logo address is built from the channel ID by GetChannelImage, not read from
                // the reply.
                list.Add(new Channel()
                {
                    ChannelID = (string)c["id"],
                    ChannelName = (string)c["name"],
                    Protected = (string)c["protected"],
                    RegHours = (string)c["hours"],
                    ChannelImageUri = GetChannelImage((string)c["id"])
                });
            }
            return list;
        }

        /// <summary>
        /// Null until InitChannelsAsync has filled AllCategories, and again after LogOut.
        /// </summary>
        private Category Favorites
        {
            get { return AllCategories.FirstOrDefault(c => c.ID == FavoritesID); }
        }

        public bool IsChannelFavorite(string ChannelID)
        {
            var fav = Favorites;
            return fav != null && fav.Channels.Any(c => c.ChannelID == ChannelID);
        }

        public void Add2Fav(string ChannelID)
        {
            // Searches the channels of every loaded category, skipping categories whose Channels
            // is still null.
            var channel = AllCategories.Where(c => c.Channels != null).SelectMany(c => c.Channels).FirstOrDefault(c => c.ChannelID == ChannelID);
            // The local checks come first, so the service is asked only about a known channel not
            // yet in the favourites. Send returns null on refusal or failure, and the local list
            // then stays unchanged.
            if (channel == null || IsChannelFavorite(ChannelID) || Send("fav/add", "channel=" + Esc(ChannelID)) == null)
                return;
            // A new Channel is added with the copied fields, so the favourites entry has its own
            // EPG and progress state, apart from the channel in its category.
            Favorites.Channels.Add(new Channel()
            {
                ChannelID = channel.ChannelID,
                ChannelName = channel.ChannelName,
                ChannelImageUri = channel.ChannelImageUri,
                Protected = channel.Protected,
                RegHours = channel.RegHours
            });
        }

        public void RemoveFromFav(string ChannelID)
        {
            if (!IsChannelFavorite(ChannelID) || Send("fav/remove", "channel=" + Esc(ChannelID)) == null)
                return;
            // First cannot fail here, since IsChannelFavorite has just found the channel.
            Favorites.Channels.Remove(Favorites.Channels.First(c => c.ChannelID == ChannelID));
        }

        /// <summary>
        /// Tells the service the new place of a channel dragged within the favourites.
        /// </summary>
        public void UpdateFavoritesAsync(string ChannelID, int Position)
        {
            // Only the service is told; the local favourites list is not reordered here, and the
            // reply is ignored.
            SendAsync("fav/move", "channel=" + Esc(ChannelID) + "&position=" + Position, reply => { });
        }

        /// <summary>
        /// The logo's address for a channel; never null.
        /// </summary>
        public string GetChannelImage(string ChannelID)
        {
            // A null ID becomes an empty name, and the ID is percent-encoded, so a b becomes
            // a%20b.
            return ApiUrl + "/logo/" + Uri.EscapeDataString(ChannelID ?? "") + ".png";
        }

        /// <summary>
        /// Fetches the logo again and reports a fresh address for it, so the image is not taken
        /// from a cache.
        /// </summary>
        public void UpdateChannelLogoAsync(Channel Ch)
        {
            if (Ch == null)
                return;
            string uri = GetChannelImage(Ch.ChannelID);
            // A null query makes CreateRequest use the address as it is and ReadReply read without
            // parsing. The ticks appended to the reported address make it differ on each call.
            SendAsync(uri, null, reply => Fire(OnLogoReceived, new TvLogoEventArgs()
            {
                Logo = new ChannelImage() { ChannelID = Ch.ChannelID, LogoUri = uri + "?t=" + DateTime.Now.Ticks }
            }));
        }
        #endregion

        #region EPG
        public void GetEpgByDateAsync(Channel Ch, DateTime Date)
        {
            SendAsync("epg", "channel=" + Esc(Ch.ChannelID) + "&date=" + Date.ToString("yyyy-MM-dd"), reply =>
            {
                var epg = ReadEpg(reply, Ch.ChannelID);
                epg.ChannelName = Ch.ChannelName;
                epg.Protected = Ch.Protected;
                epg.RegHours = Ch.RegHours;
                // Each programme is stamped with the requested day, replacing the start's own date
                // that ReadEpg set. A programme starting after midnight therefore still belongs to
                // the guide day asked for.
                foreach (var e in epg.EPG)
                    e.Date = Date.Date;
                // The single channel's guide is wrapped in a list for the shared event type.
                Fire(OnEPGReceived, new TvEPGEvenArgs() { EPG = new List<ChannelEpg>() { epg } });
            });
        }

        /// <summary>
        /// The programme on now comes first, then those after it.
        /// </summary>
        public void GetCurrentEpgAsync(string ChannelID)
        {
            SendAsync("current", "channel=" + Esc(ChannelID), reply =>
                Fire(OnCurrentEPGReceived, new TvCurrentEPGEventArgs() { EPG = ReadEpg(reply, ChannelID) }));
        }

        /// <summary>
        /// Programmes keep the reply's order, and each one's Date defaults to its start's day.
        /// </summary>
        private ChannelEpg ReadEpg(JObject Reply, string ChannelID)
        {
            var epg = new ChannelEpg() { ChannelID = ChannelID };
            foreach (var p in Reply["items"])
            {
                var start = (DateTime)p["start"];
                epg.EPG.Add(new EPGInfo()
                {
                    ProgName = (string)p["name"],
                    ProgDescription = (string)p["desc"],
                    ProgStart = start,
                    ProgEnd = (DateTime)p["end"],
                    Date = start.Date
                });
            }
            return epg;
        }
        #endregion

        #region Playback
        public LiveInfo GetLiveTranslation(Channel Ch, string Code)
        {
            // Blocks the caller's thread until the reply arrives or fails.
            var reply = Send("live", "channel=" + Esc(Ch.ChannelID) + "&code=" + Esc(Code));
            if (reply == null)
                return null;
            var live = new LiveInfo()
            {
                ChannelID = Ch.ChannelID,
                ChannelName = Ch.ChannelName,
                Protected = Ch.Protected,
                RegHours = Ch.RegHours,
                URL = (string)reply["url"]
            };
            // A URL of the word protected raises OnInvalidProtectedCode on this thread, and the
            // LiveInfo carrying that word is still returned.
            CheckProtected(live.URL);
            return live;
        }

        /// <summary>
        /// The recording of the programme on at Start; null outside the channel's archive.
        /// </summary>
        public RecordInfo GetRecTranslation(Channel Ch, string Code, DateTime Start)
        {
            // The start is sent as fourteen digits, so a start at 14:05:09 ends the string in
            // 140509.
            var reply = Send("record", "channel=" + Esc(Ch.ChannelID) + "&code=" + Esc(Code) + "&time=" + Start.ToString("yyyyMMddHHmmss"));
            if (reply == null)
                return null;
            var rec = new RecordInfo()
            {
                ChannelID = Ch.ChannelID,
                ChannelName = Ch.ChannelName,
                Protected = Ch.Protected,
                RegHours = Ch.RegHours,
                ProgName = (string)reply["name"],
                ProgStart = (DateTime)reply["start"],
                ProgEnd = (DateTime)reply["end"],
                URL = (string)reply["url"]
            };
            // Same check as for live playback; the RecordInfo is returned even when its URL is
            // protected.
            CheckProtected(rec.URL);
            return rec;
        }

        private void CheckProtected(string Url)
        {
            if (Url == "protected")
                Fire(OnInvalidProtectedCode, new TvEvenArgs() { Message = Url });
        }
        #endregion

        #region News, search and settings
        public void GetNewsAsync()
        {
            SendAsync("news", "", reply => Fire(OnNewsReceived, new TvNewsEventArgs()
            {
                News = reply["items"].Select(n => new NewsInfo()
                {
                    NewsID = (string)n["id"],
                    Date = (DateTime)n["date"],
                    NewsTitle = (string)n["title"],
                    Newstext = (string)n["text"]
                }).ToList()
            }));
        }

        public void SearchAsync(string Text, int Page)
        {
            SendAsync("search", "text=" + Esc(Text) + "&page=" + Page, reply =>
            {
                var result = new SearchInfo()
                {
                    Count = (string)reply["count"],
                    Pages = (string)reply["pages"],
                    CurrentPage = (string)reply["page"],
                    Limit = (string)reply["limit"],
                    SearchText = (string)reply["text"]
                };
                foreach (var i in reply["items"])
                {
                    result.Items.Add(new SearchItem()
                    {
                        ChannelID = (string)i["channel"],
                        ChannelName = (string)i["channelname"],
                        ChannelImageUri = GetChannelImage((string)i["channel"]),
                        Protected = (string)i["protected"],
                        RegHours = (string)i["hours"],
                        GroupsNames = i["groups"].Select(g => (string)g).ToList(),
                        ProgName = (string)i["name"],
                        ProgDescription = (string)i["desc"],
                        ProgStart = (DateTime)i["start"],
                        ProgEnd = (DateTime)i["end"]
                    });
                }
                Fire(OnSearchResult, new TvSearchArgs() { Result = result });
            });
        }

        /// <summary>
        /// The servers and time zones to choose from, with the current one of each.
        /// </summary>
        public void GetSettingsAsync()
        {
            SendAsync("settings", "", reply =>
            {
                var set = new Settings();
                set.Servers = reply["servers"].Select(s => new Server()
                {
                    ServerID = (string)s["id"],
                    ServerName = (string)s["name"],
                    Load = (string)s["load"],
                    Power = (string)s["power"]
                }).ToList();
                set.TimeZones = reply["timezones"].Select(t => new TimeZone()
                {
                    TimeZoneID = (string)t["id"],
                    GMT = (string)t["gmt"],
                    Country = (string)t["country"]
                }).ToList();
                // When no server matches the reply's id, the value the new Settings already held
                // is kept.
                set.CurrentServer = set.Servers.FirstOrDefault(s => s.ServerID == (string)reply["server"]) ?? set.CurrentServer;
                set.CurrentTimeZone = set.TimeZones.FirstOrDefault(t => t.TimeZoneID == (string)reply["timezone"]) ?? set.CurrentTimeZone;
                Fire(OnSettingsLoaded, new TvSettingsEventArgs() { Settings = set });
            });
        }

        public bool SetServer(string ServerID, string TimeZoneID)
        {
            // True only for a reply without an error field. A refusal gives false without an
            // event, and a failed request also raises OnConnectionFailed.
            var reply = Send("settings/set", "server=" + Esc(ServerID) + "&timezone=" + Esc(TimeZoneID));
            return reply != null;
        }

        /// <summary>
        /// False when the old code is wrong.
        /// </summary>
        public bool SetNewCode(string NewCode, string OldCode)
        {
            var reply = Send("code", "new=" + Esc(NewCode) + "&old=" + Esc(OldCode));
            return reply != null;
        }
        #endregion

        #region Requests
        private static string Esc(string Value)
        {
            // Null becomes an empty value instead of throwing, and reserved characters are
            // percent-encoded, so a&b is sent as a%26b.
            return Uri.EscapeDataString(Value ?? "");
        }

        /// <summary>
        /// A full address for Path, which is either a method of the service or, with Query null, a
        /// whole address; the token is added once logged in.
        /// </summary>
        private HttpWebRequest CreateRequest(string Path, string Query)
        {
            // A null query marks a whole address, which is used as it is with no token.
            if (Query == null)
                return (HttpWebRequest)WebRequest.Create(Path);
            // The token goes first: category=5 becomes token=…&category=5, and an empty query
            // becomes token=… alone. Before login the query is used unchanged, so an empty one
            // leaves a bare trailing question mark.
            if (UserInfo != null && UserInfo.Token != null)
                Query = "token=" + Esc(UserInfo.Token.Token) + (Query == "" ? "" : "&" + Query);
            return (HttpWebRequest)WebRequest.Create(ApiUrl + "/" + Path + "?" + Query);
        }

        /// <summary>
        /// Reads the whole reply in BufferRead-sized parts; a whole address (a logo) is only read,
        /// not parsed.
        /// </summary>
        private static JObject ReadReply(RequestState State, bool Parse)
        {
            // One decoder is kept across reads, so a multi-byte UTF-8 character split between two
            // reads is still decoded whole. The char buffer is sized for the most characters one
            // full buffer can yield.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(State.BufferRead.Length)];
            using (State.response)
            using (State.streamResponse = State.response.GetResponseStream())
            {
                int read;
                // The stream is read to its end even when not parsing, so the whole reply is
                // received before the response is disposed.
                while ((read = State.streamResponse.Read(State.BufferRead, 0, State.BufferRead.Length)) > 0)
                {
                    if (Parse)
                        State.requestData.Append(chars, 0, decoder.GetChars(State.BufferRead, 0, read, chars, 0));
                }
            }
            State.StrResponse = State.requestData.ToString();
            // Invalid JSON makes Parse throw, and the callers catch that and report it as
            // OnConnectionFailed.
            return Parse ? JObject.Parse(State.StrResponse) : new JObject();
        }

        /// <summary>
        /// Waits for the reply; null when the service refuses, and null with OnConnectionFailed
        /// raised when there is no reply.
        /// </summary>
        private JObject Send(string Path, string Query)
        {
            var state = new RequestState();
            try
            {
                state.request = CreateRequest(Path, Query);
                state.response = (HttpWebResponse)state.request.GetResponse();
                var reply = ReadReply(state, true);
                // A reply with an error field counts as a refusal and gives null without raising
                // any event.
                return reply["error"] == null ? reply : null;
            }
            catch (Exception ex)
            {
                // Covers errors in building, sending, reading and parsing alike, with the
                // exception's message passed on.
                Fire(OnConnectionFailed, new TvEvenArgs() { Message = ex.Message });
                return null;
            }
        }

        /// <summary>
        /// Sends the request off the caller's thread and hands the reply to OnReply on a worker
        /// thread; with no reply, or a refusal of anything but the login, OnConnectionFailed is
        /// raised instead.
        /// </summary>
        private void SendAsync(string Path, string Query, Action<JObject> OnReply)
        {
            var state = new RequestState();
            try
            {
                state.request = CreateRequest(Path, Query);
                // Only building and starting the request run on the caller's thread; the callback
                // runs when the reply arrives.
                state.request.BeginGetResponse(ar =>
                {
                    JObject reply;
                    try
                    {
                        state.response = (HttpWebResponse)state.request.EndGetResponse(ar);
                        // Only replies to service methods, which have a query, are parsed as JSON.
                        reply = ReadReply(state, Query != null);
                        // Login refusals go on to OnReply so LoginAsync can tell them apart. Other
                        // refusals become a WebException carrying the error text and are reported
                        // like lost connections.
                        if (reply["error"] != null && Path != "login")
                            throw new WebException((string)reply["error"]);
                    }
                    catch (Exception ex)
                    {
                        Fire(OnConnectionFailed, new TvEvenArgs() { Message = ex.Message });
                        return;
                    }
                    // Called outside the try, so OnConnectionFailed covers only the request and
                    // the reading of the reply.
                    OnReply(reply);
                }, null);
            }
            catch (Exception ex)
            {
                // Errors in creating or starting the request are reported on the caller's thread.
                Fire(OnConnectionFailed, new TvEvenArgs() { Message = ex.Message });
            }
        }

        private void Fire<T>(EventHandler<T> Handler, T Args) where T : EventArgs
        {
            // The handler is passed in as a value, so it is read once per call; null means no
            // subscribers.
            if (Handler != null)
                Handler(this, Args);
        }
        #endregion
    }
}
