/*
 * Decides which server address the player uses. Resolve downloads a small JSON settings document,
 * and Decode accepts it only when schemaVersion is 1 and then normalizes serverUrl. On any failure
 * Resolve falls back to the address that Accept saved on disk, or to Fallback when nothing
 * readable is saved. Every address passes through Protocol.Normalize before it is returned or
 * stored.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LanraLia;

public static class LanraLiaConfiguration
{
    public const string Endpoint = "https://settings.example/player-config.json";
    public const string Fallback = "http://stream.example:25461";
    private static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraLiaPlayer", "server.txt");

    public static string CurrentServer
    {
        get
        {
            // Any read failure, including a missing file on first run, yields Fallback instead of
            // an exception.
            try { return Protocol.Normalize(File.ReadAllText(PathName)); }
            catch { return Fallback; }
        }
    }

    public static string Decode(string body)
    {
        using JsonDocument document = JsonDocument.Parse(body);
        // A missing schemaVersion or any number other than 1 is rejected, and a non-numeric value
        // makes GetInt32 throw.
        if (!document.RootElement.TryGetProperty("schemaVersion", out JsonElement schema) ||
            schema.GetInt32() != 1)
            throw new InvalidOperationException("Invalid configuration version.");
        // A JSON null serverUrl becomes an empty string before normalizing, and a missing
        // serverUrl throws.
        return Protocol.Normalize(document.RootElement.GetProperty("serverUrl").GetString() ?? "");
    }

    public static async Task<string> Resolve()
    {
        try
        {
            using HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(8) };
            using HttpResponseMessage response =
                await client.GetAsync(Endpoint, HttpCompletionOption.ResponseHeadersRead);
            // Error statuses throw here. Redirects are not followed, so a 3xx reply also ends in
            // the catch and yields the saved address.
            response.EnsureSuccessStatusCode();
            using Stream stream = await response.Content.ReadAsStreamAsync();
            using MemoryStream output = new();
            byte[] buffer = new byte[4096];
            int count;
            while ((count = await stream.ReadAsync(buffer)) > 0)
            {
                // The settings body is capped at 16,384 bytes. Going over throws, and the catch
                // below turns that into the saved address.
                if (output.Length + count > 16_384) throw new IOException();
                output.Write(buffer, 0, count);
            }
            return Decode(System.Text.Encoding.UTF8.GetString(output.ToArray()));
        }
        catch { return CurrentServer; }
    }

    public static void Accept(string address)
    {
        // The folder is created first so the write does not fail when nothing has been saved
        // before.
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        File.WriteAllText(PathName, Protocol.Normalize(address));
    }
}
