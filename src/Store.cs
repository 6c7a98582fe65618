/*
 * Keeps the account and favorites as JSON encrypted with Windows DPAPI for the current user, under
 * local app data. Load returns an empty state when no file exists, and Save replaces the file
 * through a temporary copy.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

namespace LanraLia;

public record SavedState(Account? Account, List<Item> Favorites);

public static class Store
{
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraLiaPlayer");
    static string FileName => Path.Combine(Folder, "account.dat");

    public static SavedState Load()
    {
        if (!File.Exists(FileName)) return new(null, []);
        var protectedBytes = File.ReadAllBytes(FileName);
        // Decryption only succeeds for the same Windows user; otherwise Unprotect throws.
        var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<SavedState>(plainBytes, Protocol.Json) ?? throw new InvalidOperationException("Saved account could not be read.");
    }

    public static void Save(SavedState state)
    {
        Directory.CreateDirectory(Folder);
        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(state);
        var protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        // Writing the .tmp file first means a failed write leaves the existing account.dat
        // untouched.
        File.WriteAllBytes(FileName + ".tmp", protectedBytes);
        File.Move(FileName + ".tmp", FileName, true);
    }
}
