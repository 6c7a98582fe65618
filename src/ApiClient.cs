/*
 * Wraps one HttpClient for the provider's JSON API. Fetch sends a GET, or a POST when a body is
 * given, adds an optional bearer token, turns any non-success status into ApiFailure and reads at
 * most 32 MiB before parsing. Authenticate, Catalog, Episodes and Guide each build a Uri with
 * Protocol, call Fetch and turn the returned JsonElement into the app's types. When the provider
 * data is unusable they throw InvalidOperationException with a message meant for the user.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LanraLia;

public sealed class ApiClient:IDisposable{
private readonly HttpClient http;
/// <summary>
/// Redirects are not followed, so a 3xx reply fails the IsSuccessStatusCode check in Fetch and
/// surfaces as ApiFailure. Every request is limited to 30 seconds.
/// </summary>
public ApiClient(){http=new(new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromSeconds(30);http.DefaultRequestHeaders.UserAgent.ParseAdd("LanraLiaPlayerWindows/0.1.0");}
/// <summary>
/// Only the headers are awaited first, so a declared Content-Length above 33554432 bytes (32 MiB)
/// is rejected before any of the body is read.
/// </summary>
public async Task<JsonElement>Fetch(Uri uri,object?body=null,string?token=null){using var req=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,uri);if(body!=null)req.Content=JsonContent.Create(body);if(token!=null)req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);using var res=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead);if(!res.IsSuccessStatusCode)throw new ApiFailure((int)res.StatusCode);if(res.Content.Headers.ContentLength>33554432)throw new InvalidOperationException("The provider response is too large.");
    // Content-Length can be absent or wrong, so the body is copied in 8 KiB chunks and the running
    // total is checked again. The root is cloned because the JsonDocument is disposed when the
    // method returns.
    using var stream=await res.Content.ReadAsStreamAsync();using var buffer=new MemoryStream();var chunk=new byte[8192];while(true){int read=await stream.ReadAsync(chunk);if(read<=0)break;if(buffer.Length+read>33554432)throw new InvalidOperationException("The provider response is too large.");buffer.Write(chunk,0,read);}using var json=JsonDocument.Parse(buffer.ToArray());return json.RootElement.Clone();}
/// <summary>
/// The login counts only when user_info exists, its auth field reads "1" and its status is "active"
/// in any letter case. Every other reply throws the same user-facing message.
/// </summary>
public async Task Authenticate(Account a){var r=await Fetch(Protocol.Api(a,null));if(!r.TryGetProperty("user_info",out var u)||Protocol.S(u,"auth")!="1"||!Protocol.S(u,"status").Equals("active",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Your provider did not accept this login. Check your credentials and subscription.");}
/// <summary>
/// TV maps to live, Movies to vod and anything else to series, and only Shows drops the _streams
/// suffix. For example, Shows requests get_series and get_series_categories. Both requests run
/// concurrently and both must finish before parsing.
/// </summary>
public async Task<Catalog>Catalog(Account a,string kind){string type=kind=="TV"?"live":kind=="Movies"?"vod":"series";var rows=Fetch(Protocol.Api(a,"get_"+type+(kind!="Shows"?"_streams":"")));var groups=Fetch(Protocol.Api(a,"get_"+type+"_categories"));await Task.WhenAll(rows,groups);return Protocol.Parse(rows.Result,groups.Result,kind);}
/// <summary>
/// Seasons sort by their numeric key and episodes by episode_num, and unparsable values sort as 0.
/// Each episode becomes an Item with Episode set to true and the show's category. It uses mp4 when
/// no container extension is given.
/// </summary>
public async Task<List<Item>>Episodes(Account a,Item show){var r=await Fetch(Protocol.Api(a,"get_series_info","&series_id="+Protocol.Escape(show.Id)));var list=new List<Item>();if(!r.TryGetProperty("episodes",out var bySeason)||bySeason.ValueKind!=JsonValueKind.Object)throw new InvalidOperationException("No episodes were returned for this show.");foreach(var season in bySeason.EnumerateObject().OrderBy(s=>int.TryParse(s.Name,out var n)?n:0))foreach(var e in season.Value.EnumerateArray().OrderBy(e=>int.TryParse(Protocol.S(e,"episode_num"),out var n)?n:0)){string ext=Protocol.S(e,"container_extension");list.Add(new Item(Protocol.S(e,"id"),$"S{season.Name} · E{Protocol.S(e,"episode_num")}  {Protocol.S(e,"title")}","Shows",show.Category,ext.Length==0?"mp4":ext,true));}return list;}
public async Task<List<GuideEntry>>Guide(Account a,Item item)=>Protocol.ParseGuide(await Fetch(Protocol.Api(a,"get_short_epg","&stream_id="+Protocol.Escape(item.Id)+"&limit=8")));
public void Dispose()=>http.Dispose();}
/// <summary>
/// Keeps the HTTP status of a failed request. The message stays generic so each caller chooses its
/// own wording.
/// </summary>
public sealed class ApiFailure:Exception{public ApiFailure(int status):base("The service could not complete this request."){Status=status;}public int Status{get;}}
