/*
 * Integer codes written to the sync_state column of result rows.
 */
namespace Selmelin.WPF.Common.Services.Database;

/// <summary>결과행의 sync_state 값.</summary>
public static class SyncState
{
    public const int Rejected = 2;
    public const int Failed = 2;
}
