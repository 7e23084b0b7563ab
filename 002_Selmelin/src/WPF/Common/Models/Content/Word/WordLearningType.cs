/*
 * Defines four learning types numbered 0 to 3; the other five names are aliases for those values.
 */
namespace Selmelin.WPF.Common.Models.Content.Word;

public enum WordLearningType
{
    Text,
    Image,
    Video,
    Etymology,
    Memorization = Text,
    NormalLearning = Text,
    /// <summary>
    /// Spelling equals Video (2), so code that checks the value cannot tell the two apart.
    /// </summary>
    Spelling = Video,
    Buildup = Etymology,
    EtymologyAnimation = Etymology
}
