// Stand-in for the IPTV service, which can't be had here: a small working replacement that
// answers, on 127.0.0.1, the requests that TvCore.TvUser sends, from the users, channels, plans of
// programmes, servers, time zones and news in data.json. Favourites, parental codes and settings
// are kept in memory while it runs. Stream addresses are made, not served.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TvService;

public class User
{
    public string login, password, name, mail, code, server, timezone;
    public List<string> favorites;
    public List<Service> services;
}
public class Service { public string id, name, type; public DateTime expire; }
public class ServerEntry { public string id, name, load, power; }
public class TimeZoneEntry { public string id, gmt, country; }
public class CategoryEntry { public string id, name_ru, name_eng; }
/// <summary>
/// plan: one day's programmes as [start "HH:mm", name, description], in order of start.
/// </summary>
public class ChannelEntry { public string id, name, category, @protected, hours; public List<string[]> plan; }
public class NewsEntry { public string id, title, text; public DateTime date; }
public class Data
{
    public List<User> users;
    public List<ServerEntry> servers;
    public List<TimeZoneEntry> timezones;
    public List<CategoryEntry> categories;
    public List<ChannelEntry> channels;
    public List<NewsEntry> news;
}
public record Programme(ChannelEntry Channel, string Name, string Desc, DateTime Start, DateTime End);

public class TvServer : IDisposable
{
    const int SearchLimit = 10;
    // A blank 1x1 PNG, answered for every logo.
    static readonly byte[] BlankLogo = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly Data _data;
    readonly Dictionary<string, (User User, DateTime Expire)> _tokens = new();
    readonly HttpListener _listener = new();

    public TvServer(string dataFile, int port)
    {
        _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), Options);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        new Thread(Loop) { IsBackground = true }.Start();
    }

    public void Dispose() => _listener.Close();

    void Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception) { return; }
            try { Answer(ctx); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            finally { ctx.Response.Close(); }
        }
    }

    void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath.Trim('/');
        byte[] body;
        if (path.StartsWith("logo/"))
        {
            ctx.Response.ContentType = "image/png";
            body = BlankLogo;
        }
        else
        {
            string baseUrl = $"http://{ctx.Request.Url.Authority}/";
            object reply = Handle(path, ctx.Request.QueryString, baseUrl);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply, Options));
        }
        ctx.Response.OutputStream.Write(body);
    }

    static object Error(string code) => new { error = code };

    object Handle(string path, NameValueCollection q, string baseUrl)
    {
        if (path == "login")
            return Login(q["login"], q["password"]);
        if (q["token"] == null || !_tokens.TryGetValue(q["token"], out var session) || session.Expire < DateTime.UtcNow)
            return Error("token");
        User user = session.User;
        DateTime now = Now(user);
        ChannelEntry channel = _data.channels.FirstOrDefault(c => c.id == q["channel"]);
        switch (path)
        {
            case "logout":
                _tokens.Remove(q["token"]);
                return new { ok = true };
            case "categories":
                return new { items = _data.categories.Select(c => new { c.id, c.name_ru, c.name_eng, count = _data.channels.Count(ch => ch.category == c.id).ToString() }) };
            case "channels":
                return new { items = _data.channels.Where(c => c.category == q["category"]).Select(ChannelJson) };
            case "favorites":
                return new { items = user.favorites.Select(id => _data.channels.First(c => c.id == id)).Select(ChannelJson) };
            case "fav/add":
            case "fav/remove":
            case "fav/move":
                if (channel == null)
                    return Error("channel");
                user.favorites.Remove(channel.id);
                if (path == "fav/add")
                    user.favorites.Add(channel.id);
                else if (path == "fav/move")
                    user.favorites.Insert(Math.Clamp(int.Parse(q["position"]), 0, user.favorites.Count), channel.id);
                return new { ok = true };
            case "epg":
                if (channel == null)
                    return Error("channel");
                return new { items = Guide(channel, DateTime.ParseExact(q["date"], "yyyy-MM-dd", null)).Select(ProgrammeJson) };
            case "current":
                if (channel == null)
                    return Error("channel");
                return new { items = Guide(channel, now.Date.AddDays(-1)).Concat(Guide(channel, now.Date)).Where(p => p.End > now).Take(3).Select(ProgrammeJson) };
            case "live":
                if (channel == null)
                    return Error("channel");
                return new { url = CodeFits(user, channel, q["code"]) ? $"{baseUrl}stream/{channel.id}/live.m3u8?token={q["token"]}" : "protected" };
            case "record":
                return Record(user, channel, q, baseUrl, now);
            case "news":
                return new { items = _data.news.OrderByDescending(n => n.date) };
            case "search":
                return Search(q["text"] ?? "", int.Parse(q["page"] ?? "1"), now);
            case "settings":
                return new { _data.servers, _data.timezones, server = user.server, timezone = user.timezone };
            case "settings/set":
                if (!_data.servers.Any(s => s.id == q["server"]) || !_data.timezones.Any(t => t.id == q["timezone"]))
                    return Error("settings");
                user.server = q["server"];
                user.timezone = q["timezone"];
                return new { ok = true };
            case "code":
                if (q["old"] != user.code || string.IsNullOrEmpty(q["new"]))
                    return Error("code");
                user.code = q["new"];
                return new { ok = true };
        }
        return Error("method");
    }

    object Login(string login, string password)
    {
        User user = _data.users.FirstOrDefault(u => u.login == login && u.password == password);
        if (user == null)
            return Error("login");
        DateTime now = Now(user);
        if (!user.services.Any(s => s.expire > now))
            return Error("service");
        string token = Guid.NewGuid().ToString("N");
        _tokens[token] = (user, DateTime.UtcNow.AddDays(1));
        ServerEntry server = _data.servers.First(s => s.id == user.server);
        TimeZoneEntry zone = _data.timezones.First(t => t.id == user.timezone);
        return new
        {
            token,
            expire = now.AddDays(1),
            time = now,
            user.login,
            user.name,
            user.mail,
            user.services,
            server = new { server.id, server.name },
            timezone = new { zone.id, zone.gmt }
        };
    }

    /// <summary>
    /// The recording of the programme on at "time", while that programme is within the channel's
    /// archive and has begun.
    /// </summary>
    object Record(User user, ChannelEntry channel, NameValueCollection q, string baseUrl, DateTime now)
    {
        if (channel == null)
            return Error("channel");
        DateTime time = DateTime.ParseExact(q["time"], "yyyyMMddHHmmss", null);
        int.TryParse(channel.hours, out int hours);
        Programme p = Guide(channel, time.Date.AddDays(-1)).Concat(Guide(channel, time.Date)).FirstOrDefault(x => x.Start <= time && time < x.End);
        if (p == null || hours <= 0 || p.Start < now.AddHours(-hours) || time > now)
            return Error("archive");
        string url = CodeFits(user, channel, q["code"]) ? $"{baseUrl}stream/{channel.id}/{time:yyyyMMddHHmmss}.m3u8?token={q["token"]}" : "protected";
        return new { name = p.Name, start = p.Start, end = p.End, url };
    }

    object Search(string text, int page, DateTime now)
    {
        var found = new List<Programme>();
        for (DateTime day = now.Date.AddDays(-14); day <= now.Date.AddDays(7); day = day.AddDays(1))
            foreach (ChannelEntry c in _data.channels)
                found.AddRange(Guide(c, day).Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || p.Desc.Contains(text, StringComparison.OrdinalIgnoreCase)));
        int pages = (found.Count + SearchLimit - 1) / SearchLimit;
        var items = found.OrderBy(p => p.Start).Skip((page - 1) * SearchLimit).Take(SearchLimit).Select(p => new
        {
            channel = p.Channel.id,
            channelname = p.Channel.name,
            @protected = p.Channel.@protected,
            p.Channel.hours,
            groups = _data.categories.Where(c => c.id == p.Channel.category).Select(c => c.name_ru),
            name = p.Name,
            desc = p.Desc,
            start = p.Start,
            end = p.End
        });
        return new { count = found.Count.ToString(), pages = pages.ToString(), page = page.ToString(), limit = SearchLimit.ToString(), text, items };
    }

    /// <summary>
    /// The channel's programmes that begin on the given day: its plan laid on that date, each
    /// ending where the next begins and the last where the next day's first begins.
    /// </summary>
    static List<Programme> Guide(ChannelEntry channel, DateTime day)
    {
        var starts = channel.plan.Select(p => day + TimeSpan.Parse(p[0])).ToList();
        return channel.plan.Select((p, i) => new Programme(channel, p[1], p[2], starts[i],
            i + 1 < starts.Count ? starts[i + 1] : starts[0].AddDays(1))).ToList();
    }

    /// <summary>
    /// The service's clock in the user's time zone.
    /// </summary>
    DateTime Now(User user)
    {
        string gmt = _data.timezones.First(t => t.id == user.timezone).gmt;
        return new DateTime(DateTime.UtcNow.AddHours(double.Parse(gmt, System.Globalization.CultureInfo.InvariantCulture)).Ticks, DateTimeKind.Unspecified);
    }

    static bool CodeFits(User user, ChannelEntry channel, string code) => channel.@protected != "1" || code == user.code;

    static object ChannelJson(ChannelEntry c) => new { c.id, c.name, @protected = c.@protected, c.hours };

    static object ProgrammeJson(Programme p) => new { name = p.Name, desc = p.Desc, start = p.Start, end = p.End };
}
