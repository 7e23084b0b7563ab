namespace Selmelin.Shared.Academy;

/// <summary>정답지의 문항 한 줄.</summary>
public sealed record HomeworkAnswerLine(int LineNo, string PromptText, string AnswerText);
