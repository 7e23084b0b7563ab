namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>문장 한 칸 — 영어 덩어리와 그 자리의 한국어 뜻.</summary>
/// <param name="Eng">영어 덩어리(원문에서 끊은 칸).</param>
/// <param name="Kor">정답 한국어 — 짧은 뜻.</param>
/// <param name="SlashAfter">"/" 꺾어 읽기 표시 위치면 참.</param>
public sealed record LibraryTranslateModelCut(string Eng, string Kor, bool SlashAfter);
