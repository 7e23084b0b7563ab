/*
 * Immutable display state for one numbered step: whether it is current, done, or last.
 */
namespace Selmelin.Learning.LevelTest.ViewModels.Phases
{
    public class LevelTestIntroStep
    {
        public string Number { get; init; } = string.Empty;
        public bool IsCurrent { get; init; }
        public bool IsDone { get; init; }
        public bool IsLast { get; init; }
    }
}
