/*
 * Integration tests run ApiClient against a local HTTP provider that ProviderFixture starts.
 * Through IClassFixture, xUnit builds one fixture for the JobTests class and passes it to each
 * test, so all of them share one port, one ApiClient and one data folder. The tests cover sign-in,
 * saved server configuration, catalogs, episodes, the guide, library row hints and a rejected
 * password.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LanraLia.Tests;

// Starts the stand-in provider on a free loopback port and keeps the app's per-user files in a
// temporary folder (LocalApplicationData follows XDG_DATA_HOME on Linux).
public sealed class ProviderFixture : IDisposable
{
    public readonly string Address;
    public readonly ApiClient Api = new();
    readonly HttpListener listener;

    public ProviderFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lanralia").FullName);
        // Binding port 0 lets the OS choose a free port; the probe is stopped so Provider.Server
        // can bind the same number.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener prefixes must end with "/", hence the slash added here but not stored in
        // Address.
        listener = Provider.Server.Start(Address + "/");
    }

    public void Dispose()
    {
        Api.Dispose();
        listener.Close();
    }
}

public class JobTests(ProviderFixture provider) : IClassFixture<ProviderFixture>
{
    Account Viewer => new(provider.Address, "viewer", "sofa-2026");

    [Fact]
    public async Task SignInKeepsTheServerAndAcceptsOnlyAnActiveLogin()
    {
        // Accept is given a trailing slash, and CurrentServer is expected to come back without it.
        LanraLiaConfiguration.Accept(provider.Address + "/");
        Assert.Equal(provider.Address, LanraLiaConfiguration.CurrentServer);
        await provider.Api.Authenticate(Viewer);
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.Api.Authenticate(Viewer with { Password = "wrong" }));
        // Besides a wrong password, the "lapsed" login must also fail with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.Api.Authenticate(new(provider.Address, "lapsed", "old-pass")));
    }

    [Fact]
    public void ConfigurationTakesVersionOneAndFallsBackWithoutASavedServer()
    {
        // A version 1 document is accepted and its trailing slash removed; version 2 throws.
        Assert.Equal("https://tv.example", LanraLiaConfiguration.Decode("""{"schemaVersion":1,"serverUrl":"https://tv.example/"}"""));
        Assert.Throws<InvalidOperationException>(() => LanraLiaConfiguration.Decode("""{"schemaVersion":2,"serverUrl":"https://tv.example"}"""));
        // The path resolves under the temporary folder set in the fixture, so deleting server.txt
        // there makes CurrentServer report Fallback.
        string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraLiaPlayer", "server.txt");
        if (File.Exists(saved)) File.Delete(saved);
        Assert.Equal(LanraLiaConfiguration.Fallback, LanraLiaConfiguration.CurrentServer);
    }

    [Fact]
    public async Task CatalogListsEachSectionWithItsGroups()
    {
        Catalog tv = await provider.Api.Catalog(Viewer, "TV");
        // TV items get the fixed "ts" extension, Movies take container_extension ("mkv"), and
        // Shows get "" with artwork read from cover.
        Assert.Equal(new Item("101", "Harbour News", "TV", "1", "ts", false, "https://img.example/harbour.png"), tv.Items[0]);
        Assert.Equal(["News", "Sport"], tv.Groups.Select(g => g.Name));
        Catalog movies = await provider.Api.Catalog(Viewer, "Movies");
        Assert.Equal(new Item("201", "The Long Harbour", "Movies", "10", "mkv", false, "https://img.example/long-harbour.jpg"), movies.Items[0]);
        Catalog shows = await provider.Api.Catalog(Viewer, "Shows");
        Assert.Equal(new Item("301", "Quiet Street", "Shows", "20", "", false, "https://img.example/quiet-street.jpg"), Assert.Single(shows.Items));
        Assert.Equal(new Group("20", "Crime"), Assert.Single(shows.Groups));
    }

    [Fact]
    public async Task EpisodesComeOrderedBySeasonAndNumber()
    {
        List<Item> episodes = await provider.Api.Episodes(Viewer, new Item("301", "Quiet Street", "Shows", "20", "", false));
        // Episodes come back ordered by season, then number, with names formatted as season and
        // episode followed by two spaces and the title.
        Assert.Equal(["S1 · E1  Pilot", "S1 · E2  Footprints", "S2 · E1  Return"], episodes.Select(e => e.Name));
        // Episode items carry Episode true and their own extension, while keeping the show's kind
        // and category.
        Assert.Equal(new Item("3012", "S1 · E2  Footprints", "Shows", "20", "mp4", true), episodes[1]);
    }

    [Fact]
    public async Task GuideGivesTheProgrammeOnNowAndTheNextOne()
    {
        string[] titles = ["Morning Brief", "Market Hour", "Café Politique"];
        List<GuideEntry> rows = await provider.Api.Guide(Viewer, new Item("101", "Harbour News", "TV", "1", "ts", false));
        // The real clock is used, so any of the three titles may be on; the next is expected to be
        // the following title in cyclic order, e.g. when index 2 is on, (2+1)%3 gives index 0.
        double now = Protocol.Now;
        (GuideEntry? on, GuideEntry? next) = Protocol.NowNext(rows, now);
        Assert.True(on!.Start <= now && now < on.End);
        Assert.Contains(on.Title, titles);
        Assert.Equal(titles[(Array.IndexOf(titles, on.Title) + 1) % titles.Length], next!.Title);
        Assert.Equal(on.End, next.Start);
    }

    [Fact]
    public void LibraryRowsStartWithTheirKindsHint()
    {
        LibraryRow tv = new(new Item("101", "Harbour News", "TV", "1", "ts", false), 1);
        // Before any guide load, TV rows show a placeholder in Now, show rows point to episodes in
        // Next, and episode rows have an empty Next.
        Assert.Equal("Guide not loaded", tv.Now);
        Assert.Equal("Open episodes", new LibraryRow(new Item("301", "Quiet Street", "Shows", "20", "", false), 1).Next);
        Assert.Equal("", new LibraryRow(new Item("3011", "S1 · E1  Pilot", "Shows", "20", "mp4", true), 1).Next);
        string? changed = null;
        tv.PropertyChanged += (_, e) => changed = e.PropertyName;
        tv.Now = "Market Hour";
        Assert.Equal("Now", changed);
    }

    [Fact]
    public async Task AnActionWithAWrongPasswordIsRejected()
    {
        // Unlike Authenticate, a catalog call with a bad password throws ApiFailure carrying HTTP
        // status 401.
        ApiFailure failure = await Assert.ThrowsAsync<ApiFailure>(() => provider.Api.Catalog(Viewer with { Password = "wrong" }, "Movies"));
        Assert.Equal(401, failure.Status);
    }
}
