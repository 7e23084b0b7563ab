namespace Selmelin.WPF.Common.Models.Result;

/// <summary>패턴 말하기 한 문장의 결과. RecognizedText는 인식하지 못했으면 null.</summary>
public sealed record WritingPatternSpeakingResult(int Index, int PatternId, string? RecognizedText, bool IsCorrect);
