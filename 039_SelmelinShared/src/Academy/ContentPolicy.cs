namespace Selmelin.Shared.Academy;

/// <summary>교재 DB 를 기다리고 받는 시간 규칙.</summary>
public static class ContentPolicy
{
    /// <summary>미니서버가 교재를 준비하기를 기다리는 최대 시간.</summary>
    public static readonly TimeSpan WaitForServerReady = TimeSpan.FromSeconds(30);

    /// <summary>기다리는 동안 다시 열어 보는 간격.</summary>
    public static readonly TimeSpan WaitPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>교재 DB 한 벌을 내려받는 시간 상한.</summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);
}
