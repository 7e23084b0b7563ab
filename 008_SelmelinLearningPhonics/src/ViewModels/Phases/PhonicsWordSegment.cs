using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 단어 한 조각 — 음소 종류(<see cref="Tone"/>)가 Plain 이 아니면(<see cref="IsRed"/>) 빨갛게 그려진다.
/// 음소 종류는 <see cref="ToneOf"/> 가 정한다.
/// </summary>
public class PhonicsWordSegment
{
    /// <summary>조각의 글자.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>조각의 음소 종류.</summary>
    public PhonicsSegmentTone Tone { get; set; }

    /// <summary>빨갛게 그릴 조각이면 true.</summary>
    public bool IsRed => Tone != PhonicsSegmentTone.Plain;

    /// <summary>
    /// 조각에 모음 글자(qu 의 u 는 빼고)가 있으면 모음. 없고 y 가 있으면 단어 처음의 y 는 자음, 그 밖의 y 는 모음이다.
    /// y 가 없거나 단어 안 위치(<paramref name="indexInWord"/>)를 모르면 자음.
    /// </summary>
    public static PhonicsSegmentTone ToneOf(string? red, int indexInWord = -1)
    {
        // A null segment is treated as empty, which makes it a consonant.
        var s = (red ?? "").Trim().ToLowerInvariant();
        // "qu" is removed first, so "qu" alone is a consonant, while "quee" is still a vowel
        // through "ee".
        if (s.Replace("qu", "").Any(c => "aeiou".Contains(c)))
            return PhonicsSegmentTone.Vowel;

        int y = s.IndexOf('y');
        if (y < 0 || indexInWord < 0)
            return PhonicsSegmentTone.Consonant;

        // A sum of zero means the y is the word's first letter. "y" at offset 0 is a consonant,
        // and "y" at offset 1, as in "m-y", is a vowel.
        return indexInWord + y == 0
            ? PhonicsSegmentTone.Consonant
            : PhonicsSegmentTone.Vowel;
    }
}

/// <summary>
/// 단어 한 조각의 음소 종류.
/// </summary>
public enum PhonicsSegmentTone
{
    Plain,
    Consonant,
    Vowel,
}
