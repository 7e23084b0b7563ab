namespace Selmelin.WPF.Common.Services.System;

/// <summary>
/// Result of a version check.
/// </summary>
public enum AppUpdateStatus
{
    /// <summary>Client is on the latest version.</summary>
    UpToDate,
    /// <summary>A newer build is available.</summary>
    UpdateAvailable,
    /// <summary>An update is required before launch.</summary>
    ForceUpdate,
    /// <summary>The check could not be completed.</summary>
    CheckFailed,
}
