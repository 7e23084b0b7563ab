using System.Text.Json;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>
/// 교실영어 관리자 스팟체크 판정을 학생 PC에 가져온다.
/// /api/classroomspotcheck/pending 의 판정을 반영하고, 처리한 판정은
/// <c>/api/classroomspotcheck/ack</c>로 도장을 찍는다.
///
/// <para>SUCCESS가 아닌 판정은 상태를 건드리지 않고 도장만 찍는다. 선생님 로그가 이미 있는 문장도
/// <c>HasTeacherClassroomLog</c> 안전망으로 이중 반영을 막고 도장만 찍는다.</para>
/// </summary>
public sealed class ClassroomSpotcheckSync : IResultInbox
{
    private readonly IApiService _api;
    private readonly DataDatabaseService _dataDb;
    private readonly LogService _log;

    public string Name => "CLASSROOM_SPOTCHECK";

    public ClassroomSpotcheckSync(IApiService api, DataDatabaseService dataDb, LogService log)
    { _api = api; _dataDb = dataDb; _log = log; }

    private sealed class SpotcheckJudgment
    {
        public long SpotcheckId { get; set; }
        public int ExpressionId { get; set; }
        public string Verdict { get; set; } = "";
        public string AssignDate { get; set; } = "";
        public string JudgedAt { get; set; } = "";
    }

    /// <summary>성공 판정은 스팟 성공 수를 올리고 상태를 갱신한다. 오늘 START에서 이미 맞힌 문장
    /// (<c>REVIEW + IsCorrect + Source=PC + Inning=1</c>)은 복습 성공을 다시 적용하지 않고 졸업 여부만 확인한다.
    /// 반영된 판정이 있으면 true.</summary>
    public async Task<bool> PullAsync(int studentId)
    {
        try
        {
            var json = await _api.GetAsync($"/api/classroomspotcheck/pending/{studentId}");
            var rows = JsonSerializer.Deserialize<List<SpotcheckJudgment>>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            if (rows.Count == 0) return false;

            var statusMap = await _dataDb.GetClassroomStatusMapAsync(studentId);
            var session = await _dataDb.GetLatestClassroomSessionAsync(studentId);
            var ackIds = new List<long>();
            var changed = false;

            // 오늘 START에서 맞힌 문장 집합.
            var today = AppClock.Today;
            var reviewedTodayOk = new HashSet<int>();
            if (session.HasValue && session.Value.AssignDate == today)
            {
                var logs = await _dataDb.GetClassroomLogsAsync(studentId, session.Value.SessionNo);
                reviewedTodayOk = logs
                    .Where(l => l.Kind == "REVIEW" && l.IsCorrect && l.Source == "PC" && l.Inning == 1)
                    .Select(l => l.ExpressionId)
                    .ToHashSet();
            }

            foreach (var j in rows)
            {
                if (j.Verdict != "SUCCESS")
                {
                    // 실패·미도착 판정은 기존 상태를 건드리지 않는다 — 도장만 찍는다.
                    ackIds.Add(j.SpotcheckId);
                    continue;
                }

                // A success for an expression with no local status is acknowledged without
                // applying, so it does not stay pending.
                if (!statusMap.TryGetValue(j.ExpressionId, out var st)) { ackIds.Add(j.SpotcheckId); continue; }   // 로컬에 없는 표현(방어)

                // 안전망: 선생님 로그가 이미 있으면 다시 반영하지 않는다.
                if (await _dataDb.HasTeacherClassroomLogAsync(studentId, j.ExpressionId, j.JudgedAt))
                {
                    ackIds.Add(j.SpotcheckId);
                    continue;
                }

                // Without a session there is nowhere to attach the teacher log entry.
                var sessionNo = (session?.SessionNo) ?? 0;
                // This verdict is neither applied nor acknowledged, so the server keeps it pending
                // and a later pull retries it.
                if (sessionNo == 0) continue;   // 오늘 과제가 없으면 기록할 데가 없다 — 다음에 재시도

                // Every applied success raises the spot count, whatever the mode.
                st.SpotcheckSuccess++;
                // MAINTAIN only drops the queue position; an expression answered correctly in
                // today's first-inning PC review only checks graduation, so the same day's success
                // is not applied twice.
                if (st.Mode == "MAINTAIN") st.QueuePos = null;
                else if (!reviewedTodayOk.Contains(j.ExpressionId)) st.ApplyReviewSuccess(sessionNo);
                else st.GraduateIfEligible();   // 오늘 START에서 맞힌 문장은 복습 성공을 다시 적용하지 않는다
                st.LastUpdatedAt = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Status is written before the teacher log; the log is what
                // HasTeacherClassroomLogAsync finds next time.
                await _dataDb.UpdateClassroomStatusAsync(st);

                // 스팟체크 성공을 선생님 검토 로그로 남긴다.
                await _dataDb.InsertClassroomLogAsync(new ClassroomLogEntry
                {
                    StudentId = studentId,
                    ExpressionId = j.ExpressionId,
                    SessionNo = sessionNo,
                    Kind = "REVIEW",
                    IsCorrect = true,
                    Source = "TEACHER",
                    AudioPath = null,
                    AnsweredAt = j.JudgedAt,
                    Inning = 1
                });

                // Only a verdict that changed local state makes the method return true;
                // acknowledged-only verdicts do not.
                changed = true;
                ackIds.Add(j.SpotcheckId);
                _log.Info($"[스팟체크 반영] expr={j.ExpressionId} 성공 → 카운트 {st.Count}·스팟 {st.SpotcheckSuccess}"
                    + (st.Graduated ? " · 졸업" : ""));
            }

            // 처리한 판정에 도장을 찍어 다음 따라잡기가 다시 가져가지 않게 한다.
            if (ackIds.Count > 0)
            {
                // 도장이 실패하면 pending이 남아 다음 따라잡기가 재시도한다 — 경고를 남긴다.
                using var ackResp = await _api.PostRawAsync("/api/classroomspotcheck/ack",
                    new { studentId, spotcheckIds = ackIds });
                // A failed acknowledgement does not undo local changes; the teacher log stops
                // reapplying when the verdict comes back.
                if (!ackResp.IsSuccessStatusCode)
                    _log.Error($"[스팟체크 도장 실패] StudentId={studentId} HTTP {(int)ackResp.StatusCode} — 다음 따라잡기가 재시도", null);
            }
            return changed;
        }
        catch (Exception ex)   // 미니서버 미실행/네트워크 — 따라잡기를 건너뜀
        {
            // Any failure, including a bad response body, skips the whole pull and reports no
            // change.
            _log.Info("[스팟체크 반영] 따라잡기 건너뜀 (미니서버 없음?) — " + ex.Message);
            return false;
        }
    }
}
