/*
 * Keeps a local list of e-mail, role, active flag and PBKDF2-SHA256 password hash in a JSON file,
 * so sign-in can be checked without a server. Every change goes through UpdateAsync: it takes a
 * one-slot semaphore, reads the whole list, applies a change delegate and writes the result to a
 * temporary file that then replaces the store. Reads take no lock. E-mails are compared trimmed
 * and case-insensitively, and SaveAsync stores them trimmed and lower-cased.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BrariTor;

/// <summary>Offline copy of the credentials that the BRIBEVIK server accepted, kept as salted PBKDF2 hashes.</summary>
public static class LocalCredentialStore
{
    public sealed record LocalCredential(string Email, string Role);

    private sealed record StoredCredential(string Email, string Role, bool IsActive, string Salt, string Hash);

    /// <summary>
    /// The count is not stored with each entry, so changing it makes every existing hash fail
    /// verification.
    /// </summary>
    private const int Iterations = 100_000;
    private static readonly string StoreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariTor", "credentials.json");
    /// <summary>
    /// The semaphore serializes read-modify-write cycles within this process, so one update cannot
    /// overwrite another's change.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static Task SaveAsync(string email, string role, string password) =>
        UpdateAsync(credentials =>
        {
            // Removing any earlier entry first makes saving an upsert. The user ends with exactly
            // one entry, and that entry is active again.
            credentials.RemoveAll(credential => SameEmail(credential.Email, email));
            // A fresh 16-byte salt on each save means equal passwords produce different stored
            // hashes.
            var salt = RandomNumberGenerator.GetBytes(16);
            credentials.Add(new StoredCredential(email.Trim().ToLowerInvariant(), role, true,
                Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt))));
        });

    public static async Task<LocalCredential?> VerifyAsync(string email, string password)
    {
        // Inactive entries are skipped, so a deactivated user gets the same null result as an
        // unknown e-mail or a wrong password.
        var stored = (await ReadAsync()).FirstOrDefault(credential => credential.IsActive && SameEmail(credential.Email, email));
        if (stored is null) return null;
        // FixedTimeEquals takes the same time wherever the bytes differ, so response timing does
        // not show how much of the hash matched.
        var matches = CryptographicOperations.FixedTimeEquals(
            Hash(password, Convert.FromBase64String(stored.Salt)), Convert.FromBase64String(stored.Hash));
        return matches ? new LocalCredential(stored.Email, stored.Role) : null;
    }

    public static async Task<LocalCredential[]> ActiveUsersAsync() =>
        (await ReadAsync()).Where(credential => credential.IsActive)
            .Select(credential => new LocalCredential(credential.Email, credential.Role)).ToArray();

    public static Task SetActiveAsync(string email, bool active) =>
        UpdateAsync(credentials => Change(credentials, email, credential => credential with { IsActive = active }));

    public static Task SetRoleAsync(string email, string role) =>
        UpdateAsync(credentials => Change(credentials, email, credential => credential with { Role = role }));

    public static Task RemoveAsync(string email) =>
        UpdateAsync(credentials => credentials.RemoveAll(credential => SameEmail(credential.Email, email)));

    /// <summary>
    /// Every entry that matches the e-mail is rewritten. An unknown e-mail changes nothing, but
    /// UpdateAsync still writes the file.
    /// </summary>
    private static void Change(List<StoredCredential> credentials, string email, Func<StoredCredential, StoredCredential> change)
    {
        for (var index = 0; index < credentials.Count; index++)
            if (SameEmail(credentials[index].Email, email))
                credentials[index] = change(credentials[index]);
    }

    private static bool SameEmail(string left, string right) =>
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

    private static async Task<List<StoredCredential>> ReadAsync()
    {
        // A missing file reads as an empty list, and so does a file whose JSON is null.
        if (!File.Exists(StoreFile)) return [];
        return JsonSerializer.Deserialize<List<StoredCredential>>(await File.ReadAllTextAsync(StoreFile)) ?? [];
    }

    private static async Task UpdateAsync(Action<List<StoredCredential>> change)
    {
        await Gate.WaitAsync();
        try
        {
            var credentials = await ReadAsync();
            change(credentials);
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile)!);
            // Writing to a uniquely named temporary file and then moving it over the store means
            // the store is replaced in one step rather than left half-written.
            var temporary = StoreFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(credentials));
            File.Move(temporary, StoreFile, true);
        }
        finally { Gate.Release(); }
    }
}
