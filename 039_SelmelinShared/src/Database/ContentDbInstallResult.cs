/*
 * Outcome of a content DB install: a success flag and a message for logs.
 */
namespace Selmelin.Shared.Database;

public sealed record ContentDbInstallResult(bool Success, string Message);
