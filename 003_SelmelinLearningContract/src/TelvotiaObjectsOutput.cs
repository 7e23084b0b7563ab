/*
 * Declares the shared contract for a learning module: records that carry a result letter and a
 * score reply, and interfaces for the host, the result store, login and screen lookup.
 * ILearningHost extends IScoringHost, which extends IStudentHost, so a learning host also exposes
 * student identity, navigation and score waiting. Only ScoreReply contains logic; everything else
 * is data shape or member signatures whose behaviour lives in implementers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selmelin.Learning.Contract;

/// <summary>
/// Optional members have defaults, so a letter built with only the required Module, Key, Route and
/// Body still demands a success flag, counts one row, and has no attachments, table or note.
/// </summary>
public sealed record ResultLetter
{
    public required string Module { get; init; }
    public required string Key { get; init; }
    public int StudentId { get; init; }
    public ResultLetterHead? Head { get; init; }
    public required string Route { get; init; }
    public required object Body { get; init; }
    public LetterAttachment? File { get; init; }
    public IReadOnlyList<LetterAttachment> Attachments { get; init; } = [];
    public bool RequireSuccessFlag { get; init; } = true;
    public string Table { get; init; } = "";
    public int RowCount { get; init; } = 1;
    public string Note { get; init; } = "";
    public object? Tag { get; init; }
}

public sealed record LetterAttachment(
    string Path,
    string Route,
    IReadOnlyDictionary<string, string> Fields,
    string What);

public sealed record ScoreReply(int AwardedPoints, IReadOnlyDictionary<string, int> Extras)
{
    /// <summary>
    /// Every reply made through Points shares this one empty dictionary instead of allocating its
    /// own.
    /// </summary>
    static readonly IReadOnlyDictionary<string, int> Empty = new Dictionary<string, int>();
    public const string PlayedTodayKey = "played_today";
    public const string DailyCapKey = "daily_cap";
    /// <summary>
    /// Returns null rather than throwing when the key is absent; for example, Extra(DailyCapKey) on
    /// a reply from Points(5) gives null.
    /// </summary>
    public int? Extra(string key) => Extras.TryGetValue(key, out var v) ? v : null;

    public static ScoreReply Points(int awardedPoints) => new(awardedPoints, Empty);
}

public interface IGuestHost
{
    Task SyncNowAsync();
    Task ReturnToEntranceAsync();
}

public interface ILearningHost : IScoringHost
{
    LearningTicket Ticket { get; }
    Task<LearningTicket> StartAsync(IResultStore store, LearningSlot slot);
    Task<long> EnsureRowAsync();
    void StepShown(string stepCode);
    void StepLeft();
    Task StepDoneAsync(int stepNo, int? stepScore = null);
    Task<long> CompleteAsync(ResultBody body, bool deferSync = false);
    Task GoPointsAsync(long resultId);
    Task<int> WaitAwardAsync(long resultId);
    void SetLearning(bool on);
    void SetHeaderContext(string courseName, string unitName);
}

public interface ILoginGate
{
    Task<string> FirstScreenKeyAsync(int studentId);
}

public interface ILoginScene
{
    string Change(DateTime now);
}

/// <summary>
/// Rows are identified by the long result id that StartRowAsync returns and that the later row
/// methods take as their first argument.
/// </summary>
public interface IResultStore
{
    string Module { get; }
    Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo);
    Task<int> MaxCompletedInningAsync(int studentId, int unitNo);
    Task<long> StartRowAsync(int studentId, int unitNo, int inning);
    /// <summary>
    /// Returns a named tuple of inning and journey number for the given result row and student.
    /// </summary>
    Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId);
    Task PrepareResumeAsync(long resultId, int lastStepNo);
    Task MarkStepAsync(long resultId, int stepNo);
    Task CompleteAsync(long resultId, int durationSec, ResultBody body);
    Task<string> ResultUidAsync(long resultId);
}

public interface IScoringHost : IStudentHost
{
    Task SyncNowAsync();
    Task<ScoreReply> WaitReplyAsync(string module, string resultKey);
}

public interface IScreenDictionary
{
    IReadOnlyList<string> Sources { get; }
}

public interface IScreenEntry
{
    IReadOnlyList<string> Keys { get; }
    Task<object> OpenAsync(string key, ScreenRequest request);
}

public interface IStudentHost
{
    int StudentId { get; }
    string StudentName { get; }
    Task GoDashboardAsync();
    Task LogoutAsync();
}
