using System;

namespace BrariTor
{
    /// <summary>
    /// Result of a project access resolve — carries the key plus server-returned metadata.
    /// </summary>
    /// <param name="ProjectId">Project public_id / UUID.</param>
    /// <param name="Key">32-byte AES key (random, not derived from UUID).</param>
    /// <param name="Role">public_site | site_owner | shared | same_site | owner.</param>
    /// <param name="SameSite">True when the user belongs to the same sites the project is linked to
    /// (server computes this from site_ids ∩ user’s levels, OR role is owner / site_owner).
    /// Copy is restricted when this is false and the user is not owner / site_owner: cell formulas
    /// are preserved on save, but the copy flow is blocked.</param>
    /// <param name="ValidUntil">Cache TTL — app may reuse offline until this instant.</param>
    /// <param name="OwnerEmail">Project owner's email (empty for public_site projects).</param>
    /// <param name="Members">Project members (owner first, then shared_with). May be empty
    /// if the server did not return the field — in that case the trial check fails gracefully.</param>
    /// <param name="FromCache">True when the resolve was served from the 24h cache (offline mode).</param>
    public sealed record ProjectAccess(
        string   ProjectId,
        byte[]   Key,
        string   Role,
        bool     SameSite,
        DateTimeOffset ValidUntil,
        string   OwnerEmail    = "",
        string[] Members       = null!,
        bool     FromCache     = false)
    {
        /// <summary>True when this user is the project owner or a site owner and may delete / share.</summary>
        public bool CanManage => Role == "owner" || Role == "site_owner";

        /// <summary>True when this project may not be copied (see <see cref="SameSite"/>).
        /// Local saves still preserve all cell formulas — only sheet-copy operations are blocked.</summary>
        public bool CopyRestricted => !SameSite && !CanManage;
    }
}
