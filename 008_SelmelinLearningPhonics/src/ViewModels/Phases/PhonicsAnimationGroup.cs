/*
 * Holds a piece of text together with a flag marking it as a vowel.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

public class PhonicsAnimationGroup
{
    public bool IsVowel { get; init; }
    public string Text { get; init; } = "";
}
