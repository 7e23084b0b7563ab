namespace Selmelin.Learning.Kit.Audio.Scoring;

/// <summary>말하기 한 문장의 판정 — 인식된 글, 일치율, 판정 출처, 뒤따르는 음소 채점.</summary>
public sealed class SpeechSentenceVerdict
{
    public bool IsCorrect { get; init; }

    /// <summary>일치율(0~100).</summary>
    public int Score { get; init; }

    public string Recognized { get; init; } = "";

    /// <summary><see cref="SpeechJudgeSource"/> 의 값.</summary>
    public string Source { get; init; } = "";

    /// <summary>음소 채점 — 채점기가 없거나 시도가 없으면 null 로 끝난다.</summary>
    public Task<ShadowVerdict?> Machine { get; init; } = Task.FromResult<ShadowVerdict?>(null);

    /// <summary>채점하지 못한 판정 — 자가 채점으로 넘어간다.</summary>
    public static SpeechSentenceVerdict Unjudged(string source) => new() { Source = source };
}

/// <summary>판정 출처 코드와 화면 꼬리표.</summary>
public static class SpeechJudgeSource
{
    public const string Whisper = "WHISPER";
    public const string NoAudio = "NO_AUDIO";
    public const string Error = "ERROR";

    public static string ToLabel(string? source) => source switch
    {
        Whisper => "음성 인식",
        NoAudio => "녹음 없음",
        Error => "채점 오류",
        null or "" => "판정 없음",
        _ => source,
    };
}

/// <summary>음소 채점기(그림자 채점)의 결과 — 기록에만 남고 판정을 바꾸지 않는다.</summary>
public sealed record ShadowVerdict(int Score, string Verdict, string RecognizerVersion, string Phoneme);

/// <summary>문장 판정의 기준 — 문장 전체를 따라 말하기, 또는 교실 표현 시험.</summary>
public enum SpeechGradeMode
{
    FullSentence,
    Classroom,
}
