using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LanraLia;

public record Account(string Address,string Username,string Password);
public record Item(string Id,string Name,string Kind,string Category,string Extension,bool Episode,string Artwork="");
public record Group(string Id,string Name);
public record Catalog(List<Item> Items,List<Group> Groups);
public record GuideEntry(string Title,string Description,double Start,double End);

public static class Protocol{
/// <summary>
/// Web defaults match property names case-insensitively, so they read what Store.Save writes with default options.
/// </summary>
public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
public static double Now=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000d;
public static Uri Api(Account a,string? action,string extra="")=>new($"{a.Address}/player_api.php?username={Escape(a.Username)}&password={Escape(a.Password)}{(action==null?"":"&action="+action)}{extra}");
/// <summary>
/// The provider sends numbers either as JSON numbers or as strings; both come back as text, and a missing or null property as "".
/// </summary>
public static string S(JsonElement e,string name)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(name,out var v)?v.ValueKind switch{JsonValueKind.String=>v.GetString()!,JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False=>v.GetRawText(),_=>""}:"";
public static string Escape(string s)=>Uri.EscapeDataString(s);
public static Catalog Parse(JsonElement rows,JsonElement groups,string kind)=>new(rows.EnumerateArray().Select(r=>new Item(S(r,kind=="Shows"?"series_id":"stream_id"),S(r,"name"),kind,S(r,"category_id"),kind=="TV"?"ts":kind=="Movies"?S(r,"container_extension"):"",false,S(r,kind=="Shows"?"cover":"stream_icon"))).ToList(),groups.EnumerateArray().Select(g=>new Group(S(g,"category_id"),S(g,"category_name"))).ToList());
/// <summary>
/// Titles and descriptions arrive base64-encoded UTF-8; start and stop are Unix seconds.
/// </summary>
public static List<GuideEntry> ParseGuide(JsonElement e)=>e.GetProperty("epg_listings").EnumerateArray().Select(r=>new GuideEntry(Encoding.UTF8.GetString(Convert.FromBase64String(S(r,"title"))),Encoding.UTF8.GetString(Convert.FromBase64String(S(r,"description"))),double.Parse(S(r,"start_timestamp"),CultureInfo.InvariantCulture),double.Parse(S(r,"stop_timestamp"),CultureInfo.InvariantCulture))).ToList();
/// <summary>
/// Rows may be unordered. Next is the earliest entry starting at or after the current one's end, or after now when nothing is on.
/// </summary>
public static (GuideEntry? Now,GuideEntry? Next) NowNext(List<GuideEntry> rows,double now){var on=rows.FirstOrDefault(r=>r.Start<=now&&now<r.End);return(on,rows.Where(r=>on==null?r.Start>now:r.Start>=on.End).MinBy(r=>r.Start));}
public static string Normalize(string? address){string s=(address??"").Trim().TrimEnd('/');if(!Uri.TryCreate(s,UriKind.Absolute,out var u)||(u.Scheme!=Uri.UriSchemeHttp&&u.Scheme!=Uri.UriSchemeHttps)||u.Host.Length==0)throw new InvalidOperationException("Enter a server address that starts with http:// or https://.");return s;}
/// <summary>
/// A Uri, not a string: LibVLC's Media treats a string as a file path.
/// </summary>
public static Uri Stream(Account a,Item item)=>new($"{a.Address}/{(item.Kind=="TV"?"live":item.Kind=="Movies"?"movie":"series")}/{Escape(a.Username)}/{Escape(a.Password)}/{Escape(item.Id)}.{item.Extension}");}
