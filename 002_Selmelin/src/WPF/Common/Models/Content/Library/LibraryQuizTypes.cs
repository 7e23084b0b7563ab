namespace Selmelin.WPF.Common.Models.Content.Library;

/// <summary>
/// LIBRARY_QUIZ 문항타입 코드 (OX/CHOICE/BLANK)
/// </summary>
public static class LibraryQuizTypes
{
    /// <summary>
    /// Codes are case-sensitive strings compared against stored quiz type values.
    /// </summary>
    public const string Ox = "OX";
    public const string Choice = "CHOICE";
    public const string Blank = "BLANK";
}
