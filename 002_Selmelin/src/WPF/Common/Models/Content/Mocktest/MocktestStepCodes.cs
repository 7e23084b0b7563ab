/*
 * Names the four mock-test steps as string constants compared by exact, case-sensitive text.
 */
namespace Selmelin.WPF.Common.Models.Content.Mocktest;
public static class MocktestStepCodes
{
    /// <summary>
    /// Holds the same "WORD" text as MocktestWordKinds.Word, so the two match when compared by
    /// value.
    /// </summary>
    public const string Word = "WORD";
    public const string Syntax = "SYNTAX";
    public const string Translate = "TRANSLATE";
    public const string Read = "READ";
}
