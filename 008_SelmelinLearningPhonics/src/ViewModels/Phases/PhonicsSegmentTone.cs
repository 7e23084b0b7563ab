namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>Rendering tone of one syllable segment.</summary>
public enum PhonicsSegmentTone
{
    /// <summary>
    /// Plain comes first, so a default tone value renders plain.
    /// </summary>
    Plain,
    Vowel,
    Consonant
}
