/*
 * Runs TvUser against a local TvService.TvServer that reads data.json. ServiceFixture starts one
 * server per test class and points the static TvUser.ApiUrl at it. TvUser reports most results
 * through events, so the Wait helper subscribes, starts the call and blocks until the first event.
 * Since ApiUrl and TimeDIFF are static, every TvUser shares them. The test that changes ApiUrl
 * restores it in a finally block. Tests that change account data use the "guest" account, and the
 * rest read "demo".
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TvCore;
using Xunit;

namespace ObtaNix.Tests
{
    /// <summary>
    /// Starts the service stand-in on a free loopback port for the TvUser tests.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly string Url;
        private readonly TvService.TvServer _server;

        public ServiceFixture()
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped so the server
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new TvService.TvServer(Path.Combine(AppContext.BaseDirectory, "data.json"), port);
            _server.Start();
            Url = "http://127.0.0.1:" + port;
            // ApiUrl is static, so every TvUser created after this reaches the local server.
            TvUser.ApiUrl = Url;
        }

        public void Dispose() { _server.Dispose(); }
    }

    public class TvUserTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public TvUserTests(ServiceFixture Service) { _service = Service; }

        /// <summary>
        /// Subscribes, starts the call and returns the first event's arguments.
        /// </summary>
        private static T Wait<T>(Action<EventHandler<T>> Subscribe, Action Start) where T : EventArgs
        {
            var got = new TaskCompletionSource<T>();
            // TrySetResult keeps only the first event, because the handler stays subscribed and
            // may fire again. Subscribing happens before Start so that an event raised
            // synchronously is not missed.
            Subscribe((s, a) => got.TrySetResult(a));
            Start();
            // A five-second limit; the failure message names the event-args type that never
            // arrived.
            Assert.True(got.Task.Wait(5000), "no " + typeof(T).Name);
            return got.Task.Result;
        }

        private static TvUser LogIn(string Login = "demo", string Password = "demo123", bool Channels = true)
        {
            var user = new TvUser(Login, Password);
            // Login must complete before InitChannelsAsync, which builds the category lists.
            Wait<TvEvenArgs>(h => user.OnLoginCompleted += h, user.LoginAsync);
            if (Channels)
                Wait<TvEvenArgs>(h => user.OnInitChannelsComplete += h, user.InitChannelsAsync);
            return user;
        }

        /// <summary>
        /// TimeDIFF holds the milliseconds from the local clock to the service clock, so this gives
        /// the service's current time.
        /// </summary>
        private static DateTime ServiceNow { get { return DateTime.Now.AddMilliseconds(TvUser.TimeDIFF); } }

        [Fact]
        public void LoginTakesAccountAndServiceClock()
        {
            var user = LogIn(Channels: false);
            Assert.True(user.IsLogedIn);
            Assert.Equal("demo", user.UserInfo.Login);
            Assert.Equal("Базовый пакет", user.UserInfo.Services.Single().ServiceName);
            Assert.Equal("Moscow", user.UserInfo.Server.TZName);
            // The demo account is on GMT+3.
            var expected = (DateTime.UtcNow.AddHours(3) - DateTime.Now).TotalMilliseconds;
            // A one-minute margin allows for the clock moving between the login and this check.
            Assert.InRange(TvUser.TimeDIFF, expected - 60000, expected + 60000);
        }

        [Fact]
        public void LoginErrorsRaiseTheirEvents()
        {
            var wrong = new TvUser("demo", "wrong");
            // A wrong password raises OnLoginFailed.
            Wait<TvEvenArgs>(h => wrong.OnLoginFailed += h, wrong.LoginAsync);
            var expired = new TvUser("expired", "expired1");
            // The "expired" account logs in but has no service, which raises OnServiceNotFound.
            Wait<TvEvenArgs>(h => expired.OnServiceNotFound += h, expired.LoginAsync);
            Assert.False(wrong.IsLogedIn || expired.IsLogedIn);
        }

        [Fact]
        public void ServiceDownRaisesConnectionFailed()
        {
            var user = new TvUser("demo", "demo123");
            // Nothing listens on loopback port 1, so the connection is refused.
            TvUser.ApiUrl = "http://127.0.0.1:1";
            try
            {
                Wait<TvEvenArgs>(h => user.OnConnectionFailed += h, user.LoginAsync);
            }
            finally
            {
                TvUser.ApiUrl = _service.Url;
            }
        }

        [Fact]
        public void CategoriesStartWithFavoritesAndFollowTheFilter()
        {
            var user = LogIn();
            // Favorites come first with ID "-1", followed by the service categories; demo's
            // favorites are channels 1 and 4.
            Assert.Equal(new[] { "-1", "1", "2", "3", "4" }, user.AllCategories.Select(c => c.ID));
            Assert.Equal(new[] { "1", "4" }, user.AllCategories[0].Channels.Select(c => c.ChannelID));
            user.CategoriesFilter = new[] { "3" }.ToList();
            // The filter keeps only the listed categories, and favorites stay in front.
            Assert.Equal(new[] { "-1", "3" }, user.Categories.Select(c => c.ID));
        }

        [Fact]
        public void LoadChannelsFillsTheCategory()
        {
            var user = LogIn();
            var cat = user.AllCategories.First(c => c.ID == "3");
            var args = Wait<TvEvenChannelsLoadArgs>(h => user.OnChannelsLoadComplete += h, () => user.LoadChannelsAsync(cat));
            Assert.Equal("3", args.CategoryID);
            var channel = cat.Channels.Single();
            Assert.Equal("Кино HD", channel.ChannelName);
            Assert.Equal("1", channel.Protected);
            // The logo address must match what GetChannelImage builds for that channel ID.
            Assert.Equal(user.GetChannelImage("4"), channel.ChannelImageUri);
        }

        [Fact]
        public void GuideOfADayAndTheCurrentProgramme()
        {
            var user = LogIn();
            var channel = user.AllCategories[0].Channels[0];
            // A day three days back in service time is inside the archive range the guide serves.
            var day = ServiceNow.Date.AddDays(-3);
            var epg = Wait<TvEPGEvenArgs>(h => user.OnEPGReceived += h, () => user.GetEpgByDateAsync(channel, day)).EPG.Single();
            Assert.Equal("1", epg.ChannelID);
            Assert.Equal(6, epg.EPG.Count);
            Assert.All(epg.EPG, e => Assert.Equal(day, e.Date));
            Assert.Equal(day, epg.EPG[0].ProgStart);
            // The six programmes cover that whole day, from midnight to the next midnight.
            Assert.Equal(day.AddDays(1), epg.EPG[5].ProgEnd);

            var current = Wait<TvCurrentEPGEventArgs>(h => user.OnCurrentEPGReceived += h, () => user.GetCurrentEpgAsync("1")).EPG;
            Assert.Equal("1", current.ChannelID);
            var now = ServiceNow;
            // The current programme must span the service's present time.
            Assert.True(current.EPG[0].ProgStart <= now && now < current.EPG[0].ProgEnd);
        }

        [Fact]
        public void LiveOfAProtectedChannelNeedsTheCode()
        {
            var user = LogIn();
            var channel = user.AllCategories[0].Channels.First(c => c.ChannelID == "4");
            // The correct code gives a stream address under /stream/4/.
            Assert.StartsWith(_service.Url + "/stream/4/", user.GetLiveTranslation(channel, "1234").URL);
            LiveInfo live = null;
            // GetLiveTranslation is synchronous: with a wrong code it raises
            // OnInvalidProtectedCode during the call and returns a LiveInfo whose URL is
            // "protected".
            Wait<TvEvenArgs>(h => user.OnInvalidProtectedCode += h, () => live = user.GetLiveTranslation(channel, "9999"));
            Assert.Equal("protected", live.URL);
        }

        [Fact]
        public void RecordOnlyWithinTheArchive()
        {
            var user = LogIn();
            var channel = user.AllCategories[0].Channels[0];
            // Two hours back is inside channel 1's archive, and the recording address carries that
            // moment as yyyyMMddHHmmss.
            var at = ServiceNow.AddHours(-2);
            var rec = user.GetRecTranslation(channel, null, at);
            Assert.True(rec.ProgStart <= at && at < rec.ProgEnd);
            Assert.Contains(at.ToString("yyyyMMddHHmmss"), rec.URL);

            // 400 hours back and two hours ahead both give null, as does a channel with RegHours
            // "0".
            Assert.Null(user.GetRecTranslation(channel, null, ServiceNow.AddHours(-400)));
            Assert.Null(user.GetRecTranslation(channel, null, ServiceNow.AddHours(2)));
            var noArchive = new Channel() { ChannelID = "3", RegHours = "0" };
            Assert.Null(user.GetRecTranslation(noArchive, null, ServiceNow.AddHours(-1)));
        }

        [Fact]
        public void FavoritesAreKeptOnTheService()
        {
            var user = LogIn("guest", "guest1");
            foreach (var cat in user.AllCategories.Where(c => c.ID == "1" || c.ID == "3"))
                Wait<TvEvenChannelsLoadArgs>(h => user.OnChannelsLoadComplete += h, () => user.LoadChannelsAsync(cat));
            // After these calls the favorites are 2 and 4.
            user.Add2Fav("1");
            user.Add2Fav("2");
            user.Add2Fav("4");
            user.RemoveFromFav("1");
            Assert.True(user.IsChannelFavorite("2"));
            Assert.False(user.IsChannelFavorite("1"));
            // No event is awaited for this update, so the sleep gives the request time to reach
            // the service before the next login.
            user.UpdateFavoritesAsync("4", 0);
            System.Threading.Thread.Sleep(500);

            var again = LogIn("guest", "guest1");
            // A new login reads favorites from the service, and channel 4 now comes before 2.
            Assert.Equal(new[] { "4", "2" }, again.AllCategories[0].Channels.Select(c => c.ChannelID));
        }

        [Fact]
        public void LogoUpdateGivesAFreshAddress()
        {
            var user = LogIn();
            var channel = user.AllCategories[0].Channels[0];
            var logo = Wait<TvLogoEventArgs>(h => user.OnLogoReceived += h, () => user.UpdateChannelLogoAsync(channel)).Logo;
            Assert.Equal("1", logo.ChannelID);
            // The fresh logo address is the channel image address with a query string added.
            Assert.StartsWith(user.GetChannelImage("1") + "?", logo.LogoUri);
        }

        [Fact]
        public void NewsComeNewestFirst()
        {
            var user = LogIn(Channels: false);
            var news = Wait<TvNewsEventArgs>(h => user.OnNewsReceived += h, user.GetNewsAsync).News;
            // News arrive with the higher ID first.
            Assert.Equal(new[] { "2", "1" }, news.Select(n => n.NewsID));
        }

        [Fact]
        public void SearchFindsTheGuideByTextWithPaging()
        {
            var user = LogIn(Channels: false);
            var first = Wait<TvSearchArgs>(h => user.OnSearchResult += h, () => user.SearchAsync("новост", 1)).Result;
            Assert.True(int.Parse(first.Pages) > 1);
            // Ten items fit on one page, and the word must appear, ignoring case, in each item's
            // name or description.
            Assert.Equal(10, first.Items.Count);
            Assert.All(first.Items, i => Assert.Contains("новост", (i.ProgName + i.ProgDescription).ToLower()));
            Assert.Equal("Категория: Общие", first.Items.First(i => i.ChannelID == "1").Categories);

            var second = Wait<TvSearchArgs>(h => user.OnSearchResult += h, () => user.SearchAsync("новост", 2)).Result;
            Assert.Equal("2", second.CurrentPage);
            // Page two continues in start-time order after the last item of page one.
            Assert.True(second.Items[0].ProgStart >= first.Items[9].ProgStart);
        }

        [Fact]
        public void SettingsAreReadAndChanged()
        {
            var user = LogIn("guest", "guest1", false);
            var set = Wait<TvSettingsEventArgs>(h => user.OnSettingsLoaded += h, user.GetSettingsAsync).Settings;
            Assert.Equal("2", set.CurrentServer.ServerID);
            Assert.Equal("Berlin", set.CurrentTimeZone.TimeZoneID);
            Assert.Equal(2, set.Servers.Count);

            // An unknown server ID is refused with false, and the settings stay unchanged.
            Assert.False(user.SetServer("9", "Moscow"));
            Assert.True(user.SetServer("1", "Moscow"));
            set = Wait<TvSettingsEventArgs>(h => user.OnSettingsLoaded += h, user.GetSettingsAsync).Settings;
            Assert.Equal("1", set.CurrentServer.ServerID);
            Assert.Equal("Moscow", set.CurrentTimeZone.TimeZoneID);
        }

        [Fact]
        public void NewCodeNeedsTheOldOne()
        {
            var user = LogIn("guest", "guest1", false);
            // The change succeeds only when the second argument matches the current code.
            Assert.False(user.SetNewCode("5555", "1111"));
            Assert.True(user.SetNewCode("5555", "0000"));
            var channel = new Channel() { ChannelID = "4", Protected = "1" };
            // A Channel built by hand with only an ID and a protected flag is enough to check that
            // the new code unlocks live playback.
            Assert.NotEqual("protected", user.GetLiveTranslation(channel, "5555").URL);
        }
    }
}
