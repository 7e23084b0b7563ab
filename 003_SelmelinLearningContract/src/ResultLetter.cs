namespace Selmelin.Learning.Contract;

/// <seealso cref="IResultInbox"/>
/// <seealso cref="IResultOutbox"/>
/// <summary>
/// 모듈이 봉투와 함께 실어보낸 결과 한 건.
/// </summary>
public sealed record ResultLetter(
    string Module,
    long ResultId,
    int StudentId,
    string Payload,
    bool IsReview,
    string? KeyJson = null,
    string? Stage = null,
    string? ClientYmd = null,
    string? Finished = null,
    int DamageSeq = 0,
    string? CurrentYmd = null,
    string? EventId = null,
    bool FirstTryCorrect = false);
