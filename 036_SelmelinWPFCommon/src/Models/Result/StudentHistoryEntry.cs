using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Library;

namespace Selmelin.WPF.Common.Models.Result;

/// <summary>히스토리 카드 1건. 로컬 학습 기록과 서버 세션·테스트 기록을 하나의 형태로 합친다.</summary>
public class StudentHistoryEntry
{
    /// <summary>
    /// This can be a local PK or a server id, depending on where the card came from.
    /// </summary>
    public long ResultId { get; set; }

    public string ModuleName { get; set; } = "";   // 학습 엔진명 또는 테스트 모듈명

    public int UnitNo { get; set; }

    public int Inning { get; set; } = 1;           // 회차 — 같은 유닛의 반복 기록을 구분한다

    public int? Score { get; set; }

    public int TotalCount { get; set; }

    public int CorrectCount { get; set; }

    /// <summary>
    /// Day and TimeText are derived from this field. Both use its local wall-clock value as stored.
    /// </summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>추가 학습 여부 — 이미 기록된 유닛을 학생이 다시 한 세션. 카드 표시에만 쓴다.</summary>
    public bool IsExtra { get; set; }

    public DateTime Day => CompletedAt.Date;       // 날짜별 그룹 헤더용

    // ---- UI 표현 전용 파생 프로퍼티 ----

    public string CardTitle => ModuleName == "PHONICS_TEST" ? "PHONICS TEST"
        : ModuleName == "VOCAPHONICS" ? "WORD"
        : ModuleName == "MOCKTEST" ? "LIBRARY"
        : ModuleName;

    /// <summary>카드 아래 보조 라벨(엔진 표준 라벨을 그대로 쓴다).
    /// 파닉스 테스트는 카탈로그 라벨이 없으므로 명시 라벨을 둔다.</summary>
    public string HintText
    {
        get
        {
            // PHONICS_TEST has no catalog label, so it is handled before the lookup.
            if (ModuleName == "PHONICS_TEST")
                return "파닉스 파이널 테스트";
            var label = ModuleCatalog.Label(ModuleName);
            // If the lookup returns the raw name unchanged, that is taken to mean no label exists,
            // and the hint is hidden.
            return label == ModuleName ? "" : label;
        }
    }

    /// <summary>
    /// Aliased module names share a letter with their display module, matching CardTitle's renames.
    /// </summary>
    public string Letter => ModuleName switch
    {
        "PHONICS" or "PHONICS_TEST" => "P",
        "WORD" or "VOCAPHONICS" => "V",
        "GRAMMAR" => "G",
        "WRITING" => "W",
        "SYNTAX" => "X",
        "SPEAKING" => "S",
        "LISTENING" => "L",
        "READING" => "R",
        "LIBRARY" or "MOCKTEST" => "B",
        _ => "?",
    };

    /// <summary>카드의 단계 칩: 유닛 라벨 + 회차가 2 이상일 때만 " · n회차".</summary>
    public string UnitChipText
    {
        get
        {
            // The match is on the raw ModuleName, so MOCKTEST gets its own round label even though
            // its title shows LIBRARY.
            var baseLabel = ModuleName == "PHONICS_TEST" ? $"코스 {UnitNo}"
                : ModuleName == "LIBRARY" ? LibraryBookIds.LabelOf(UnitNo)   // 유닛번호를 책 번호로 해석한 책 라벨
                : ModuleName == "MOCKTEST" ? $"제 {UnitNo} 회"
                : $"UNIT {UnitNo}";
            // A first attempt (Inning 1 or lower) shows no suffix. Example: UNIT 4 with Inning 3
            // gives "UNIT 4 · 3회차".
            return Inning >= 2 ? $"{baseLabel} · {Inning}회차" : baseLabel;
        }
    }

    /// <summary>
    /// Patterns are checked in order. 80 and above is PASS, 60–79 is WARN, null is NONE, and
    /// anything else, negatives included, is FAIL.
    /// </summary>
    public string ScoreTier => Score switch { >= 80 => "PASS", >= 60 => "WARN", null => "NONE", _ => "FAIL" };

    public string ScoreText => Score?.ToString() ?? "-";

    public string TimeText => CompletedAt.ToString("HH:mm");

    // 문항 단위(정답/전체) 라벨 — 전체 문항 수가 0이면 숨김(공백)
    public string CountText => TotalCount > 0 ? $"{CorrectCount}/{TotalCount}" : "";
}
