/*
 * Carries whether a profile save succeeded, plus a message about it.
 */
namespace BrariTor;

public sealed record ProfileSaveResult(bool Success, string Message);
