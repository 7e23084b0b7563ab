/*
 * Immutable record of one tested word, its recognized answer and correctness.
 */
namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases;

/// <summary>
/// WrongWav and Source default to null when callers omit them.
/// </summary>
public sealed record VocaPhonicsTestResult(
	long WordId,
	string Word,
	string Meaning,
	bool IsCorrect,
	string Recognized,
	byte[]? WrongWav = null,
	string? Source = null);
