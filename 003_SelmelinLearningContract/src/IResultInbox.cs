using System.Text.Json;

namespace Selmelin.Learning.Contract;

/// <summary>
/// 모듈의 "동기화 받기" 명세 — 각 ResultInbox 구현체가 지킨다.
/// 서버에서 가져와 지역 DB 에 반영한다.
/// </summary>
public interface IResultInbox
{
    /// <summary>진단 기록 이름.</summary>
    string Name { get; }

    /// <summary>서버에서 가져와 지역 DB 에 반영. 반영했으면 true.</summary>
    Task<bool> PullAsync(int studentId);

    // ───── 서버 푸시 채널 (기본 구현 제공, 기존 모듈 무중단) ─────
    /// <summary>푸시 봉투의 eventName (예: "TeacherReport"). 푸시 수신 불가 모듈은 null.</summary>
    string? PushEvent => null;

    /// <summary>푸시로 받은 payload 를 즉시 지역 DB 에 반영. 반영 시 true.
    /// 기본=반영 처리기 없음(false).</summary>
    Task<bool> ApplyPushedAsync(JsonElement payload) => Task.FromResult(false);
}
