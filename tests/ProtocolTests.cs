/*
 * Unit tests check Protocol's pure helpers without a network: address normalization, now/next
 * selection, stream URL building, catalog and guide parsing, and reading saved state back with
 * Protocol.Json.
 */
using System.Text.Json;
using Xunit;

namespace LanraLia.Tests;

public class ProtocolTests
{
    [Fact]
    public void NormalizeDropsTheTrailingSlashAndRefusesOtherSchemes()
    {
        Assert.Equal("https://tv.example:8080", Protocol.Normalize(" https://tv.example:8080/ "));
        Assert.Throws<InvalidOperationException>(() => Protocol.Normalize("ftp://tv.example"));
    }

    [Fact]
    public void NowNextPicksFromUnorderedRowsAndWhenNothingIsOn()
    {
        GuideEntry early = new("Early", "", 0, 100), on = new("On", "", 100, 200), next = new("Next", "", 200, 300), later = new("Later", "", 300, 400);
        // At 150 "On" covers 100–200, and Next is the earliest start at or after 200, so "Next"
        // beats "Later" despite the shuffled order.
        Assert.Equal((on, next), Protocol.NowNext([later, next, on, early], 150));
        // Nothing covers 150, so Next is the earliest start after 150; "Early" starts at 0 and is
        // excluded.
        Assert.Equal((null, later), Protocol.NowNext([later, early], 150));
    }

    [Fact]
    public void StreamEscapesTheAccountIntoTheMoviePath()
    {
        Account account = new("http://tv.example", "ann lee", "p/w");
        // Escape turns the space into %20 and the slash into %2F, keeping the password one path
        // segment.
        Assert.Equal("http://tv.example/movie/ann%20lee/p%2Fw/201.mkv", Protocol.Stream(account, new Item("201", "Film", "Movies", "10", "mkv", false)).AbsoluteUri);
    }

    [Fact]
    public void ParseReadsNumericIdsAndBase64GuideText()
    {
        using JsonDocument rows = JsonDocument.Parse("""[{"series_id":7,"name":"Quiet","category_id":"20","cover":"c.jpg"}]""");
        using JsonDocument groups = JsonDocument.Parse("""[{"category_id":"20","category_name":"Crime"}]""");
        // series_id is a JSON number here; S returns its raw text, so the Id becomes "7".
        Catalog catalog = Protocol.Parse(rows.RootElement, groups.RootElement, "Shows");
        Assert.Equal(new Item("7", "Quiet", "Shows", "20", "", false, "c.jpg"), Assert.Single(catalog.Items));
        Assert.Equal(new Group("20", "Crime"), Assert.Single(catalog.Groups));
        using JsonDocument guide = JsonDocument.Parse("""{"epg_listings":[{"title":"Q2Fmw6k=","description":"","start_timestamp":"100","stop_timestamp":200}]}""");
        Assert.Equal(new GuideEntry("Café", "", 100, 200), Assert.Single(Protocol.ParseGuide(guide.RootElement)));
    }

    [Fact]
    public void SavedAccountAndFavoritesReadBackWithProtocolJson()
    {
        SavedState state = new(new Account("http://tv.example", "ann", "pw"), [new Item("201", "Film", "Movies", "10", "mkv", false, "f.jpg")]);
        // Serialization uses default options, so this checks that Protocol.Json reads those
        // property names back.
        SavedState read = JsonSerializer.Deserialize<SavedState>(JsonSerializer.SerializeToUtf8Bytes(state), Protocol.Json)!;
        Assert.Equal(state.Account, read.Account);
        Assert.Equal(state.Favorites, read.Favorites);
    }
}
