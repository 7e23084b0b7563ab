namespace Selmelin.Shared.Academy;

/// <summary>숙제가 나간 하루(yyyy-MM-dd). IsOpen이면 정답을 볼 수 있고, DueDate는 모르면 null.</summary>
public sealed record HomeworkAnswerDay(string Date, bool IsOpen, string? DueDate, IReadOnlyList<HomeworkAnswerSheet> Sheets);
