using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.WPF.Common.Models.Content.Reading;

namespace Selmelin.Tests.Library;

public sealed class LibraryScreensTests
{
    [Fact]
    public void Every_screen_the_library_shows_has_a_template()
    {
        var src = Path.Combine(RepoRoot(), "007_SelmelinLearningLibrary", "src");
        var shown = Regex.Matches(File.ReadAllText(Path.Combine(src, "ViewModels", "LibraryLearningViewModel.cs")), @"new (Library\w+ViewModel)\(")
            .Select(m => m.Groups[1].Value);
        var templated = Regex.Matches(File.ReadAllText(Path.Combine(src, "Views", "LibraryLearningView.xaml")), @"DataType=""\{x:Type \w+:(\w+)\}""")
            .Select(m => m.Groups[1].Value);
        Assert.Empty(shown.Except(templated));
        Assert.Contains("<local:LibraryReadAlongBoard", File.ReadAllText(Path.Combine(src, "Views", "Phases", "LibraryReadAlongView.xaml")));
    }

    [Fact]
    public void Pdf_read_moves_on_only_once_every_sentence_was_tapped()
    {
        var vm = new LibraryPdfReadViewModel(new ReadingUnit(), [new ReadingSentence { SentenceId = 1 }, new ReadingSentence { SentenceId = 2 }]);
        var moved = 0;
        vm.OnNextRequested = () => moved++;
        vm.SentenceCommand.Execute(1);
        vm.SentenceCommand.Execute(1);
        vm.NextCommand.Execute(null);
        Assert.Equal((0, "1 / 2"), (moved, vm.ProgressDisplay));
        vm.SentenceCommand.Execute(2);
        vm.NextCommand.Execute(null);
        Assert.Equal(1, moved);
    }

    private static string RepoRoot([CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));
}
