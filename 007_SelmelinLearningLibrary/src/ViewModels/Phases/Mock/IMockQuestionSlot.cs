/*
 * Lets a mock-exam question slot expose the question block it shows.
 */
using Selmelin.WPF.Common.Models.Content.Library;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock
{
    // Mk 모의고사 문제 칸
    public interface IMockQuestionSlot
    {
        MockQuestionBlock Block { get; }
    }
}
