/*
 * Holds the in-memory state of one level-test attempt: the applicant's details and timestamps, the
 * start level, the final level reached in each of the word, grammar and reading phases, and the
 * answer log entries collected along the way. The word phase view model sets WordFinalLevel and
 * appends to Logs as it runs.
 */
using System.Collections.Generic;
using Selmelin.WPF.Common.Models.Log;

namespace Selmelin.Learning.LevelTest.Services;

/// <summary>레벨테스트 한 응시의 상태 — 응시 정보, 페이즈별 최종 레벨, 답 로그.</summary>
public class LevelTestSession
{
    public int StartLevel { get; set; }
    public long SubmissionId { get; set; }
    public int WordFinalLevel { get; set; }
    public int GrammarFinalLevel { get; set; }
    public int ReadingFinalLevel { get; set; }
    public string? CompletedAt { get; set; }
    public string AcademyCode { get; set; } = string.Empty;
    public string SubmissionCode { get; set; } = string.Empty;
    public string StudentName { get; set; } = string.Empty;
    public string Grade { get; set; } = string.Empty;
    public string StudyPeriod { get; set; } = string.Empty;
    public string SelfLevel { get; set; } = string.Empty;
    public string GrammarPeriod { get; set; } = string.Empty;
    public string PrevAcademy { get; set; } = string.Empty;
    public string PrevClass { get; set; } = string.Empty;
    public string FriendName { get; set; } = string.Empty;
    public string StartedAt { get; set; } = string.Empty;
    /// <summary>
    /// Get-only, so the list itself cannot be replaced, but entries are appended to it during the
    /// test.
    /// </summary>
    public List<LevelTestLogEntry> Logs { get; } = new();
}
