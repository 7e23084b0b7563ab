using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.History.ViewModels;

// 탭 한 칸
public class HistoryMenuItem
{
  public string Key { get; init; } = "";
  public string Label { get; init; } = "";
  public string Badge { get; init; } = "";

  /// <summary>배지 색 계열: 없음 / accent(다홍) / ok(풀) / gold</summary>
  public string Tone { get; init; } = "";

  /// <summary>아이콘 키 — 항목마다 따로 있다.</summary>
  public string IconKey { get; init; } = "";

  public bool IsOn { get; init; }
}

// 달력 한 칸
public class HistoryDayCell : BaseViewModel
{
  public DateTime Date { get; set; }
  public bool IsInMonth { get; set; }
  public bool IsToday { get; set; }
  public bool IsFuture { get; set; }
  public int Count { get; set; }

  // 이번 달 밖의 칸은 비운 채 둔다
  public string DayText => IsInMonth ? Date.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";

  public bool HasStudy => Count > 0;
  public string CountText => $"{Count}회";

  /// <summary>피커에서만 — 미래 날짜는 고를 수 없다</summary>
  public bool CanPick => IsInMonth && !IsFuture;

  public List<HistoryDot> Dots { get; set; } = new();

  // 시험지 상태: "" 없음 / open 열림 / lock 잠김 / past 지남
  public string PaperState { get; set; } = "";

  // 그 날짜의 응시 건수
  public int PaperCount { get; set; }

  /// <summary>
  /// Any state other than open, lock or past shows no text, yet HasPaper is still true for it.
  /// </summary>
  public string PaperText => PaperState switch
  {
    "open" => "열림",
    "lock" => "잠김",
    "past" => "지남",
    _ => "",
  };

  public bool HasPaper => PaperState.Length > 0;

  // IsSelected는 MonthGrid의 테두리 트리거가 읽는다 — 셀 자신의 값이 바뀔 때에만 알림
  private bool _isSelected;
  public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}

// 달력 아래 점 하나
public record HistoryDot(Brush Fill);

/// <summary>학생 모드 과제 답안지 한 줄</summary>
public class HomeworkSheetRow
{
  public HomeworkSheetRow(HomeworkAnswerSheet s, bool isOpen)
  {
    Label = s.Label;
    Sub = SubOf(s);
    IsOpen = isOpen;
  }

  public string Label { get; }
  public string Sub { get; }
  public bool IsOpen { get; }

  public string StateText => IsOpen ? "열림" : "잠김";

  // 과목·Unit N·N문항 — 차례대로 있는 것만 잇는다
  internal static string SubOf(HomeworkAnswerSheet s) => string.Join(" · ",
    new[] { s.Course, s.UnitNo > 0 ? $"Unit {s.UnitNo}" : "", s.ItemCount > 0 ? $"{s.ItemCount}문항" : "" }
      .Where(x => x.Length > 0));
}

/// <summary>열린 답안지 탭 하나 — 켜짐 여부는 IsOn</summary>
public class HomeworkAnswerTab : BaseViewModel
{
  private bool _isOn;
  public HomeworkAnswerTab(HomeworkAnswerSheet s)
  {
    Sheet = s;
    Label = s.Label;
    // When SubOf is empty the title still ends with the " · " separator.
    Title = s.Label + " · " + HomeworkSheetRow.SubOf(s);
  }
  public HomeworkAnswerSheet Sheet { get; }
  public string Label { get; }
  public string Title { get; }

  public bool IsOn { get => _isOn; set => SetProperty(ref _isOn, value); }
}

/// <summary>답지 몸통의 줄 하나 — 문제와 정답을 한 줄에 붙인다</summary>
public record HomeworkAnswerRow(string NoText, string PromptText, string AnswerText)
{
  /// <summary>
  /// The line number is formatted with InvariantCulture so it never picks up local digit
  /// formatting.
  /// </summary>
  public HomeworkAnswerRow(HomeworkAnswerLine l)
    : this(l.LineNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
        l.PromptText, l.AnswerText)
  { }
}

// 하단 범례 한 줄
public record HistoryLegendItem(string Name, Brush Fill);

// 학습 기록 목록의 한 줄
public class HistoryRow
{
  public HistoryRow(Selmelin.WPF.Common.Models.Result.StudentHistoryEntry e)
  {
    AreaName = LearningHistoryViewModel.AreaName(e);
    AreaBrush = Selmelin.Learning.Kit.Resources.AreaColors.Brush(e.ModuleName, null);
    UnitText = e.UnitChipText;
    TimeText = e.TimeText;
    DateText = Selmelin.Learning.Kit.Resources.BoardFormat.RowDate(e.CompletedAt);
    // With zero total items the correct/total text stays empty, so HasCorrect is false.
    CorrectText = e.TotalCount > 0 ? $"{e.CorrectCount} / {e.TotalCount}" : "";
    // A missing score shows "-" with no unit. ScoreTone receives the null as well.
    ScoreText = e.Score?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";
    ScoreUnit = e.Score is null ? "" : "점";
    ScoreTone = LearningHistoryViewModel.ToneOf(e.Score);
    IsExtra = e.IsExtra;
  }

  public bool IsExtra { get; }
  public string AreaName { get; }
  public Brush AreaBrush { get; }
  public string UnitText { get; }
  public string TimeText { get; }
  public string DateText { get; }
  public string CorrectText { get; }
  public bool HasCorrect => CorrectText.Length > 0;
  public string ScoreText { get; }
  public string ScoreUnit { get; }
  public string ScoreTone { get; } // 점수 열 색
}

// 최근 N개월 그래프의 막대 하나
public class HistoryMonthRow : BaseViewModel
{
  private bool _isPicked;

  public HistoryMonthRow(int ym, int count, string avgText, double share)
  {
    Ym = ym;
    Count = count;
    AvgText = avgText;
    // 막대는 최소 폭을 둔다 — count 0은 자리(RestStar)만 둔다
    share = count > 0 ? Math.Max(0.04, share) : 0;
    BarStar = new GridLength(share, GridUnitType.Star);
    // RestStar is always 1 minus the clamped share, so bar and rest sum to one star. A share above
    // 1 makes it negative, so callers must pass share in 0..1. For example, share 0.01 with count
    // 3 becomes bar 0.04 and rest 0.96.
    RestStar = new GridLength(1 - share, GridUnitType.Star);
  }

  public int Ym { get; }
  public int Count { get; }
  /// <summary>
  /// Ym packs year and month as yyyymm, so 202403 reads as year 2024, month 3.
  /// </summary>
  public string Title => $"{Ym / 100}년 {Ym % 100}월";
  public string CountText => $"{Count}회";
  public string AvgText { get; }
  public string AvgLine => "평균 " + AvgText;
  public GridLength BarStar { get; }
  public GridLength RestStar { get; }

  // 선택 표시
  public bool IsPicked { get => _isPicked; set => SetProperty(ref _isPicked, value); }
}

// 영역별 성과의 막대 하나 — 값은 소스가 계산, 배치·크기·색은 XAML
public class HistoryAreaRow
{
  public const int Shades = 6;

  public const double SplitTrack = 1000;
  public const double MinSplit = 8;

  // 막대 그림부 높이
  public const double PlotHeight = 380;

  // 영역별 성과 그림부 폭
  public const double ChartWidth = 1184;

  /// <summary>
  /// Returns slot width, bar width, score font size and name font size, in that order.
  /// </summary>
  public static (double, double, double, double) LayoutFor(int count)
  {
    // Fewer than 6 bars get fixed slots, 232 for 1–2 and 196 for 3–5. From 6 up the 1184 width is
    // split and floored, so 7 bars get 169 each. Count 0 is never reached in this branch.
    var width = count < 6 ? (count >= 3 ? 196 : 232) : Math.Floor(ChartWidth / count);
    var barWidth = count >= 8 ? 60 : (count >= 6 ? 68 : (count >= 3 ? 84 : 100));
    var scoreSize = count >= 8 ? 40 : (count >= 6 ? 44 : 48);
    var nameSize = count >= 8 ? 15 : 16;
    return (width, barWidth, scoreSize, nameSize);
  }

  public double SlotWidth { get; init; }
  public double BarWidth { get; init; }
  public double ScoreSize { get; init; }
  public double NameSize { get; init; }

  public string AreaName { get; init; } = "";
  public string LastText { get; init; } = "";
  public Brush AreaBrush { get; init; }
  public int Count { get; init; }

  public int? Average { get; init; }
  public int? Best { get; init; }

  public Brush SplitFill { get; init; }
  public double SplitWidth { get; init; }

  public string CountText => $"{Count}회";
  public string AvgText => Average is int a ? $"{a}점" : "-";
  public string BestText => Best is int b ? $"{b}점" : "-";
  public string ScoreTone => LearningHistoryViewModel.ToneOf(Average);

  // 막대 안 숫자
  public string AvgNumber => Average is int a ? $"{a}" : "-";
  public bool HasAverage => Average is not null;

  // 그림부 높이에 맞춘 평균 막대 높이
  public double BarHeight => PlotHeight * Math.Clamp(Average ?? 0, 0, 100) / 100.0;

  // 최고치 표시 — 평균보다 높을 때만
  public bool ShowBest => Best is int b && Average is int a && b > a;
  /// <summary>
  /// The marker sits at the Best height less 3 units, never below 0. For example, Best 80 gives 380
  /// × 0.8 − 3 = 301.
  /// </summary>
  public Thickness BestMargin => new(0, 0, 0, Math.Max(0, PlotHeight * Math.Clamp(Best ?? 0, 0, 100) / 100.0 - 3));
}
