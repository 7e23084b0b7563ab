using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

/// <summary>길잡이 말 한 조각. IsKey = 굵게 보이는 낱말.</summary>
public sealed record ReadingSyntaxGuidePart(string Text, bool IsKey)
{
    /// <summary>"**" 로 나눈 조각 가운데 홀수 번째가 굵은 낱말이다.</summary>
    public static IReadOnlyList<ReadingSyntaxGuidePart> Parse(string text)
    {
        var result = new List<ReadingSyntaxGuidePart>();
        var pieces = text.Split("**");
        for (var i = 0; i < pieces.Length; i++)
        {
            if (pieces[i].Length == 0) continue;
            result.Add(new ReadingSyntaxGuidePart(pieces[i], IsKey: i % 2 == 1));
        }
        return result;
    }
}

/// <summary>길잡이 말풍선을 띄울 자리.</summary>
public enum ReadingSyntaxGuideSpot
{
    None,
    /// <summary>단어 사이 칸.</summary>
    Gap,
    /// <summary>덩어리 위.</summary>
    Chunk,
    /// <summary>아래 성분 단추 묶음.</summary>
    Buttons,
    /// <summary>우리말 입력 칸.</summary>
    Box,
}

/// <summary>구문 보드의 한 덩어리 — 단어 칸들, 성분 표기, 우리말 답.</summary>
public class ReadingSyntaxChunkGroup : BaseViewModel
{
    public List<ReadingSyntaxWordCell> Cells { get; } = new();

    /// <summary>고른 성분의 종류. 없으면 "".</summary>
    public string Kind { get; set; } = "";

    private string _answer = "";
    /// <summary>우리말 답. 빈칸이 아닌 답이 들어오면 빈칸 표시(<see cref="IsEmpty"/>)가 풀린다.</summary>
    public string Answer
    {
        get => _answer;
        set
        {
            SetProperty(ref _answer, value ?? "");
            if (IsEmpty && _answer.Trim().Length > 0) IsEmpty = false;
        }
    }

    private string _label = "";
    public string Label { get => _label; set => SetProperty(ref _label, value); }

    private string _korText = "";
    public string KorText { get => _korText; set => SetProperty(ref _korText, value); }

    private string? _symbol;
    /// <summary>성분 표기 — 따로 정하지 않았으면 <see cref="Label"/>.</summary>
    public string Symbol { get => _symbol ?? _label; set => SetProperty(ref _symbol, value); }

    private bool _isLabeled;
    public bool IsLabeled { get => _isLabeled; set => SetProperty(ref _isLabeled, value); }

    private bool _isLocked;
    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

    private bool _hasSlash;
    public bool HasSlash { get => _hasSlash; set => SetProperty(ref _hasSlash, value); }

    private bool _isSpotlit;
    public bool IsSpotlit { get => _isSpotlit; set => SetProperty(ref _isSpotlit, value); }

    private bool _isSymbolLit;
    public bool IsSymbolLit { get => _isSymbolLit; set => SetProperty(ref _isSymbolLit, value); }

    private bool _isPicked;
    public bool IsPicked { get => _isPicked; set => SetProperty(ref _isPicked, value); }

    private bool _showBox;
    public bool ShowBox { get => _showBox; set => SetProperty(ref _showBox, value); }

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    private bool _wantsFocus;

    /// <summary>이 덩어리의 입력 칸에 포커스를 주라는 요청.</summary>
    public event EventHandler? FocusRequested;

    /// <summary>요청을 남겨 두고 알린다 — 아직 듣는 화면이 없으면 <see cref="TakeFocusWish"/> 로 나중에 꺼낸다.</summary>
    public void RequestFocus()
    {
        _wantsFocus = true;
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>남은 요청을 꺼낸다. 있었으면 true.</summary>
    public bool TakeFocusWish()
    {
        var w = _wantsFocus;
        _wantsFocus = false;
        return w;
    }
}

/// <summary>결과 입력의 단계 종류 값.</summary>
public static class ReadingStep
{
    public const int SyntaxReview = 2;
}
