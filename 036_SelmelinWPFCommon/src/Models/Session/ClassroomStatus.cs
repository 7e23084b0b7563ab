namespace Selmelin.WPF.Common.Models.Session;

/// <summary>말하기 탭 교실 모드의 표현별 복습 진행 상태.
/// Android <c>ClassroomStatusEntity</c>의 C# 포팅이며, 간격·승급·큐/쿨다운 규칙도 그대로 포팅한다.
/// 다음 복습 세션은 항상 절대 세션 번호로 저장한다.</summary>
public class ClassroomStatus
{
    /// <summary>성공 복습 시 다음 간격(세션 수) 배열 — 인덱스는 현재 <see cref="Count"/>로 조회(마지막 원소 상한).</summary>
    public static readonly int[] ReviewIntervals = [1, 2, 3, 5, 8, 13, 21];

    /// <summary>로컬 레코드 PK.</summary>
    public long StatusId { get; set; }

    public int StudentId { get; set; }

    public int ExpressionId { get; set; }

    /// <summary>단계 1~7.</summary>
    public int Count { get; set; }

    public int SpotcheckSuccess { get; set; }

    /// <summary>교실 졸업 여부 — 유지 편입 대상(복습 종료 아님). <see cref="Mode"/>="MAINTAIN".</summary>
    public bool Graduated { get; set; }

    /// <summary>다음 복습 세션 번호(절대값).</summary>
    public int NextDueSession { get; set; }

    /// <summary>차수 번호(단조 증가).</summary>
    public int CycleNo { get; set; }

    /// <summary>큐 포지션 — 유지 보충 정렬 기준(전멸 시 쿨다운만큼 뒤로 밀림). null=미배치.</summary>
    public int? QueuePos { get; set; }

    /// <summary>차수 실패(전멸) 표시.</summary>
    public bool CycleFailed { get; set; }

    public string AcquiredDate { get; set; } = "";

    /// <summary>모드 문자열 — "ACQUIRE" 또는 "MAINTAIN".</summary>
    public string Mode { get; set; } = "ACQUIRE";

    public string CreatedAt { get; set; } = "";

    public string LastUpdatedAt { get; set; }

    /// <summary>성공 복습 반영: 단계 +1, 졸업 조건을 채우면 졸업, 아니면 다음 간격 뒤로 예약한다.
    /// 세션 번호는 절대값으로 누적된다.</summary>
    public void ApplyReviewSuccess(int sessionNo)
    {
        // Count must rise before the graduation check, because GraduateIfEligible tests Count >=
        // 7.
        Count += 1;
        if (!GraduateIfEligible())
        {
            // The index is the already-incremented Count, clamped to the last slot. Example: Count
            // 0→1 at session 10 gives 10 + ReviewIntervals[1] = 12. Count 7 or more always uses
            // 21.
            NextDueSession = sessionNo + ReviewIntervals[Math.Min(Count, ReviewIntervals.Length - 1)];
        }
    }

    /// <summary>복습 실패 반영: 다음 세션부터 다시.</summary>
    public void ApplyReviewFail(int sessionNo)
    {
        // On failure Count is kept, so only the due session moves.
        NextDueSession = sessionNo + 1;
    }

    /// <summary>유지 차수 전멸 — 쿨다운: 차수 실패 표시 후 남은 최소 큐 포지션에서 3세션분 뒤로 밀어 재편입을 늦춘다.</summary>
    public void ApplyMaintainFail(int minRemainQueuePos, int perSession)
    {
        // QueuePos is derived from the lowest position still queued, not from this item's own
        // position. Example: min 40, perSession 5 gives 55.
        CycleFailed = true;
        QueuePos = minRemainQueuePos + perSession * 3;
    }

    /// <summary>세션 출제 대상 선별 — 습득: 기한이 된 표현을 다음 세션·DailyOrder 순으로,
    /// 유지 모드면 남은 자리를 큐 포지션 순의 유지 표현으로 보충한다.</summary>
    /// <param name="all">모든 교실 표현 상태(집합은 호출부 제공).</param>
    /// <param name="sessionNo">오늘 세션 번호.</param>
    /// <param name="reviewedToday">오늘 이미 출제된 표현 ID 집합(당일 중복 차단).</param>
    /// <param name="orderNoOf">ExpressionId → DailyOrder(배정 없으면 null).</param>
    /// <param name="acquireCap">일일 습득 상한.</param>
    /// <param name="maintainCap">일일 유지 상한.</param>
    /// <returns>오늘 출제 대상 상태 목록.</returns>
    public static List<ClassroomStatus> PickDue(IEnumerable<ClassroomStatus> all, int sessionNo, ISet<int> reviewedToday,
        Func<int, int?> orderNoOf, bool isMaintain, int acquireCap, int maintainCap)
    {
        // The input is materialised once, because it is filtered twice below.
        var list = all.ToList();

        // 습득 대상 — ACQUIRE, 미졸업, 기한 도래, 오늘 미출제, DailyOrder 배정
        var acquire = list
            .Where(s => s.Mode == "ACQUIRE" && !s.Graduated && s.NextDueSession <= sessionNo
                        && !reviewedToday.Contains(s.ExpressionId) && orderNoOf(s.ExpressionId) is not null)
            .OrderBy(s => s.NextDueSession)
            .ThenBy(s => orderNoOf(s.ExpressionId))
            .ToList();

        // In acquire-only mode the cap counts items already shown today. Example: cap 5 with 2
        // reviewed leaves 3. The result is never negative.
        if (!isMaintain)
        {
            return acquire.Take(Math.Max(0, acquireCap - reviewedToday.Count)).ToList();
        }

        // 유지 모드 — 습득 대상을 먼저 채우고 남은 자리를 유지 표현으로 보충
        int room = Math.Max(0, maintainCap - reviewedToday.Count);
        // Acquire items always take priority over maintain items within the shared room.
        var out_ = acquire.Take(room).ToList();

        // Maintain items only fill the remaining room. Items with a null QueuePos (just graduated)
        // are skipped.
        if (out_.Count < room)
        {
            var supp = list
                .Where(s => s.Mode == "MAINTAIN" && s.QueuePos is not null && !reviewedToday.Contains(s.ExpressionId)
                            && orderNoOf(s.ExpressionId) is not null)
                .OrderBy(s => s.QueuePos)
                .Take(room - out_.Count)
                .ToList();
            out_.AddRange(supp);
        }
        return out_;
    }

    /// <summary>승급 판정 — 스팟체크 성공 2회 이상(<c>SpotcheckSuccess</c> ≥ 2)이고 7단계 도달(<c>Count</c> ≥ 7)이면 졸업.
    /// 졸업 시 유지(MAINTAIN) 모드로 바꾸고 큐 포지션을 비운다.</summary>
    public bool GraduateIfEligible()
    {
        // Both thresholds are required. Reaching step 7 without two spot-check successes keeps the
        // item in ACQUIRE.
        if (Count >= 7 && SpotcheckSuccess >= 2)
        {
            Graduated = true;
            Mode = "MAINTAIN";   // 졸업=유지 편입
            // Clearing QueuePos keeps the newly graduated item out of PickDue's maintain fill
            // until a position is assigned.
            QueuePos = null;
            return true;
        }

        return false;
    }
}
