// Stands in for the subscriber's TV provider, which can't be had here: a small HttpListener server
// that answers the player API calls LanraLia makes, computed from library.json. It serves no video.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Provider;

/// <summary>
/// Start reads library.json once and hands that same Library to a task for each request, where
/// Answer matches the username and password query values against its accounts. A call to
/// /player_api.php without an action reports auth 1 with the account status, or auth 0. With an
/// action, an unmatched login gets 401; otherwise Act's result is written as snake_case JSON. Any
/// other path, an unknown action or an unknown series or stream id gets 404.
/// </summary>
public record Login(string Username, string Password, string Status);
public record Category(string Id, string Name);
public record Programme(string Title, string Description, int Minutes);
public record Channel(int Id, string Name, string Icon, string Category, List<Programme> Programmes);
public record Movie(int Id, string Name, string Icon, string Category, string ContainerExtension);
public record Episode(string Id, int EpisodeNum, string Title, string ContainerExtension);
public record Show(int Id, string Name, string Cover, string Category, Dictionary<string, List<Episode>> Seasons);
public record Library(List<Login> Accounts, Dictionary<string, List<Category>> Categories, List<Channel> Channels, List<Movie> Movies, List<Show> Shows);

public static class Server
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:25461/";
        Start(prefix);
        Console.WriteLine("Stand-in provider listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        Library library = JsonSerializer.Deserialize<Library>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "library.json")), Json)!;
        HttpListener listener = new();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Answer(context, library));
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, Library library)
    {
        using HttpListenerResponse response = context.Response;
        NameValueCollection query = context.Request.QueryString;
        Login? login = library.Accounts.FirstOrDefault(a => a.Username == query["username"] && a.Password == query["password"]);
        string? action = query["action"];
        object? body;
        if (context.Request.Url!.AbsolutePath != "/player_api.php")
            body = null;
        else if (action == null)
            body = new { UserInfo = login == null ? (object)new { Auth = 0 } : new { Auth = 1, login.Status } };
        else if (login == null)
        {
            response.StatusCode = 401;
            return;
        }
        else
            body = Act(action, query, library);
        if (body == null)
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentType = "application/json";
        response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body, Json));
    }

    static object? Act(string action, NameValueCollection query, Library library) => action switch
    {
        "get_live_categories" => Groups(library.Categories["live"]),
        "get_vod_categories" => Groups(library.Categories["vod"]),
        "get_series_categories" => Groups(library.Categories["series"]),
        "get_live_streams" => library.Channels.Select(c => new { StreamId = c.Id, c.Name, StreamIcon = c.Icon, CategoryId = c.Category }),
        "get_vod_streams" => library.Movies.Select(m => new { StreamId = m.Id, m.Name, StreamIcon = m.Icon, CategoryId = m.Category, m.ContainerExtension }),
        "get_series" => library.Shows.Select(s => new { SeriesId = s.Id, s.Name, s.Cover, CategoryId = s.Category }),
        "get_series_info" => library.Shows.Where(s => s.Id.ToString() == query["series_id"]).Select(s => new { Episodes = s.Seasons }).FirstOrDefault(),
        "get_short_epg" => library.Channels.Where(c => c.Id.ToString() == query["stream_id"]).Select(c => new { EpgListings = Guide(c, int.Parse(query["limit"] ?? "4")) }).FirstOrDefault(),
        _ => null
    };

    static object Groups(List<Category> categories) => categories.Select(c => new { CategoryId = c.Id, CategoryName = c.Name });

    // The channel's programmes run end to end from 00:00 UTC today and repeat; the answer starts
    // with the one on air now.
    static List<object> Guide(Channel channel, int limit)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long start = now - now % 86400;
        long cycle = channel.Programmes.Sum(p => p.Minutes) * 60L;
        start += (now - start) / cycle * cycle;
        int index = 0;
        while (start + channel.Programmes[index].Minutes * 60L <= now)
            start += channel.Programmes[index++].Minutes * 60L;
        List<object> entries = [];
        for (int n = 0; n < limit; n++)
        {
            Programme programme = channel.Programmes[(index + n) % channel.Programmes.Count];
            long stop = start + programme.Minutes * 60L;
            entries.Add(new { Title = Base64(programme.Title), Description = Base64(programme.Description), StartTimestamp = start.ToString(), StopTimestamp = stop.ToString() });
            start = stop;
        }
        return entries;
    }

    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
}
