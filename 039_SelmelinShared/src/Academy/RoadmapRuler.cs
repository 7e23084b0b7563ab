namespace Selmelin.Shared.Academy;

/// <summary>로드맵 칸 번호와 레벨 — 레벨마다 칸 다섯 개((level=1, unit=1) → 1).</summary>
public static partial class RoadmapRuler
{
    public const int SlotsPerLevel = 5;

    /// <summary>그 레벨의 첫 칸 번호.</summary>
    public static int FirstNoOf(int level) => level <= 0 ? 0 : (level - 1) * SlotsPerLevel + 1;

    /// <summary>칸 번호의 레벨. 칸이 없으면(0 이하) 0.</summary>
    public static int LevelOf(string module, int roadmapNo) => roadmapNo <= 0 ? 0 : (roadmapNo - 1) / SlotsPerLevel + 1;
}
