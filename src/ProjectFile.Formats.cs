/*
 * Private record shapes of the on-disk JSON: LegacyProject reads version 1 files, and
 * EncryptedEnvelope holds version 3 files, whose Payload is the encrypted project while the other
 * fields stay readable.
 */
namespace BrariTor;

public static partial class ProjectFile
{
    private sealed record LegacyProject(
        string Format, int FormatVersion, string ProjectName, string SiteCode,
        string CreatedBy, DateTimeOffset CreatedAt, DateTimeOffset ModifiedAt,
        object[] Estimates, object[] Resources);

    private sealed record EncryptedEnvelope(
        string Format, int FormatVersion, string ProjectId, string ProjectName,
        string SiteCode, string CreatedBy, DateTimeOffset ModifiedAt, string Status,
        string[] AuthorizedUsers, string Cipher, string Nonce, string Tag, string Payload);
}
