namespace Selmelin.Shared.Academy;

/// <summary>한 학생의 한 달 숙제 출력물 정답. Month는 yyyy-MM, Today는 서버가 본 오늘(yyyy-MM-dd).</summary>
public sealed record HomeworkAnswerMonth(int StudentId, string Month, string Today, IReadOnlyList<HomeworkAnswerDay> Days);
