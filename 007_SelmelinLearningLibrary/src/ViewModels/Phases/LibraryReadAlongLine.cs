using System.Windows.Media;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 따라 읽는 영어·해석 한 줄과 그 줄의 읽기 점수.
/// </summary>
public sealed partial class LibraryReadAlongLine : BaseViewModel
{
    private const double RingRadius = 12, RingThickness = 3;

    public LibraryReadAlongLine(LibrarySentence s, string[] wordPlus = null)
    {
        Source = s;
        WordPlus = wordPlus ?? System.Array.Empty<string>();
        var chunks = s.KorChunks;
        // Chunks ["a", "b"] give "a / b". With no chunks the whole KorText is used.
        Kor = chunks.Length > 0 ? string.Join(" / ", chunks) : s.KorText;
    }

    public LibrarySentence Source { get; }
    public int No => Source.SentenceNo;
    public string Eng => Source.EngText;
    /// <summary>해석 덩이를 " / "로 이어 한 줄에 적는다.</summary>
    public string Kor { get; }

    private string _look = "Upcoming";
    public string Look { get => _look; set { SetProperty(ref _look, value); OnPropertyChanged(nameof(IsNow)); } }
    /// <summary>
    /// These Look values mark the line being worked on now.
    /// </summary>
    public bool IsNow => Look is "Listen" or "Turn" or "Check" or "Scored" or "Retry";

    private int _tries;
    public int Tries { get => _tries; private set { SetProperty(ref _tries, value); OnPropertyChanged(nameof(IsSecondTry)); } }

    private int? _best;
    public int? Best { get => _best; private set { SetProperty(ref _best, value); OnPropertyChanged(nameof(HasScore)); OnPropertyChanged(nameof(ScoreText)); OnPropertyChanged(nameof(Tier)); OnPropertyChanged(nameof(RingDash)); OnPropertyChanged(nameof(IsSecondTry)); } }
    private int? _last;
    public int? Last    { get => _last;    private set { SetProperty(ref _last, value);    OnPropertyChanged(nameof(LastText)); OnPropertyChanged(nameof(LastDash)); } }

    public string ScoreText => Best is { } b ? LibraryBookStartViewModel.PointText(b) : "";
    public string LastText => Last is { } x ? LibraryBookStartViewModel.PointText(x) : "";
    public string Tier => TierOf(Best ?? 0);
    /// <summary>
    /// 80 and up is Good, 50 to 79 is Mid, and below 50 is Low. No score counts as 0.
    /// </summary>
    public static string TierOf(int score) => score >= 80 ? "Good" : score >= 50 ? "Mid" : "Low";

    public DoubleCollection RingDash => DashOf(Best ?? 0);
    public DoubleCollection LastDash => DashOf(Last ?? 0);
    private static DoubleCollection DashOf(int score)
    {
        // WPF dash lengths are measured in stroke thicknesses, so the circumference is divided by
        // the thickness: 2π·12/3 ≈ 25.13. A gap of Arc + 1 leaves a single dash.
        const double Arc = 2 * System.Math.PI * RingRadius / RingThickness;
        var d = new DoubleCollection { Arc * System.Math.Clamp(score, 0, 100) / 100.0, Arc + 1 };
        d.Freeze();
        return d;
    }

    /// <summary>읽기 점수를 적는다. 가장 좋은 점수와 같거나 높으면 들은 말도 남긴다.</summary>
    public void Record(int score, string heard = null)
    {
        Tries++;
        Last = score;
        // Checked before Best changes. A tie also replaces Heard, and a null heard clears it.
        if (Best is null || score >= Best) Heard = heard;
        Best = Best is { } b ? Math.Max(b, score) : score;
    }

    /// <summary>이 줄에 딸린 단어들.</summary>
    public string[] WordPlus { get; }

    /// <summary>가장 좋은 점수를 낸 읽기에서 들은 말.</summary>
    public string Heard { get; private set; }

    /// <summary>다시 읽기 — 점수와 시도를 지우고 처음 줄로 돌아간다.</summary>
    public void Reset()
    {
        Tries = 0;
        // Both become null, so the line shows no score.
        Last = Best = default;
        Heard = null;
        Look = "Upcoming";
    }

    /// <summary>마지막 점수가 50점 아래이고 아직 두 번 읽지 않았으면 다시 읽는다.</summary>
    public bool NeedsRetry => Last is { } s && s < 50 && Tries < 2;
}
