namespace Selmelin.Shared.Academy;

/// <summary>숙제 출력물 한 장과 그 정답 줄들.</summary>
public sealed record HomeworkAnswerSheet(string Label, string Course, int UnitNo, int ItemCount, IReadOnlyList<HomeworkAnswerLine> Lines);
