/*
 * Names four word-part kinds as string constants; three are abbreviated, and only Word is spelled
 * out.
 */
namespace Selmelin.WPF.Common.Models.Content.Mocktest;
public static class MocktestWordKinds
{
    public const string Prefix = "PRE";
    public const string Word = "WORD";
    public const string Root = "ROOT";
    public const string Suffix = "SUF";
}
