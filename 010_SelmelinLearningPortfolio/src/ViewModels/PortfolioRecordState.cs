namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 한 챕터에 쌓인 녹음 하나의 요약.
/// 보내고 있는 녹음(<see cref="ServerResultId"/> 없음)도 여기에 담아요.
/// </summary>
public sealed class PortfolioRecordState
{
    /// <summary>아직 서버에 닿지 않았으면 null — 보내고 있어요.</summary>
    public long? ServerResultId { get; init; }

    public string ResultUid { get; init; } = "";

    public int DurationSec { get; init; }
    public DateTime RecordedAt { get; init; }
    public bool IsShared { get; init; }
    public DateTime? SharedAt { get; init; }
    public bool IsSharedThisMonth { get; init; }
    public int ClapCount { get; init; }

    /// <summary>서버가 음원을 가졌는지.</summary>
    public bool ServerHasAudio { get; init; }

    /// <summary>기기에 남은 음원이 있으면 그 경로.</summary>
    public string? LocalPath { get; init; }
    /// <summary>
    /// Id of the record kept on the device, separate from the server id.
    /// </summary>
    public long? LocalResultId { get; init; }

    /// <summary>
    /// Sending is defined purely by a missing server id, so a record gets its id and leaves the
    /// sending state in one step.
    /// </summary>
    public bool IsSending => ServerResultId is null;

    /// <summary>들을 수 있어요 — 기기에 음원이 있거나 서버에 음원이 있거나.</summary>
    public bool CanListen => LocalPath is not null || ServerHasAudio;
}
