/*
 * Checks that the PDF reading screen only moves on once every sentence has been tapped: a repeated
 * tap does not count twice, and a Next before then is ignored.
 */
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Reading;

namespace Selmelin.Tests.Library;

public sealed class LibraryScreensTests
{
    [Fact]
    public void Pdf_read_moves_on_only_once_every_sentence_was_tapped()
    {
        var vm = new LibraryPdfReadViewModel(new ReadingUnit(), [new ReadingSentence { SentenceId = 1 }, new ReadingSentence { SentenceId = 2 }]);
        var moved = 0;
        vm.OnNextRequested = () => moved++;
        vm.SentenceCommand.Execute(1);
        vm.SentenceCommand.Execute(1);
        vm.NextCommand.Execute(null);
        // Tapping sentence 1 twice still counts one sentence, so Next did not fire and progress
        // reads one of two.
        Assert.Equal((0, "1 / 2"), (moved, vm.ProgressDisplay));
        vm.SentenceCommand.Execute(2);
        vm.NextCommand.Execute(null);
        Assert.Equal(1, moved);
    }
}
