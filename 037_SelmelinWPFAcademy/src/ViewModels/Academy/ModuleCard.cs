/*
 * Plain data for one dashboard module card. It has shared fields for name, unit, availability and
 * today's score, plus counts that only the word and speaking modules fill.
 */
using Selmelin.WPF.Common.Models.Domain;

namespace Selmelin.WPF.Academy.ViewModels.Academy;

/// <summary>대시보드의 모듈 카드 한 장.</summary>
public class ModuleCard
{
    public string ModuleName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int CurrentUnit { get; set; }
    public StudyAvailability Availability { get; set; }
    public int? TodayScore { get; set; }

    // WORD
    public int NewWordCount { get; set; }
    public int ReviewWordCount { get; set; }
    public int CurrentWordNo { get; set; }

    // SPEAKING
    public int EmeraldCount { get; set; }
    public int GreenCount { get; set; }
}
