/*
 * Choice and Blank match the LibraryQuizTypes texts, but true/false is "TF" here and "OX" there.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

public static class ReadingQuizTypes
{
    public const string TrueFalse = "TF";       // T/F
    public const string Choice    = "CHOICE";   // 객관식
    public const string Blank     = "BLANK";    // 주관식/빈칸 보기
}
