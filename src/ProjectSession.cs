/*
 * Fetches, caches and shares per-project encryption keys from a server, and holds session-wide
 * state and report logo helpers. GetAsync serves a recently confirmed cache entry, otherwise asks
 * the server and falls back to the cached copy when the network or server fails. RegisterAsync and
 * SetMembersAsync go through the same authenticated PostAsync and JSON body reader. Every cache
 * write is a read-modify-write of one file encrypted for the current user, done under a shared
 * semaphore. Configure should run first, because the token source, the API base and the cache
 * encryption entropy all come from it.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariTor {
    public static class ProjectKeys {
        /// <summary>
        /// One client is shared by every call; a request that gets no answer in 12 seconds surfaces
        /// as TaskCanceledException, which the callers treat as being offline.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
        static readonly string CacheFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariTor", "project-keys.dat");
        static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);
        static readonly TimeSpan OfflineRetry = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Allows one cache rewrite at a time in this process, so two concurrent saves cannot
        /// overwrite each other's entries.
        /// </summary>
        static readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Records when the server last confirmed each "projectId|email" key. It lives only in
        /// memory, so after a restart each lookup goes to the server once before the cache counts
        /// as fresh.
        /// </summary>
        static readonly Dictionary<string, DateTimeOffset> CheckedAt = new(StringComparer.OrdinalIgnoreCase);
        static string apiBase = "https://projects.example/desktop/api/";
        /// <summary>
        /// The default yields no token, so before Configure runs, GetAsync can only return cached
        /// entries and the other server calls throw.
        /// </summary>
        static Func<Task<string?>> tokenProvider = () => Task.FromResult<string?>(null);
        static string machineId = "";
        /// <summary>
        /// MinValue means online. Otherwise it holds the time of the last network failure, which
        /// starts the two-minute back-off.
        /// </summary>
        static DateTimeOffset offlineSince = DateTimeOffset.MinValue;
        /// <summary>
        /// The persisted form of one project grant. Key stays as Base64 text and is decoded only
        /// when converted to ProjectAccess.
        /// </summary>
        sealed record CacheEntry(string ProjectId, string Email, string Key, string Role, bool SameSite, DateTimeOffset ValidUntil, string OwnerEmail, string[] Members) {
            public static CacheEntry From(string projectId, string email, JsonElement body) {
                // GetProperty throws when "key" is absent; only a JSON null reaches the
                // InvalidDataException.
                var key = body.GetProperty("key").GetString() ?? throw new InvalidDataException("The server did not send the project key.");
                var role = body.TryGetProperty("role", out var roleElement) ? roleElement.GetString() ?? "collaborator" : "collaborator";
                // Only an explicit JSON false clears the flag; an absent property or any other
                // value gives true.
                var sameSite = !body.TryGetProperty("same_site", out var sameSiteElement) || sameSiteElement.ValueKind != JsonValueKind.False;
                // A missing or unparsable expiry becomes one day from now.
                var validUntil = body.TryGetProperty("valid_until", out var untilElement) && DateTimeOffset.TryParse(untilElement.GetString(), out var parsedUntil) ? parsedUntil : DateTimeOffset.Now.AddDays(1);
                var owner = body.TryGetProperty("owner_email", out var ownerElement) ? ownerElement.GetString() ?? email : email;
                // Member objects without a usable email are dropped, and a non-array or absent
                // "members" gives an empty list.
                var members = body.TryGetProperty("members", out var membersElement) && membersElement.ValueKind == JsonValueKind.Array
                    ? membersElement.EnumerateArray().Select(x => x.GetProperty("email").GetString() ?? "").Where(x => x.Length > 0).ToArray()
                    : Array.Empty<string>();
                return new CacheEntry(projectId, email, key, role, sameSite, validUntil, owner, members);
            }

            /// <summary>
            /// Invalid Base64 in Key throws FormatException here.
            /// </summary>
            public ProjectAccess ToAccess(bool fromCache) => new(ProjectId, Convert.FromBase64String(Key), Role, SameSite, ValidUntil, OwnerEmail, Members, fromCache);
        }
        public static void Configure(string api, Func<Task<string?>> sessionToken, string machine) {
            // Ensures exactly one trailing slash separator before endpoint names are appended,
            // e.g. "…/api" becomes "…/api/".
            apiBase = api.EndsWith('/') ? api : api + "/";
            tokenProvider = sessionToken;
            machineId = machine;
        }

        public static async Task<ProjectAccess?> GetAsync(string projectId, string email) {
            var cacheKey = projectId + "|" + email;
            var cached = ReadCache().GetValueOrDefault(cacheKey);
            DateTimeOffset checkedAt;
            lock (CheckedAt) checkedAt = CheckedAt.TryGetValue(cacheKey, out var stamp) ? stamp : DateTimeOffset.MinValue;
            // A cached entry confirmed less than ten minutes ago is returned without any request.
            // For example, a lookup at 10:05 after a server check at 10:00 is served from the
            // cache.
            if (cached != null && checkedAt > DateTimeOffset.Now - FreshFor) return cached.ToAccess(true);
            // During the back-off nothing is sent. A failure at 10:00 means calls until 10:02 get
            // the cached entry, or null when there is none.
            if (DateTimeOffset.Now - offlineSince < OfflineRetry) return cached?.ToAccess(true);

            var token = await tokenProvider();
            // Without a session token the cached copy, if any, is returned rather than an error.
            if (token == null) return cached?.ToAccess(true);
            var payload = new { project_id = projectId };
            HttpResponseMessage? response;
            try { response = await PostAsync("project-key.php", token, payload); }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException) {
                // Starts the back-off that the check above enforces for later calls.
                offlineSince = DateTimeOffset.Now;
                return cached?.ToAccess(true);
            }
            using (response) {
                var body = await ReadBodyAsync(response);
                // Maps status to an error code: 401 means a login is needed, 404 means the project
                // is missing, and 403 defers to the body's "error" field. Any other status yields
                // null.
                var errorCode = response.StatusCode switch { System.Net.HttpStatusCode.Unauthorized => "login_required", System.Net.HttpStatusCode.Forbidden => ErrorCode(body), System.Net.HttpStatusCode.NotFound => "project_not_found", _ => null };
                // These three answers mean the grant is gone, so the stale entry and its check
                // stamp are removed before throwing. A 403 with another error code does not match
                // and falls through.
                if (errorCode is "login_required" or "not_project_member" or "project_not_found") {
                    if (cached != null) await RemoveCacheEntryAsync(cacheKey);
                    throw errorCode == "not_project_member"
                        ? new UnauthorizedAccessException("This project was shared with another BRIBEVIK account.")
                        : errorCode == "project_not_found"
                            ? new InvalidDataException("The server could not find this project.")
                            : new HttpRequestException("Your BRIBEVIK session has expired.", null, response.StatusCode);
                }
                // Other failures such as a 500 keep the previous cached copy usable.
                if (!response.IsSuccessStatusCode) return cached?.ToAccess(true);
                var entry = CacheEntry.From(projectId, email, body);
                // The entry is saved before the stamp is set, so a fresh stamp never refers to a
                // grant that was not written.
                await SaveCacheEntryAsync(cacheKey, entry);
                lock (CheckedAt) CheckedAt[cacheKey] = DateTimeOffset.Now;
                return entry.ToAccess(false);
            }
        }

        /// <summary>
        /// Offline-only lookup: it never contacts the server but, unlike GetAsync, rejects entries
        /// whose ValidUntil has passed. The email is trimmed and lowercased to form the key.
        /// </summary>
        public static ProjectAccess? TryGetCached(string projectId, string email)
            => ReadCache().TryGetValue(projectId + "|" + email.Trim().ToLowerInvariant(), out var cached) && DateTimeOffset.Now <= cached.ValidUntil ? cached.ToAccess(true) : null;

        public static async Task<ProjectAccess> RegisterAsync(string projectName, string email) {
            email = email.Trim().ToLowerInvariant();
            // Registration needs the server, so it fails at once during the back-off instead of
            // waiting for a timeout.
            if (DateTimeOffset.Now - offlineSince < OfflineRetry) throw new HttpRequestException("BRIBEVIK is working offline.");
            var token = await tokenProvider() ?? throw new HttpRequestException("Sign in again to register the project.");
            HttpResponseMessage? response;
            try { response = await PostAsync("project-register.php", token, new { project_name = projectName.Trim() }); }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException) {
                offlineSince = DateTimeOffset.Now;
                throw new HttpRequestException("The BRIBEVIK server could not be reached.", exception);
            }
            using (response) {
                var body = await ReadBodyAsync(response);
                if (!response.IsSuccessStatusCode) throw new HttpRequestException("The server did not register the project (" + (ErrorCode(body) ?? ((int)response.StatusCode).ToString()) + ").");
                // The server must return the new project id; without it GetProperty throws before
                // anything is cached.
                var projectId = body.GetProperty("project_id").GetString()!;
                var entry = CacheEntry.From(projectId, email, body);
                // Registration also caches the key, so the project opens offline right away.
                await SaveCacheEntryAsync(projectId + "|" + email, entry);
                lock (CheckedAt) CheckedAt[projectId + "|" + email] = DateTimeOffset.Now;
                return entry.ToAccess(false);
            }
        }

        public static async Task<string[]> SetMembersAsync(string projectId, string email, IEnumerable<string> collaborators) {
            var token = await tokenProvider() ?? throw new InvalidOperationException("Sign in again before changing project access.");
            var me = email.Trim().ToLowerInvariant();
            var members = collaborators.Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0 && x != me).Distinct(StringComparer.OrdinalIgnoreCase).Select(x => new { email = x, role = "collaborator" }).ToArray();
            HttpResponseMessage? response;
            try { response = await PostAsync("project-members.php", token, new { project_id = projectId, members }); }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException) {
                // Unlike the other calls, a failure here does not start the offline back-off.
                throw new InvalidOperationException("Project access is kept on the BRIBEVIK server. Connect to the Internet and try again.");
            }
            using (response) {
                var body = await ReadBodyAsync(response);
                if (!response.IsSuccessStatusCode) {
                    var error = ErrorCode(body);
                    throw new InvalidOperationException(error switch {
                        "owner_only" => "Only the project owner or the site Owner can change who opens this project.",
                        "invalid_member" => "Check this email: " + (body.TryGetProperty("email", out var member) ? member.GetString() : ""),
                        "too_many_members" => "A project can be shared with up to 50 emails.",
                        "license_inactive" => "Your BRIBEVIK license is not active.",
                        _ => "The server did not save the access list (" + (error ?? ((int)response.StatusCode).ToString()) + ")."
                    });
                }
                // Clearing the stamp makes the next GetAsync for this user ask the server instead
                // of serving the ten-minute cache.
                lock (CheckedAt) CheckedAt.Remove(projectId + "|" + me);
                // Returns the membership list as saved by the server, not the list that was sent.
                return body.TryGetProperty("members", out var values)
                    ? values.EnumerateArray().Select(m => m.GetProperty("email").GetString() ?? "").Where(x => x.Length > 0).ToArray()
                    : Array.Empty<string>();
            }
        }

        static async Task<HttpResponseMessage> PostAsync(string endpoint, string token, object payload) {
            using var request = new HttpRequestMessage(HttpMethod.Post, apiBase + endpoint);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(payload);
            var response = await Http.SendAsync(request);
            // Any response, error statuses included, proves the server is reachable and ends the
            // back-off.
            offlineSince = DateTimeOffset.MinValue;
            return response;
        }

        static async Task<JsonElement> ReadBodyAsync(HttpResponseMessage response) {
            try {
                var text = await response.Content.ReadAsStringAsync();
                // An empty body parses as "{}", and Clone keeps the element valid after the
                // document is disposed.
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                return document.RootElement.Clone();
            } catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
        }

        /// <summary>
        /// Returns null unless the body is an object with an "error" property.
        /// </summary>
        static string? ErrorCode(JsonElement body) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var element) ? element.GetString() : null;

        /// <summary>
        /// The entropy ties the encrypted cache to machineId. If the id changes, decryption fails
        /// and ReadCache returns an empty map.
        /// </summary>
        static byte[] Entropy => SHA256.HashData(Encoding.UTF8.GetBytes(machineId + "|BRIBEVIK-PROJECT-KEYS-V1"));

        static Dictionary<string, CacheEntry> ReadCache() {
            try {
                if (!File.Exists(CacheFile)) return new(StringComparer.OrdinalIgnoreCase);
                // The file is decrypted for the current Windows user with the machine entropy
                // before it is deserialized.
                var value = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(ProtectedData.Unprotect(File.ReadAllBytes(CacheFile), Entropy, DataProtectionScope.CurrentUser));
                // Deserialization ignores the comparer, so the map is rebuilt to match keys
                // regardless of case.
                return value == null ? new(StringComparer.OrdinalIgnoreCase) : new(value, StringComparer.OrdinalIgnoreCase);
            } catch { return new(StringComparer.OrdinalIgnoreCase); }
        }
        static async Task SaveCacheEntryAsync(string cacheKey, CacheEntry entry) {
            await UpdateCacheAsync(map => map[cacheKey] = entry);
        }

        static async Task RemoveCacheEntryAsync(string cacheKey) {
            lock (CheckedAt) CheckedAt.Remove(cacheKey);
            await UpdateCacheAsync(map => map.Remove(cacheKey));
        }

        static async Task UpdateCacheAsync(Action<Dictionary<string, CacheEntry>> change) {
            await Gate.WaitAsync();
            try {
                var map = ReadCache();
                change(map);
                // Drops entries that expired more than 30 days ago. One that expired 40 days ago
                // is removed, and one that expired 20 days ago is kept.
                foreach (var key in map.Where(x => x.Value.ValidUntil < DateTimeOffset.Now.AddDays(-30)).Select(x => x.Key).ToArray()) map.Remove(key);
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
                var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(map), Entropy, DataProtectionScope.CurrentUser);
                // Writing to a unique temporary file and then moving it over the cache keeps a
                // half-written file from replacing the old one.
                var temporary = CacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                await File.WriteAllBytesAsync(temporary, encrypted);
                File.Move(temporary, CacheFile, true);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException) {
                // Cache writes are best-effort: these failures are logged and the caller still
                // gets its result.
                System.Diagnostics.Trace.TraceWarning("Project key cache was not updated. {0}", exception.Message);
            }
            finally { Gate.Release(); }
        }
    }

    /// <summary>
    /// A map of string values with exact-case keys.
    /// </summary>
    public sealed class ProjectPartyData {
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// A missing key reads as an empty string, never null.
        /// </summary>
        public string Get(string key) => Values.TryGetValue(key, out var value) ? value : string.Empty;
        /// <summary>
        /// The copy gets its own dictionary, so edits to either side do not affect the other.
        /// </summary>
        public ProjectPartyData Copy() => new() { Values = new(Values, StringComparer.Ordinal) };
    }

    /// <summary>
    /// Process-wide state for the signed-in site and user, which any code can read or set.
    /// </summary>
    public static class ProjectSession {
        public const string CopyRestrictedMessage = "This project was shared with you by another BRIBEVIK site. You can work in it, but copying, Save As, export and print are reserved for the project owner.";

        public static string Site { get; set; } = "";
        public static string Email { get; set; } = "";
        public static string MachineId { get; set; } = "";
        public static bool IsSiteOwner { get; set; }
        /// <summary>Copy, Save As, export and print stay with the project owner.</summary>
        public static bool CopyRestricted { get; set; }

        /// <summary>Applies BRIBEVIK's shared-project copy policy. Returns true when the action must stop.</summary>
        public static bool DenyCopy(System.Action<string>? report = null) {
            // When the restriction is off, the action proceeds and nothing is shown.
            if (!CopyRestricted) return false;
            // A supplied callback replaces the message box, for callers that report messages their
            // own way.
            if (report != null) report(CopyRestrictedMessage);
            else System.Windows.MessageBox.Show(CopyRestrictedMessage, "BrariTor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return true;
        }
    }

    internal static class ReportBranding {
        /// <summary>
        /// The logo size limit in bytes, 2 × 1024 × 1024 = 2,097,152.
        /// </summary>
        internal const int MaxLogoBytes = 2 * 1024 * 1024;
        /// <summary>
        /// The built-in logo is decoded once, on first use. A missing resource throws, and the
        /// exception surfaces on each access.
        /// </summary>
        static readonly Lazy<System.Windows.Media.Imaging.BitmapSource> DemoLogo = new(() => {
            using var stream = (System.Windows.Application.GetResourceStream(new Uri("Assets/Demo1.jpg", UriKind.Relative))
                ?? throw new InvalidOperationException("The DEMO report logo is missing.")).Stream;
            return DecodeLogo(stream);
        });

        internal static System.Windows.Media.Imaging.BitmapSource DefaultLogo => DemoLogo.Value;

        internal static System.Windows.Media.Imaging.BitmapSource ResolveLogo(byte[]? logo) {
            // An absent or empty logo falls back to the built-in one.
            if (logo == null || logo.Length == 0) return DefaultLogo;
            try { using var stream = new MemoryStream(logo, false); return DecodeLogo(stream); }
            catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or FormatException) { return DefaultLogo; }
        }

        internal static System.Windows.Media.Imaging.BitmapSource DecodeLogo(Stream stream) {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so callers may dispose the stream
            // immediately afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            // Decodes at 512 pixels wide with the height scaled to match, which caps memory use
            // for large images.
            image.DecodePixelWidth = 512;
            image.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads.
            image.Freeze();
            return image;
        }

        internal static void AddLogoToHeading(System.Windows.Documents.Paragraph heading, byte[]? logo) {
            // The image is drawn in a 33×24 box, keeping its aspect ratio, with an 8-unit gap
            // before the heading text.
            var image = new System.Windows.Controls.Image {
                Source = ResolveLogo(logo),
                Width = 33,
                Height = 24,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            };
            var container = new System.Windows.Documents.InlineUIContainer(image) { BaselineAlignment = System.Windows.BaselineAlignment.Center };
            // The logo always goes first, ahead of any existing text in the heading.
            if (heading.Inlines.FirstInline is { } first) heading.Inlines.InsertBefore(first, container);
            else heading.Inlines.Add(container);
        }
    }
}
