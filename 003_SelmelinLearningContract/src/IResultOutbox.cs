using System.Text.Json;

namespace Selmelin.Learning.Contract;

/// <summary>
/// 모듈의 "봉투 만들기" 명세 — 각 ResultOutbox 구현체가 아래 규약을 지킨다.
/// </summary>
public interface IResultOutbox
{
    /// <summary>봉투 모듈명 — "TEST.GRAMMAR", "SPELL.SYNTAX", "PHONICS", "PHONICSAPP".</summary>
    string Module { get; }

    /// <summary>전송 순서. 기본=0.</summary>
    int Order => 0;

    /// <summary>이번 회차에 보낼 편지 — pending 조회. 보낼 글이 없으면 빈 목록.</summary>
    Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round);

    /// <summary>전송한 글의 pending 비우기 + 응답에 답장이 있으면 그대로 기록.</summary>
    Task AcceptedAsync(ResultLetter letter, JsonElement reply);

    /// <summary>전송하지 못한 글 처리.</summary>
    Task RejectedAsync(ResultLetter letter);

    /// <summary>전송 못 한 첨부 부스러기. 기본=없음.</summary>
    Task<IReadOnlyList<LetterAttachment>> LeftoverAttachmentsAsync()
        => Task.FromResult<IReadOnlyList<LetterAttachment>>(Array.Empty<LetterAttachment>());
}

/// <summary>동기화 한 회차의 컨텍스트 — 지역 모듈의 TakeAsync 에 넘어간다.</summary>
/// <param name="Limit">이번 회차에 넣을 글 개수 제한.</param>
/// <param name="DeviceSweep"><c>false</c>=이번 학생의 글만, <c>true</c>=이 단말의 모든 학생 글.</param>
/// <param name="CurrentStudentId">지금 동기화 중인 학생.</param>
public sealed record SyncRound(int Limit, bool DeviceSweep, int CurrentStudentId);

/// <summary>빠진 보고 복구용 — 진행 중에서 읽어온 한 줄.</summary>
public readonly record struct IncompleteRow(long ResultId, int Inning, int LastStepNo);
