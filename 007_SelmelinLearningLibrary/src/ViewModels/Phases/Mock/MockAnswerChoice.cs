namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>모의고사 단어가 쓰는 선지 — 학습자료실의 LibraryChoice 자리</summary>
public sealed record MockAnswerChoice(string Mark, string Text, bool IsAnswer, bool IsWrongMine);
