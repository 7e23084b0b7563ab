using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// The file name differs from this class name; the code only holds text and a vowel flag.
/// </summary>
public class PhonicsAnimationGroup
{
    public bool IsVowel { get; init; }
    public string Text { get; init; } = "";
}
