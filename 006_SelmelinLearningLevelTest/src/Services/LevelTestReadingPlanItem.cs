using Selmelin.WPF.Common.Models.Content.LevelTest;

namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Resolved vocabulary item with its Reading offset tier.
/// </summary>
/// <param name="Item">Content vocabulary row.</param>
/// <param name="Level">CEFR level the item was drawn for.</param>
/// <param name="Tier">Below, Center, or Above the drawn level.</param>
public sealed record LevelTestReadingPlanItem(
    LevelTestReadingItem Item,
    int Level,
    LevelTestReadingTier Tier);
