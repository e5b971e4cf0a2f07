/*
 * Loads and stores projects in three JSON forms: version 1 legacy files under the legacy
 * extension, version 2 plain indented JSON, and version 3 envelopes holding an AES-GCM encrypted,
 * gzip-compressed project. OpenAsync peeks at FormatVersion, then either fetches a key from
 * ProjectKeys and decrypts, or checks site and user itself. The table savers go through
 * SaveProjectTableAsync, which reopens the file, refuses read-only or concurrently modified
 * projects by comparing ModifiedAt, applies an update delegate, tries to migrate version 2 to
 * version 3, and swaps a temporary file into place. ToFileJson picks plain or encrypted output
 * from FormatVersion, so a version 3 project must carry its Access.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrariTor;

public static partial class ProjectFile
{
    /// <summary>
    /// Indented, case-insensitive options for plain project files, written envelopes and the row
    /// round trip in ReadResource.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Unindented options for the plaintext that is compressed and encrypted, and for reading
    /// envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions CompactOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Written into every envelope by ToFileJson; ReadEnvelope rejects any file whose Cipher
    /// differs.
    /// </summary>
    private const string CipherName = "AES-256-GCM/GZIP";
    public const string CurrentExtension = ".zct";
    public const string LegacyExtension = ".bribevik";
    /// <summary>
    /// FormatVersion that marks an encrypted envelope; Decrypt stamps it on opened projects so
    /// ToFileJson encrypts them again on save.
    /// </summary>
    public const int EncryptedVersion = 3;
    public static string ProjectsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BRIBEVIK", "Projects");
    /// <summary>
    /// Only plain version 2 and encrypted version 3 projects pass SaveProjectTableAsync; version 1
    /// legacy projects stay read-only.
    /// </summary>
    public static bool IsEditableVersion(int version) => version is 2 or 3;

    public static string SuggestedFileName(string projectName, DateTimeOffset now)
    {
        // Trims the name and swaps each character that is invalid in a file name for an
        // underscore, so "Dock/A" becomes "Dock_A".
        var safeName = string.Concat(projectName.Trim().Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // Appends a 12-hour stamp with an am/pm marker and lowercases the whole result, giving
        // "dock_a", the stamp and ".zct"; ProjectNameFromFile strips this same stamp again.
        return $"{safeName} {now.ToString("yyyy-MM-dd hh-mm tt", CultureInfo.InvariantCulture)}".ToLowerInvariant() + CurrentExtension;
    }

    public static string SuggestedCopyFileName(string projectPath, DateTimeOffset now)
    {
        // Builds the same stamp as SuggestedFileName but keeps the source file's extension, so
        // SaveCopy's same-extension rule holds.
        var suggestedName = now.ToString("yyyy-MM-dd hh-mm tt", CultureInfo.InvariantCulture).ToLowerInvariant();
        // The old stamp is stripped first, so copying a copy replaces its stamp instead of adding
        // a second one.
        return ProjectNameFromFile(projectPath) + " " + suggestedName + Path.GetExtension(projectPath);
    }

    private static string ProjectNameFromFile(string projectPath)
    {
        // Removes only a trailing space, date, time and am/pm suffix of the shape
        // SuggestedFileName writes, in either letter case; a name without it comes back unchanged.
        // SaveCopy uses the result as the copy's ProjectName.
        return System.Text.RegularExpressions.Regex.Replace(
            Path.GetFileNameWithoutExtension(projectPath),
            @"\s[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}-[0-9]{2} (am|pm)$",
            "",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    public static async Task<string> CreateAsync(
        string path,
        string projectName,
        string siteCode,
        string createdBy,
        string machineId)
    {
        // Any other or missing extension gets .zct added rather than replaced, so "plan.txt"
        // becomes "plan.txt.zct".
        if (!string.Equals(Path.GetExtension(path), CurrentExtension, StringComparison.OrdinalIgnoreCase))
            path += CurrentExtension;
        // Makes sure the target folder exists; when GetDirectoryName returns null the default
        // projects folder is created instead.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ProjectsDirectory);
        var now = DateTimeOffset.Now;
        // New projects start as version 2 with the trimmed name, the site code in upper case and
        // the creator, lowercased, as the only authorized user; the remaining tables start empty.
        var project = new BribevikProject(
            "BrariTor Project",
            2,
            projectName.Trim(),
            siteCode.Trim().ToUpperInvariant(),
            createdBy.Trim().ToLowerInvariant(),
            now,
            now,
            [createdBy.Trim().ToLowerInvariant()],
            [],
            [],
            "OK") { MatrixRows = [], CalculationFactors = new CalculationFactors(), ProjectPartyData = new ProjectPartyData() };
        // Tries to register a key and turn the project into version 3; if the key service fails,
        // EncryptOrKeepAsync keeps version 2 and the file is written as plain JSON.
        project = await EncryptOrKeepAsync(project, createdBy, true);
        await File.WriteAllTextAsync(path, ToFileJson(project));
        return path;
    }

    public static async Task<BribevikProject> OpenAsync(
        string path,
        string expectedSiteCode,
        string userEmail,
        bool isOwner,
        string machineId)
    {
        // The extension is checked before reading, so even an encrypted file with a different
        // extension is refused with InvalidDataException.
        var extension = GetProjectExtension(path);
        var json = await File.ReadAllTextAsync(path);
        BribevikProject project;
        // PeekVersion yields 0 for text that isn't JSON or lacks a numeric FormatVersion, so such
        // files go to ValidateProject and fail there.
        if (PeekVersion(json) == EncryptedVersion)
        {
            var envelope = ReadEnvelope(json);
            // On the encrypted path the site and owner arguments aren't checked here; whether the
            // user may open the project rests on the key lookup by project id and email.
            var access = await ProjectKeys.GetAsync(envelope.ProjectId, userEmail);
            project = Decrypt(envelope, access);
        }
        else
        {
            project = ValidateProject(extension, json, expectedSiteCode, userEmail, isOwner);
        }
        // Runs on every open, including both reopens inside SaveProjectTableAsync, and only when
        // the base and matrix tables both have rows.
        if (project.BaseRows is { Length: > 0 } baseRows && project.MatrixRows is { Length: > 0 } matrixRows)
            MatrixCalculator.ReclassifySavedRentalCosts(baseRows, matrixRows);
        return project;
    }

    private static string GetProjectExtension(string path)
    {
        // Accepts .zct and the legacy extension in any letter case and returns the extension as
        // written in the path.
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, CurrentExtension, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, LegacyExtension, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Select a BRIBEVIK .zct file.");
        return extension;
    }

    private static BribevikProject ValidateProject(
        string extension,
        string json,
        string expectedSiteCode,
        string userEmail,
        bool isOwner)
    {
        // Parses once to read Format and FormatVersion before binding to a concrete record.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("Format", out var expectedFormat) ||
            expectedFormat.GetString() != "BrariTor Project")
            throw new InvalidDataException("This is not a valid BRIBEVIK project file.");
        // A missing FormatVersion reads as 0 and ends at the unsupported-format error below;
        // version 1 is accepted only with the legacy extension, version 2 with either.
        var formatVersion = root.TryGetProperty("FormatVersion", out var formatProperty)
            ? formatProperty.GetInt32()
            : 0;

        if (formatVersion == 1 &&
            string.Equals(extension, LegacyExtension, StringComparison.OrdinalIgnoreCase))
        {
            var legacy = JsonSerializer.Deserialize<LegacyProject>(json, JsonOptions)
                ?? throw new InvalidDataException("Invalid legacy BRIBEVIK project.");
            // Legacy files carry no user list, so the site must match and a non-owner must be the
            // creator.
            if (!string.Equals(
                    legacy.SiteCode,
                    expectedSiteCode,
                    StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("This project belongs to another BRIBEVIK site.");
            if (!isOwner &&
                !string.Equals(
                    legacy.CreatedBy,
                    userEmail,
                    StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException(
                    "Ask the owner to authorize you for this project.");

            // Maps into the current record with FormatVersion 1, so IsEditableVersion refuses
            // later saves; the creator, lowercased, becomes the only authorized user.
            return new BribevikProject(
                legacy.Format,
                1,
                legacy.ProjectName,
                legacy.SiteCode,
                legacy.CreatedBy,
                legacy.CreatedAt,
                legacy.ModifiedAt,
                [legacy.CreatedBy.ToLowerInvariant()],
                legacy.Estimates,
                legacy.Resources,
                "LEGACY");
        }

        // A version 1 file under .zct falls through to here and is refused.
        if (formatVersion != 2)
            throw new InvalidDataException("Unsupported BRIBEVIK project format.");
        // DeserializeProject also rewrites legacy Order values in BaseRows before binding.
        var project = DeserializeProject(json, out _);
        if (!string.Equals(project.SiteCode, expectedSiteCode, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("This file is an old, unencrypted copy that belongs to another BRIBEVIK site.\n\nAsk the project owner to open the project, press Project access > Save access, and send you the file again.");
        // Site owners skip the list; everyone else must appear in AuthorizedUsers, compared
        // without regard to case.
        if (!isOwner &&
            !project.AuthorizedUsers.Any(email =>
                string.Equals(email, userEmail, StringComparison.OrdinalIgnoreCase)))
            throw new UnauthorizedAccessException(
                "You are not authorized for this project. Ask the owner to include you.");

        return project;
    }

    public static void SaveCopy(string sourcePath, string destinationPath, string site, string email, bool isOwner, string machineId, bool overwrite)
    {
        // Both paths are made absolute and compared ignoring case, so a relative and an absolute
        // spelling of the source are both refused as destination.
        var source = Path.GetFullPath(sourcePath);
        var destination = Path.GetFullPath(destinationPath);
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a different file name for the project copy.");
        var extension = GetProjectExtension(source);
        if (!string.Equals(extension, Path.GetExtension(destination), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Keep the same project file extension for the copy.");
        // Checked before the file is read; encrypted files are checked again against the cached
        // access below.
        if (ProjectSession.CopyRestricted)
            throw new UnauthorizedAccessException(ProjectSession.CopyRestrictedMessage);
        // A blank email replaces all three identity values with those held by ProjectSession.
        if (string.IsNullOrWhiteSpace(email)) { site = ProjectSession.Site; email = ProjectSession.Email; isOwner = ProjectSession.IsSiteOwner; }
        var json = System.IO.File.ReadAllText(source);
        BribevikProject project;
        if (PeekVersion(json) == EncryptedVersion)
        {
            // The user is already inside this project, so reuse the cached per-project key.
            var envelope = ReadEnvelope(json);
            // Uses only TryGetCached, with no network call; without a cached key for this project
            // and email the copy is refused.
            var access = ProjectKeys.TryGetCached(envelope.ProjectId, email) ?? throw new UnauthorizedAccessException("Open the project once with Internet before saving a copy.");
            if (access.CopyRestricted)
                throw new UnauthorizedAccessException(ProjectSession.CopyRestrictedMessage);
            project = Decrypt(envelope, access);
        }
        else
        {
            project = ValidateProject(extension, json, site, email, isOwner);
        }
        // The copy keeps FormatVersion, ProjectId and Access, so an encrypted source gives an
        // encrypted copy under the same project id and key, and a version 2 source stays plain;
        // only name, time stamp and IntegrityHash change.
        var copy = project with
        {
            ProjectName = ProjectNameFromFile(destination),
            ModifiedAt = DateTimeOffset.Now,
            IntegrityHash = "OK"
        };
        // The temporary file sits in the destination folder under a random dotted name; Move
        // honours the overwrite flag, and the finally block's Delete does nothing once the file
        // has moved, since File.Delete ignores a missing file.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".{Guid.NewGuid():N}.tmp");
        try { System.IO.File.WriteAllText(temporary, ToFileJson(copy)); System.IO.File.Move(temporary, destination, overwrite); }
        finally { System.IO.File.Delete(temporary); }
    }

    public static async Task<BribevikProject> SaveAuthorizationsAsync(
        string path,
        BribevikProject project,
        IEnumerable<string> emails,
        string email,
        string machineId)
    {
        // Trims, lowercases and drops blank and duplicate entries, so [" A@x ", "a@x", ""] becomes
        // ["a@x"].
        var authorized = emails
            .Select(x => x.Trim().ToLowerInvariant())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Migration is allowed here without an owner check, so a version 2 project gets a key
        // registered by the saving user.
        var current = await EncryptOrKeepAsync(project with { AuthorizedUsers = authorized }, email, true);
        if (current.FormatVersion == EncryptedVersion)
        {
            // For encrypted projects the member list returned by ProjectKeys replaces the local
            // one, and the saver's own email is appended so they stay listed; version 2 projects
            // keep the list built above.
            var server = await ProjectKeys.SetMembersAsync(current.ProjectId, email, authorized);
            authorized = server.Append(email.Trim().ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        var updated = current with
        {
            AuthorizedUsers = authorized,
            ModifiedAt = DateTimeOffset.Now,
            IntegrityHash = "OK"
        };
        // Written without rereading the file, so unlike SaveProjectTableAsync there is no
        // ModifiedAt check here.
        await WriteAtomicAsync(path, ToFileJson(updated));
        return updated;
    }

    public static async Task<BribevikProject> SaveStatusAsync(
        string path,
        BribevikProject project,
        string status,
        string machineId)
    {
        // Matching is exact: "Closed" or " active" is out of range.
        if (status is not ("active" or "closed"))
            throw new ArgumentOutOfRangeException(nameof(status));
        // No migration step runs, so a version 3 project must still carry Access or ToFileJson
        // throws.
        var updated = project with
        {
            Status = status,
            ModifiedAt = DateTimeOffset.Now,
            IntegrityHash = "OK"
        };
        await WriteAtomicAsync(path, ToFileJson(updated));
        return updated;
    }

    /// <summary>
    /// Ignores case and surrounding spaces; null is false, and " subcontracts " is true.
    /// </summary>
    public static bool IsSubcontractType(string? type) =>
        type?.Trim().ToUpperInvariant() is "SUBCONTRACT" or "SUBCONTRACTS";

    public static ResourceRow ReadResource(object resource)
    {
        // Round-trips the untyped row through a JsonElement to bind it to ResourceRow; a JSON null
        // row throws.
        var row = JsonSerializer.Deserialize<ResourceRow>(
            JsonSerializer.SerializeToElement(resource, JsonOptions),
            JsonOptions) ?? throw new InvalidDataException("A resource row is invalid.");
        // Older rows kept the type under a "Type" key that lands in AdditionalFields; a string
        // value there becomes ResourceType and the key is removed.
        if (row.ResourceType is null && row.AdditionalFields is not null)
        {
            var legacyType = row.AdditionalFields.FirstOrDefault(field =>
                string.Equals(field.Key, "Type", StringComparison.OrdinalIgnoreCase));
            if (legacyType.Value.ValueKind == JsonValueKind.String)
            {
                row.ResourceType = legacyType.Value.GetString();
                row.AdditionalFields.Remove(legacyType.Key);
            }
        }
        // Subcontract types are stored as "Rent" from here on.
        if (IsSubcontractType(row.ResourceType))
            row.ResourceType = "Rent";
        if (string.IsNullOrWhiteSpace(row.ResourceId) && row.AdditionalFields is not null)
        {
            // The first key named "ID_Recurso" or "ResourceId" in any case is used; a number such
            // as 42 becomes "42".
            var legacyId = row.AdditionalFields.FirstOrDefault(field =>
                string.Equals(field.Key, "ID_Recurso", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(field.Key, "ResourceId", StringComparison.OrdinalIgnoreCase));
            if (legacyId.Value.ValueKind == JsonValueKind.String)
                row.ResourceId = legacyId.Value.GetString();
            else if (legacyId.Value.ValueKind == JsonValueKind.Number)
                row.ResourceId = legacyId.Value.ToString();
            // FirstOrDefault yields a null Key when nothing matched; a matched key is removed even
            // when its value was neither string nor number, leaving ResourceId empty.
            if (legacyId.Key is not null)
                row.AdditionalFields.Remove(legacyId.Key);
        }
        return row;
    }


    public static Task<BribevikProject> SaveResourcesAsync(
        string path,
        BribevikProject original,
        IReadOnlyCollection<ResourceRow> resources,
        string site,
        string email,
        bool isOwner,
        string machineId) =>
        SaveProjectTableAsync(path, original, site, email, isOwner, machineId,
            "Resources",
            project => ApplySavedResources(project, resources));

    private static BribevikProject ApplySavedResources(
        BribevikProject project,
        IReadOnlyCollection<ResourceRow> resources)
    {
        // Works on sanitized copies; those copies, not the caller's rows, become the saved
        // Resources.
        var sanitized = resources.Select(ResourceForSave).ToArray();
        // Resources without an id can't be linked to matrix rows; with duplicate ids, the first
        // one in the list wins.
        var resourcesById = sanitized
            .Where(resource => !string.IsNullOrWhiteSpace(resource.ResourceId))
            .ToLookup(resource => resource.ResourceId!, StringComparer.OrdinalIgnoreCase);
        // Matrix rows belong to the freshly opened project and are changed in place.
        var matrixRows = project.MatrixRows ?? [];
        var baseRows = (project.BaseRows ?? []).Where(part => !string.IsNullOrWhiteSpace(part.RowId))
            .ToLookup(part => part.RowId!, StringComparer.Ordinal);
        var affectedBaseRows = new HashSet<BaseRow>();

        foreach (var matrix in matrixRows)
        {
            if (string.IsNullOrWhiteSpace(matrix.ResourceId)) continue;
            var resource = resourcesById[matrix.ResourceId!].FirstOrDefault();
            if (resource is null || string.IsNullOrWhiteSpace(matrix.BaseRowId)) continue;
            var baseRow = baseRows[matrix.BaseRowId!].FirstOrDefault();
            if (baseRow is null) continue;

            // A row is touched only when a rental is involved before or after and at least one of
            // unit, cost or type differs; a rental changed to another type is updated too.
            var sameValues = matrix.Unit == resource.Unit && matrix.Cost == resource.Cost &&
                matrix.ResourceType == resource.ResourceType;
            var wasNotRental = MatrixCalculator.NormalizeResourceType(matrix.ResourceType) != "RENTAL";
            var isNotRental = MatrixCalculator.NormalizeResourceType(resource.ResourceType) != "RENTAL";
            // Only rental resources are carried into the matrix. Do not touch the
            // matrix when such a rental remains unchanged and is reopened.
            if (wasNotRental && isNotRental) continue;
            if (sameValues) continue;
            matrix.Unit = resource.Unit;
            matrix.Cost = resource.Cost;
            matrix.ResourceType = resource.ResourceType;
            // Each changed matrix row is recalculated against its base row, and the set queues
            // that base row once.
            MatrixCalculator.RecalculateRow(matrix, baseRow);
            affectedBaseRows.Add(baseRow);
        }

        var factors = project.CalculationFactors ?? new CalculationFactors();
        // Base rows are recalculated after all matrix edits, against the whole matrix, with
        // default factors when none are saved.
        foreach (var part in affectedBaseRows)
            MatrixCalculator.RecalculateBaseRow(part, matrixRows, factors);

        return project with { Resources = [.. sanitized] };
    }

    private static ResourceRow ResourceForSave(ResourceRow source)
    {
        // Works on a copy so the caller's row is left as it was.
        var resource = source.Copy();
        // A rental gets "HR" when MatrixCalculator doesn't treat it as non-hourly rent, and also
        // when both unit and cost are empty whatever that check says.
        if (MatrixCalculator.NormalizeResourceType(resource.ResourceType) == "RENTAL" &&
            (!MatrixCalculator.IsNonHourlyRent(resource.ResourceType, resource.Unit) ||
             (string.IsNullOrWhiteSpace(resource.Unit) && resource.Cost is null)))
            resource.Unit = "HR";
        return resource;
    }

    /// <summary>
    /// A null logo is stored as null, clearing the saved one.
    /// </summary>
    public static Task<BribevikProject> SaveReportLogoAsync(
        string path,
        BribevikProject original,
        byte[]? logo,
        string site,
        string email,
        bool isOwner,
        string machineId) =>
        SaveProjectTableAsync(path, original, site, email, isOwner, machineId, "Report Logo",
            project => project with { ReportLogo = logo });

    /// <summary>
    /// Stores the given rows as they are, without the per-row copies that SaveMatrixAsync makes.
    /// </summary>
    public static Task<BribevikProject> SaveBaseAsync(
        string path,
        BribevikProject original,
        IReadOnlyCollection<BaseRow> rows,
        string site,
        string email,
        bool isOwner,
        string machineId) =>
        SaveProjectTableAsync(path, original, site, email, isOwner, machineId, "Base",
            project => project with { BaseRows = [.. rows] });

    /// <summary>
    /// Replaces base rows, matrix, resources, factors and party data together with copies; matrix
    /// rows are sorted by BaseRowId (ordinal) then LineOrder, and party data falls back to the
    /// saved one, then to a new instance.
    /// </summary>
    public static Task<BribevikProject> SaveMatrixAsync(
        string path,
        BribevikProject original,
        IReadOnlyCollection<BaseRow> baseRows,
        IReadOnlyCollection<MatrixRow> matrixRows,
        IReadOnlyCollection<ResourceRow> resources,
        CalculationFactors factors,
        string site,
        string email,
        bool isOwner,
        string machineId,
        ProjectPartyData? projectPartyData = null) =>
        SaveProjectTableAsync(path, original, site, email, isOwner, machineId, "Matrix",
            project => project with
            {
                BaseRows = [.. baseRows.Select(row => row.Copy())],
                MatrixRows = [.. matrixRows.OrderBy(row => row.BaseRowId, StringComparer.Ordinal)
                    .ThenBy(row => row.LineOrder).Select(row => row.Copy())],
                Resources = [.. resources.Select(ResourceForSave).Cast<object>()],
                CalculationFactors = factors.Copy(),
                ProjectPartyData = (projectPartyData ?? project.ProjectPartyData ?? new ProjectPartyData()).Copy()
            });

    private static async Task<BribevikProject> SaveProjectTableAsync(
        string path,
        BribevikProject original,
        string site,
        string email,
        bool isOwner,
        string machineId,
        string table,
        Func<BribevikProject, BribevikProject> update)
    {
        // Reopening with the caller's identity repeats the site, user and key checks and yields
        // the current file contents for the update.
        var current = await OpenAsync(path, site, email, isOwner, machineId);
        if (!IsEditableVersion(current.FormatVersion) ||
            string.Equals(current.Status, "closed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This project is read-only.");
        // The caller's snapshot must carry the same ModifiedAt as the file; any save in between
        // stamps a new time and makes this fail.
        if (current.ModifiedAt != original.ModifiedAt)
            throw new InvalidOperationException("The project changed. Reopen " + table + " before saving.");
        // The update works on the reopened project, not on original, and the stamp is set after it
        // so every save changes ModifiedAt.
        var updated = update(current) with
        {
            ModifiedAt = DateTimeOffset.Now,
            IntegrityHash = "OK"
        };
        // Only the site owner or the project's creator may trigger migration to version 3; others
        // save in the form already on disk.
        updated = await EncryptOrKeepAsync(updated, email, isOwner || string.Equals(updated.CreatedBy, email, StringComparison.OrdinalIgnoreCase));
        var temporaryPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, ToFileJson(updated));
            // Checked again after the temporary file is written, narrowing the window in which
            // another save could be overwritten.
            var latest = await OpenAsync(path, site, email, isOwner, machineId);
            if (latest.ModifiedAt != original.ModifiedAt)
                throw new InvalidOperationException("The project changed. Reopen " + table + " before saving.");
            // File.Replace swaps the temporary file in over the existing project file; after that
            // the finally block's Delete finds nothing.
            File.Replace(temporaryPath, path, null);
        }
        finally { File.Delete(temporaryPath); }
        return updated;
    }

    public static async Task<string[]> ReadAuthorizedUsersAsync(string path, string machineId)
    {
        // Needs no key: version 3 files are read from the envelope's plain copy of the list,
        // others are deserialized without any site or user checks.
        var json = await File.ReadAllTextAsync(path);
        if (PeekVersion(json) == EncryptedVersion) return ReadEnvelope(json).AuthorizedUsers ?? [];
        return DeserializeProject(json, out _).AuthorizedUsers ?? [];
    }

    private static int PeekVersion(string json)
    {
        // Returns 0 for invalid JSON, a non-object root, or a missing or non-numeric
        // FormatVersion, so callers treat such text as unencrypted.
        try { using var document = JsonDocument.Parse(json); var root = document.RootElement; return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("FormatVersion", out var version) && version.ValueKind == JsonValueKind.Number ? version.GetInt32() : 0; }
        catch (JsonException) { return 0; }
    }

    private static EncryptedEnvelope ReadEnvelope(string json)
    {
        var envelope = JsonSerializer.Deserialize<EncryptedEnvelope>(json, CompactOptions);
        // Checks only the envelope's shape: format name, cipher name, a 32-character lowercase hex
        // ProjectId and a non-empty Payload; Nonce and Tag are checked when Decrypt decodes them.
        if (envelope is null || envelope.Format != "BrariTor Project" || envelope.Cipher != CipherName ||
            envelope.ProjectId is null || !System.Text.RegularExpressions.Regex.IsMatch(envelope.ProjectId, "^[0-9a-f]{32}$") ||
            string.IsNullOrEmpty(envelope.Payload))
            throw new InvalidDataException("This is not a valid BRIBEVIK project file.");
        return envelope;
    }

    /// <summary>
    /// Bound to the ciphertext as AES-GCM associated data, so a payload copied into an envelope
    /// with another ProjectId fails the tag check.
    /// </summary>
    private static byte[] AdditionalData(string projectId) =>
        Encoding.UTF8.GetBytes($"BRIBEVIK-ZCT-V3|{projectId}");

    private static BribevikProject Decrypt(EncryptedEnvelope envelope, ProjectAccess access)
    {
        byte[] compressed;
        // Bad Base64, a wrong key, a wrong tag or altered data all end as the same
        // InvalidDataException.
        try
        {
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var tag = Convert.FromBase64String(envelope.Tag);
            var cipher = Convert.FromBase64String(envelope.Payload);
            // GCM output is as long as its input, so the compressed buffer matches the ciphertext
            // length.
            compressed = new byte[cipher.Length];
            // The tag size is taken from the stored tag.
            using var aes = new AesGcm(access.Key, tag.Length);
            aes.Decrypt(nonce, cipher, tag, compressed, AdditionalData(envelope.ProjectId));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or ArgumentException)
        { throw new InvalidDataException("This project file is damaged or was changed outside BRIBEVIK."); }

        // Only the decrypted payload supplies project content; the readable copies in the envelope
        // are not used here.
        using var gzip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, Encoding.UTF8);
        var project = DeserializeProject(reader.ReadToEnd(), out _);
        if (project.Format != "BrariTor Project")
            throw new InvalidDataException("This is not a valid BRIBEVIK project file.");
        // Stamping version, id and Access lets ToFileJson encrypt the project again with the same
        // key.
        return project with { FormatVersion = EncryptedVersion, ProjectId = envelope.ProjectId, Access = access };
    }

    private static string ToFileJson(BribevikProject project)
    {
        // Any version other than 3 is written as indented plain JSON.
        if (project.FormatVersion != EncryptedVersion) return JsonSerializer.Serialize(project, JsonOptions);
        var access = project.Access ?? throw new InvalidOperationException("The project key is not available. Reopen the project.");
        // The whole project is serialized compactly, then gzip-compressed and encrypted.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(project, CompactOptions);
        byte[] compressed;
        using (var output = new MemoryStream())
        {
            // The gzip stream is disposed before ToArray so its final block is written; leaveOpen
            // keeps output usable.
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                gzip.Write(plaintext);
            compressed = output.ToArray();
        }
        // A fresh random 12-byte nonce is drawn on every write, and a 16-byte tag is produced.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[compressed.Length];
        using (var aes = new AesGcm(access.Key, tag.Length))
            aes.Encrypt(nonce, compressed, cipher, tag, AdditionalData(access.ProjectId));
        // Name, site, creator, time stamp, status and user list are repeated unencrypted in the
        // envelope, which is what ReadAuthorizedUsersAsync reads.
        return JsonSerializer.Serialize(new EncryptedEnvelope(
            "BrariTor Project", EncryptedVersion, access.ProjectId, project.ProjectName,
            project.SiteCode, project.CreatedBy, project.ModifiedAt, project.Status,
            project.AuthorizedUsers ?? [], CipherName,
            Convert.ToBase64String(nonce), Convert.ToBase64String(tag), Convert.ToBase64String(cipher)), JsonOptions);
    }

    private static async Task<BribevikProject> EncryptOrKeepAsync(BribevikProject project, string email, bool canMigrate)
    {
        // Only a version 2 project with canMigrate set is migrated; all others come back
        // unchanged.
        if (project.FormatVersion == EncryptedVersion || project.FormatVersion != 2 || !canMigrate) return project;
        // Network, cancellation and key-service errors of the listed types only log a warning and
        // keep version 2, so saving goes on without a key; other exceptions propagate.
        try
        {
            // Registers a new key under the project name and the saving email, then pushes the
            // other authorized users.
            var access = await ProjectKeys.RegisterAsync(project.ProjectName, email);
            // The registering email is left out of the member list sent to the server.
            var authorized = (project.AuthorizedUsers ?? []).Where(x => !string.Equals(x, email, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (authorized.Length > 0) await ProjectKeys.SetMembersAsync(access.ProjectId, email, authorized);
            return project with { FormatVersion = EncryptedVersion, ProjectId = access.ProjectId, Access = access };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or InvalidDataException)
        { System.Diagnostics.Trace.TraceWarning("Project kept unencrypted for now. {0}", exception.Message); return project; }
    }

    private static async Task WriteAtomicAsync(string path, string content)
    {
        // The temporary file is placed beside the target, on the same volume, so Replace or Move
        // swaps it in whole.
        var fullPath = Path.GetFullPath(path);
        var temporaryPath = Path.Combine(Path.GetDirectoryName(fullPath)!, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, content);
            // Replace needs an existing target; a new path is moved into place instead.
            if (File.Exists(fullPath)) File.Replace(temporaryPath, fullPath, null);
            else File.Move(temporaryPath, fullPath);
        }
        finally { File.Delete(temporaryPath); }
    }

    public static async Task ReplaceUserEmailInLocalProjectsAsync(
        string oldEmail,
        string newEmail,
        string machineId)
    {
        // Only .zct files directly inside the projects folder are scanned.
        Directory.CreateDirectory(ProjectsDirectory);
        foreach (var path in Directory.EnumerateFiles(ProjectsDirectory, "*" + CurrentExtension))
        {
            try
            {
                var project = DeserializeProject(await File.ReadAllTextAsync(path), out _);
                // Only plain version 2 files are edited; encrypted ones either bind with another
                // version or throw, and are skipped.
                if (project is null || project.FormatVersion != 2) continue;
                // Swaps the old email in the user list and as creator for the new one in lower
                // case; Distinct collapses it if the new email was already listed.
                var authorized = (project.AuthorizedUsers ?? [])
                    .Select(email => string.Equals(email, oldEmail, StringComparison.OrdinalIgnoreCase)
                        ? newEmail.ToLowerInvariant()
                        : email)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var createdBy = string.Equals(project.CreatedBy, oldEmail, StringComparison.OrdinalIgnoreCase)
                    ? newEmail.ToLowerInvariant()
                    : project.CreatedBy;
                var updated = project with
                {
                    CreatedBy = createdBy,
                    AuthorizedUsers = authorized,
                    ModifiedAt = DateTimeOffset.Now,
                    IntegrityHash = "OK"
                };
                // Every version 2 file is rewritten with a new ModifiedAt even when no email
                // matched, in place rather than through a temporary file.
                await File.WriteAllTextAsync(
                    path,
                    JsonSerializer.Serialize(updated, JsonOptions));
            }
            catch
            {
                // A user can have unrelated project files in the folder.
            }
        }
    }

    private static BribevikProject DeserializeProject(string json, out bool hadLegacyStringOrders)
    {
        // The out flag comes from NormalizeLegacyOrderValues; the callers shown discard it.
        json = NormalizeLegacyOrderValues(json, out hadLegacyStringOrders);
        return JsonSerializer.Deserialize<BribevikProject>(json, JsonOptions)
            ?? throw new InvalidDataException("Invalid BRIBEVIK project.");
    }

    private static string NormalizeLegacyOrderValues(string json, out bool changed)
    {
        // Rewrites BaseRows entries whose Order is numeric or which carry a positive OrderWidth,
        // turning Order into a zero-padded string and dropping OrderWidth.
        changed = false;
        var root = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject;
        // Returns the input untouched when the root isn't an object or has no BaseRows array.
        if (root?["BaseRows"] is not System.Text.Json.Nodes.JsonArray rows) return json;

        foreach (var row in rows.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            var orderNode = row["Order"];
            // A missing OrderWidth counts as 0.
            var width = row["OrderWidth"]?.GetValue<int>() ?? 0;
            string? normalized = null;
            if (orderNode is System.Text.Json.Nodes.JsonValue text &&
                text.TryGetValue<string>(out var value))
            {
                normalized = value;
            }
            else if (orderNode is System.Text.Json.Nodes.JsonValue number &&
                number.TryGetValue<long>(out var integer))
            {
                normalized = integer.ToString(CultureInfo.InvariantCulture);
            }

            // Pads only all-digit values shorter than the width: Order 7 with OrderWidth 3 becomes
            // "007", while "A7" stays as it is.
            if (normalized is not null && width > normalized.Length &&
                normalized.All(char.IsAsciiDigit))
            {
                normalized = normalized.PadLeft(width, '0');
            }

            // Reads as numeric Order, or positive OrderWidth present; a string Order with width 0
            // is left alone, and a row with a width but no Order gets Order set to null.
            if (orderNode is System.Text.Json.Nodes.JsonValue numericOrder &&
                numericOrder.TryGetValue<long>(out _) ||
                width > 0 && row.ContainsKey("OrderWidth"))
            {
                row["Order"] = normalized;
                row.Remove("OrderWidth");
                changed = true;
            }
        }

        // Reserializes only when a row changed; otherwise the original text is returned as it was.
        return changed ? root.ToJsonString(JsonOptions) : json;
    }
}
