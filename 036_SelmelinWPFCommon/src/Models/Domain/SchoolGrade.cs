using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>학교 학년 산정 — 입학년도로 파생한다.
/// 학년도 = 현재년 − (3월 전이면 1) 이고 학년 = 학년도 − 입학년도 + 1, 1~12 밖의 값(입학 전·졸업 초과)은 미산정(0). 등급 라벨은 "초1~초6 / 중1~중3 / 고1~고3".</summary>
public static class SchoolGrade
{
    /// <summary>순번(1~12) ↔ 등급 라벨 — 인덱스 0~11</summary>
    public static readonly IReadOnlyList<string> Labels =
        ["초1", "초2", "초3", "초4", "초5", "초6", "중1", "중2", "중3", "고1", "고2", "고3"];

    /// <summary>
    /// Grade numbers are 1-based, and Labels is indexed gradeNo - 1.
    /// </summary>
    public const int MinGradeNo = 1;
    public const int MaxGradeNo = 12;

    /// <summary>학년도(년) — 3월 전이면 작년, 아니면 올해</summary>
    public static int AcademicYearOf(DateTime date) => date.Month < 3 ? date.Year - 1 : date.Year;

    /// <summary>순번 산정 — 입학년도가 미상(0) 이거나 1~12 밖이면 0</summary>
    public static int GradeNoOf(int schoolEntryYear, DateTime? asOf = null)
    {
        // 0 or a negative value means the entry year is unknown, so no grade is derived.
        if (schoolEntryYear <= 0) return 0;
        // Example: entry year 2018 on 2025-02-10 gives academic year 2024, so grade 7 (중1). From
        // 2025-03-01 it gives grade 8.
        var gradeNo = AcademicYearOf(asOf ?? AppClock.TodayDate) - schoolEntryYear + 1;
        return gradeNo is < MinGradeNo or > MaxGradeNo ? 0 : gradeNo;
    }

    /// <summary>순번 → 등급 라벨 — 밖이면 빈 문자열</summary>
    public static string LabelOf(int gradeNo)
        => gradeNo is < MinGradeNo or > MaxGradeNo ? string.Empty : Labels[gradeNo - 1];

    /// <summary>입학년도 → 등급 라벨 단축(미상·1~12 밖 → 빈 문자열)</summary>
    public static string LabelOfEntryYear(int schoolEntryYear, DateTime? asOf = null)
        => LabelOf(GradeNoOf(schoolEntryYear, asOf));

    /// <summary>순번 → 입학년도 역산</summary>
    public static int EntryYearOf(int gradeNo, DateTime? asOf = null)
    {
        // The result inverts GradeNoOf for the same asOf. Grade 1 in academic year 2024 gives
        // entry year 2024.
        if (gradeNo is < MinGradeNo or > MaxGradeNo) return 0;
        return AcademicYearOf(asOf ?? AppClock.TodayDate) - gradeNo + 1;
    }

    /// <summary>등급 라벨 → 순번(미상이면 0)</summary>
    public static int GradeNoOfLabel(string? label)
    {
        // Whitespace is trimmed before comparing, but the match is exact otherwise, so "초 4" is
        // unknown.
        if (string.IsNullOrWhiteSpace(label)) return 0;
        for (var i = 0; i < Labels.Count; i++)
            if (Labels[i] == label.Trim()) return i + 1;
        return 0;
    }

    /// <summary>초등(순번 1~6 = 초1~초6) 여부</summary>
    public static bool IsElementary(int gradeNo) => gradeNo is >= 1 and <= 6;

    /// <summary>학년 라벨("초4"형)을 레벨테스트 대역 표기("초등 3~4학년"형)로 매핑한다. 빈 값은 빈 문자열,
    /// 형식을 알 수 없는 값은 원문(공백 제거)을 그대로 돌려준다.</summary>
    public static string LevelTestBandOf(string? grade)
    {
        if (string.IsNullOrWhiteSpace(grade)) return string.Empty;
        var gradeNo = GradeNoOfLabel(grade);
        // The text is returned as-is rather than empty, so callers can still display free-form
        // grades.
        if (gradeNo == 0) return grade.Trim();    // 형식 미상 — 원문 보존
        // Grade numbers 9–12 (중3 through 고3) all fall into the last band.
        return gradeNo switch
        {
            1 or 2 => BandElem12,
            3 or 4 => BandElem34,
            5 or 6 => BandElem56,
            7 => BandMid1,
            8 => BandMid2,
            _ => BandMid3Plus,
        };
    }

    /// <summary>레벨테스트 대역이 중학 이상인지 판정</summary>
    public static bool IsMiddleOrAbove(string? grade)
    {
        var band = LevelTestBandOf(grade);
        // Relies on every elementary band constant starting with "초등". Free-form text that does
        // not start with it counts as middle school or above.
        return band.Length > 0 && !band.StartsWith("초등");
    }

    // 레벨테스트 대역 상수
    public const string BandElem12 = "초등 1~2학년";
    public const string BandElem34 = "초등 3~4학년";
    public const string BandElem56 = "초등 5~6학년";
    public const string BandMid1 = "중1";
    public const string BandMid2 = "중2";
    public const string BandMid3Plus = "중3 이상";

    /// <summary>진급일(3월 1일) 기준 라벨 변천 — "초5 → 초6". 진급일 기준 산정이 불가하면 빈 문자열,
    /// 전날 순번이 없으면 진급일 라벨만 돌려준다.</summary>
    public static string PromotionLabel(int schoolEntryYear, DateTime marchFirst)
    {
        // Compares the grade on the promotion day with the day before. Example: entry year 2019
        // and 2025-03-01 gives "초6 → 중1".
        var currentGradeNo = GradeNoOf(schoolEntryYear, marchFirst);
        var priorGradeNo = GradeNoOf(schoolEntryYear, marchFirst.AddDays(-1));
        if (currentGradeNo == 0) return string.Empty;                                    // 산정 불가(순번 밖)
        // The prior day is empty only for a first-year student, who had no grade before entering.
        if (priorGradeNo != 0) return LabelOf(priorGradeNo) + " → " + LabelOf(currentGradeNo);
        return LabelOf(currentGradeNo);                                                      // 전날 순번 없음
    }
}
