/*
 * Defines the four unit kind codes and reports which kind has a study step.
 */
namespace Selmelin.WPF.Common.Models.Content.Syntax;

public static class SyntaxUnitKind
{
    public const string Learn = "LEARN";
    public const string Semi = "SEMI";
    public const string SemiMixed = "SEMI_MIXED";
    public const string Final = "FINAL";

    public static readonly string[] All = [Learn, Semi, SemiMixed, Final];

    /// <summary>
    /// Uses an exact match, so only LEARN returns true.
    /// </summary>
    public static bool HasStudy(string kind) => kind == Learn;
}
