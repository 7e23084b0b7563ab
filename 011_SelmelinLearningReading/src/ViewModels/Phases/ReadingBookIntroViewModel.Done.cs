using Selmelin.WPF.Common.Models.Result;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public sealed partial class ReadingBookIntroViewModel
{
    /// <summary>
    /// Which steps the result row has finished, in step order: a step is done once its score is
    /// stored, and the read step once it is passed. With no row nothing is done.
    /// </summary>
    public static bool[] DoneOf(ReadingResult? row) =>
    [
        row?.Step1Score is not null,
        row?.Step2Passed == 1,
        row?.Step3Score is not null,
        row?.Step4Score is not null,
        row?.Step5Score is not null,
        row?.Step6Score is not null,
    ];
}
