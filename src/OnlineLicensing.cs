/*
 * Records for a site license, its registered computers and users, plus date rules for
 * authorization and for moving a license to a replacement computer.
 */
namespace BrariTor;

public sealed record SiteLicense(string SiteId, DateTimeOffset ValidUntil, string OwnerEmail, string ActiveComputerId);

public sealed record RegisteredComputer(string ComputerId, string SiteId, ComputerRegistrationStatus Status, DateTimeOffset RegisteredAt, string? ReplacesComputerId);

public sealed record SiteUser(string UserId, string SiteId, string Email, SiteUserRole Role, bool IsActive);

public static class LicenseRules
{
    /// <summary>
    /// A license end, when present, replaces the trial end, and the end instant itself still
    /// counts: with no license and a trial ending at noon, noon is valid.
    /// </summary>
    public static bool IsLocalAuthorizationValid(DateTimeOffset trialEnd, DateTimeOffset? licenseEnd, DateTimeOffset now)
        => now <= (licenseEnd ?? trialEnd);

    /// <summary>
    /// Replacement is allowed up to and including the ValidUntil instant.
    /// </summary>
    public static bool CanActivateReplacement(SiteLicense license, DateTimeOffset now)
        => license.ValidUntil >= now;

    public static ComputerRegistrationStatus PreviousComputerStatusAfterTransfer
        => ComputerRegistrationStatus.Suspended;
}

public enum ComputerRegistrationStatus { Active, Suspended }

public enum SiteUserRole { Owner, Operator }
