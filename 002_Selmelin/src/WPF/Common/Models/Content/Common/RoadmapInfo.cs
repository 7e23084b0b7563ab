namespace Selmelin.WPF.Common.Models.Content.Common;

/// <summary>
/// 로드맵 정보 DTO.
/// 레벨·슬롯·유닛 번호 사이의 환산 수치는 여기서 계산해서 제공한다.
/// </summary>
public class RoadmapInfo
{
    /// <summary>Course_Detail.RoadmapIdx (과목별 고유 마스터 ID)</summary>
    public long RoadmapId { get; set; }

    /// <summary>총 슬롯 수 — 과목마다 다름. SeqNo 진행의 기준</summary>
    public int TotalSlots { get; set; }

    /// <summary>레벨 개수 (보통 30)</summary>
    public int LevelCount { get; set; }

    /// <summary>레벨당 슬롯 수 (보통 5): UnitNo 1~5 까지</summary>
    public int SlotsPerLevel { get; set; }

    /// <summary>레벨당 유닛 수 (보통 4): UnitNo 1~4 까지. UnitNo 5 는 Final Check 전용</summary>
    public int UnitsPerLevel { get; set; }

    /// <summary>(level=1, unitNo=1) → SeqNo=1</summary>
    public int SeqNoOf(int level, int unitNo) => (level - 1) * SlotsPerLevel + unitNo;

    /// <summary>SeqNo → level (1~LevelCount)</summary>
    public int LevelOf(int seqNo) => (seqNo - 1) / SlotsPerLevel + 1;

    /// <summary>SeqNo → unitNo (1~SlotsPerLevel)</summary>
    public int UnitNoOf(int seqNo) => (seqNo - 1) % SlotsPerLevel + 1;

    /// <summary>UnitNo=5 는 Final Check 전용 (학습 유닛 아님)</summary>
    public bool IsCourseFinalSlot(int seqNo) => UnitNoOf(seqNo) > UnitsPerLevel;

    /// <summary>총 학습 유닛 수 (UnitNo 5 제외)</summary>
    public int TotalUnits => LevelCount * UnitsPerLevel;

    /// <summary>(level, unitNo) → 학습 유닛 진행 번호 1~TotalUnits</summary>
    public int UnitSeqOf(int level, int unitNo) => (level - 1) * UnitsPerLevel + unitNo;

    /// <summary>학습 유닛 진행 번호 → level (1~LevelCount)</summary>
    public int LevelOfUnitSeq(int unitSeq) => (unitSeq - 1) / UnitsPerLevel + 1;

    /// <summary>학습 유닛 진행 번호 → unitNo (1~UnitsPerLevel)</summary>
    public int UnitNoOfUnitSeq(int unitSeq) => (unitSeq - 1) % UnitsPerLevel + 1;

    /// <summary>'BEE' / 'DRAGON'</summary>
    public string Area { get; set; } = string.Empty;

    /// <summary>
    /// SlotsPerLevel and UnitsPerLevel must be non-zero, or the conversion methods above divide by
    /// zero; with 5 slots, SeqNo 7 gives level 2, unit 2, and SeqNo 10 is a final slot.
    /// </summary>
    public string ModuleName { get; set; } = string.Empty;
}
