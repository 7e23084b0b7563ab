namespace Selmelin.Learning.Library.ViewModels.Phases;

public sealed partial class LibraryReadAlongLine
{
    /// <summary>책 음원에 이 문장의 시작과 끝이 있는지.</summary>
    public bool HasAudio => Source.AudioStart.HasValue && Source.AudioEnd.HasValue;

    public bool HasScore => Best.HasValue;

    /// <summary>한 번 읽어 50점이 안 돼 다시 읽는 중.</summary>
    public bool IsSecondTry => Tries == 1 && Best is < 50;
}
