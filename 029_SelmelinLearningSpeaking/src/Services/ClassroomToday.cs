/*
 * Works out today's Daily Practice state for a student. ReadAsync loads all expressions and the
 * student's status map, and treats every expression having a status as maintain mode. Only when
 * the latest session was assigned today does it read that session's logs and pick the due items.
 * NothingLeft and IsDone then combine into the done flag.
 */
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>
/// Status Speaking Daily Practice harian.
/// NEW dibatasi <see cref="NewPerSession"/> per sesi; REVIEW FSRS; inning 2 = maintain graduated.
/// </summary>
public static class ClassroomToday
{
    public const int NewPerSession = 2;

    /// <summary>Inning 1 (NEW + REVIEW) selesai dan tidak ada lagi yang bisa diulang?</summary>
    public static bool NothingLeft(int dueCount, bool isMaintain,
        IReadOnlyCollection<ClassroomLogEntry> todayLogs,
        IReadOnlyCollection<ClassroomExpression> expressions,
        IReadOnlyDictionary<int, ClassroomStatus> statusMap)
    {
        if (dueCount > 0) return false;
        if (isMaintain) return true;

        // Distinct makes an expression logged as NEW more than once count only once toward the
        // per-session quota.
        var newToday = todayLogs.Where(l => l.Kind == "NEW").Select(l => l.ExpressionId).Distinct().Count();
        var newLeft = expressions.Count(e => !statusMap.ContainsKey(e.ExpressionId));
        // The result is true when no new slot remains or no unstarted expression remains. With 1
        // new today and 5 left, Min(2-1, 5) is 1, so the result is false. With 2 new today it is
        // 0, so the result is true.
        return Math.Min(NewPerSession - newToday, newLeft) <= 0;
    }

    /// <summary>Banner "✅ selesai": ada inning 1, dan memang tidak ada lagi untuk diulang.</summary>
    public static bool IsDone(IReadOnlyCollection<ClassroomLogEntry> todayLogs, bool nothingLeft)
        => todayLogs.Any(l => l.Inning == 1) && nothingLeft;

    /// <summary>Baca state UI Daily Practice hari ini. Tanpa UI, gampang di-test.</summary>
    public static async Task<ClassroomTodayState> ReadAsync(
        DataDatabaseService dataDb, ContentDatabaseService contentDb,
        int studentId, int maxReview, int maintainPerSession)
    {
        var expressions = await contentDb.GetClassroomExpressionsAsync();
        var statusMap = await dataDb.GetClassroomStatusMapAsync(studentId);
        int total = expressions.Count;
        // total > 0 keeps empty content from counting as maintain, since 0 >= 0.
        bool isMaintain = total > 0 && statusMap.Count >= total;

        int count = isMaintain ? MaintainDone(statusMap) : statusMap.Count;

        var active = await dataDb.GetLatestClassroomSessionAsync(studentId);
        // With no session, or a session from another day, done is false and only progress is
        // returned.
        if (active is null || active.Value.AssignDate != AppClock.Today)
            return new ClassroomTodayState(false, count, total);

        var todayLogs = await dataDb.GetClassroomLogsAsync(studentId, active.Value.SessionNo);
        var byId = expressions.ToDictionary(e => e.ExpressionId);
        var doneReview = todayLogs.Where(l => l.Kind == "REVIEW").Select(l => l.ExpressionId).ToHashSet();
        var due = ClassroomStatus.PickDue(
            statusMap.Values, active.Value.SessionNo, doneReview,
            id => byId.TryGetValue(id, out var e) ? e.OrderNo : null,
            isMaintain, maxReview, maintainPerSession);

        bool done = IsDone(todayLogs, NothingLeft(due.Count, isMaintain, todayLogs, expressions, statusMap));
        return new ClassroomTodayState(done, count, total);
    }

    private static int MaintainDone(IReadOnlyDictionary<int, ClassroomStatus> statusMap)
    {
        // Picks the highest maintain cycle. DefaultIfEmpty(1) stops Max from throwing when there
        // are no MAINTAIN rows.
        var cycle = statusMap.Values.Where(x => x.Mode == "MAINTAIN").Select(x => x.CycleNo)
            .DefaultIfEmpty(1).Max();
        // Counts the rows in that cycle whose QueuePos is null.
        return statusMap.Values.Count(x => x.Mode == "MAINTAIN" && x.CycleNo == cycle && x.QueuePos is null);
    }
}
