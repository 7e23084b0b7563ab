/*
 * Names narration audio by content: each line is trimmed and hashed into a file key. LinesOf lists
 * the distinct spoken lines of a script in first-seen order.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selmelin.Learning.Reading.Services;

/// <summary>구문 길잡이의 말은 문장마다 파일 하나로 둡니다.</summary>
public static class ReadingSyntaxNarrationKey
{
    public const string Folder = "audios/syntax/guide";

    public static string Of(string text)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.Trim()))).ToLowerInvariant();
        // Keeps 16 hex digits, 64 bits of the hash, so whitespace around the text never changes
        // the key.
        return hash[..16];
    }

    public static string PathOf(string text) => $"{Folder}/{Of(text)}.mp3";

    public static List<string> LinesOf(IEnumerable<ReadingSyntaxScript.Step> steps)
    {
        var texts = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<string>();
        foreach (var step in steps)
        {
            if (step.Kind != ReadingSyntaxScript.StepKind.Say || string.IsNullOrWhiteSpace(step.Text)) continue;
            if (texts.Add(step.Text.Trim())) ordered.Add(step.Text.Trim());
        }
        return ordered;
    }
}
