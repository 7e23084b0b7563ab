using System.Collections.Generic;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Syntax.ViewModels.Phases;

/// <summary>원문 청킹 지문 한 조각. IsKey = 공란으로 뚫리는 키워드.</summary>
public sealed record SyntaxGuidePart(string Text, bool IsKey)
{
    /// <summary>원문의 **키워드** 표시를 파싱한다. "**" 로 나눈 조각 중 홀수 번째가 키워드.</summary>
    public static IReadOnlyList<SyntaxGuidePart> Parse(string text)
    {
        var result = new List<SyntaxGuidePart>();
        // Split on "**" never returns an empty array, so an empty text yields an empty result.
        var pieces = text.Split("**");
        for (var i = 0; i < pieces.Length; i++)
        {
            // Empty pieces are dropped but still count toward i, so parity stays aligned: "**a**b"
            // splits to "", "a", "b" and gives key "a", plain "b". An unmatched "**" makes
            // everything after it a key.
            if (pieces[i].Length == 0) continue;
            result.Add(new SyntaxGuidePart(pieces[i], IsKey: i % 2 == 1));
        }
        return result;
    }
}

/// <summary>
/// 청킹 보드의 한 줄 = 한 청킹 그룹. 그룹 안의 단어 칸은 <see cref="Cells"/> 에 담긴다.
/// <see cref="Symbol"/> 은 그룹의 문법 기호, 한국어 뜻은 <see cref="KorText"/>.
/// </summary>
public class SyntaxChunkGroup : BaseViewModel
{
    /// <summary>그룹의 단어 칸들.</summary>
    public List<SyntaxWordCell> Cells { get; } = new();

    /// <summary>변형문제 종류. 기본값은 "" (원문).</summary>
    public string Kind { get; set; } = "";

    /// <summary>학생 답. 공백이 아닌 답이 들어오면 빈 칸 표시(<see cref="IsEmpty"/>)가 해제된다.</summary>
    private string _answer = "";
    /// <summary>
    /// Null is stored as "", so Answer is never null. Whitespace-only input leaves IsEmpty set; any
    /// non-blank answer clears it, but clearing the answer never sets it back.
    /// </summary>
    public string Answer { get => _answer; set { SetProperty(ref _answer, value ?? ""); if (IsEmpty && _answer.Trim().Length > 0) IsEmpty = false; } }

    private string _label;
    /// <summary>원문 기호 (예: "[V ~", "]"). <see cref="Symbol"/> 이 따로 지정되지 않으면 이 값이 기호로 쓰인다.</summary>
    public string Label { get => _label; set => SetProperty(ref _label, value); }

    private string _korText;
    /// <summary>그룹의 한국어 뜻.</summary>
    public string KorText { get => _korText; set => SetProperty(ref _korText, value); }

    /// <summary>
    /// Null means no symbol of its own; Symbol then falls back to _label, and setting it to null
    /// restores that fallback.
    /// </summary>
    private string? _symbol;
    /// <summary>청킹 기호 = 청킹의 문법 종류 표시. 지정되지 않았으면 <see cref="Label"/> 을 돌려준다.</summary>
    public string Symbol { get => _symbol ?? _label; set => SetProperty(ref _symbol, value); }

    private bool _isLabeled;
    /// <summary>기호 표시 여부.</summary>
    public bool IsLabeled { get => _isLabeled; set => SetProperty(ref _isLabeled, value); }

    private bool _isLocked;
    /// <summary>true 면 이 그룹은 잠겨 있다.</summary>
    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

    private bool _hasSlash;
    /// <summary>그룹 오른쪽에 슬래시 구분자(/)를 그린다.</summary>
    public bool HasSlash { get => _hasSlash; set => SetProperty(ref _hasSlash, value); }

    private bool _isSpotlit;
    /// <summary>강조 표시 여부.</summary>
    public bool IsSpotlit { get => _isSpotlit; set => SetProperty(ref _isSpotlit, value); }

    private bool _isSymbolLit;
    /// <summary>문법 기호 강조 표시 여부.</summary>
    public bool IsSymbolLit { get => _isSymbolLit; set => SetProperty(ref _isSymbolLit, value); }

    private bool _isPicked;
    /// <summary>이 그룹이 지금 선택되어 있는지.</summary>
    public bool IsPicked { get => _isPicked; set => SetProperty(ref _isPicked, value); }

    private bool _showBox;
    /// <summary>상자 그림이 필요하면 true.</summary>
    public bool ShowBox { get => _showBox; set => SetProperty(ref _showBox, value); }

    /// <summary>이 칸(문제칸)이 비었는지.</summary>
    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    // 포커스 요청: RequestFocus 가 표시하고 TakeFocusWish 가 소비한다.
    private bool _wantsFocus;

    /// <summary>이 칸에 키보드 포커스를 주라는 요청.</summary>
    public event System.EventHandler? FocusRequested;

    /// <summary>이 칸에 포커스를 요청한다. 요청을 대기 상태로 남기고 <see cref="FocusRequested"/> 를 발생시킨다.</summary>
    public void RequestFocus()
    {
        // The flag is raised before the event so a handler that calls TakeFocusWish sees the
        // request. If no view is listening yet, the request stays pending until taken.
        _wantsFocus = true;
        FocusRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>대기 중인 포커스 요청을 꺼낸다. 잡힌 게 있었으면 true.</summary>
    public bool TakeFocusWish()
    {
        // Reading and clearing together means only the first taker of a request gets true.
        var w = _wantsFocus;
        _wantsFocus = false;
        return w;
    }

    /// <summary>대기 중인 포커스 요청이 있는가.</summary>
    public bool WantsFocus => _wantsFocus;
}
