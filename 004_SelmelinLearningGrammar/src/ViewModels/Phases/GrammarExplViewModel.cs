/*
 * Shows a unit's explanation sentences and turns each bracketed word in them into a blank the
 * student fills by dropping word chips. LoadAsync, started from the constructor, loads the
 * sentences, makes a chip for every bracketed word in shuffled order, and sets the blank count.
 * The view calls TryDropOnBlank and ReturnBlank to fill and empty blanks, and these keep the
 * filled count and CanProceedNext in step. NextCommand invokes OnNextRequested only when
 * CanProceedNext is set, which happens once every blank is filled or at once when there are none.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Grammar.ViewModels.Phases;

// 説明画面
public class GrammarExplViewModel : BaseViewModel
{
    private readonly int _unitId;
    private readonly string _unitName;
    private readonly ContentDatabaseService _contentDb;
    /// <summary>
    /// Total number of bracketed words across all sentences.
    /// </summary>
    private int _totalBlanks;
    private int _filledBlanks;
    /// <summary>
    /// Starts in read mode; StartBlankModeCommand switches the view to blank filling.
    /// </summary>
    private bool _isReadMode = true;
    private bool _canProceedNext;

    public Action? OnNextRequested { get; set; }

    public string UnitName => _unitName;

    // 説明文のリスト
    public ObservableCollection<GrammarExplSentence> Sentences { get; } = new();

    // 空欄選択肢のリスト（括弧内の語）
    public ObservableCollection<ChoiceChip> ChoiceChips { get; } = new();

    public bool IsReadMode
    {
        get => _isReadMode; set => SetProperty(ref _isReadMode, value);
    }

    public bool CanProceedNext
    {
        get => _canProceedNext; set => SetProperty(ref _canProceedNext, value);
    }

    public ICommand StartBlankModeCommand => new RelayCommand(() =>
    {
        IsReadMode = false;
        return Task.CompletedTask;
    });

    public ICommand NextCommand => new RelayCommand(() =>
    {
        // Does nothing until every blank has been filled.
        if (CanProceedNext) OnNextRequested?.Invoke();
        return Task.CompletedTask;
    });

    public GrammarExplViewModel(int unitId, string unitName, ContentDatabaseService contentDb)
    {
        _unitId = unitId;
        _unitName = unitName;
        _contentDb = contentDb;
        // Loading runs without being awaited, so the collections fill after the constructor
        // returns.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var sentences = await _contentDb.GetExplSentencesAsync(_unitId);

        Sentences.Clear();
        foreach (var s in sentences) Sentences.Add(s);

        // 選択肢チップを生成（括弧内の語を全部）
        ChoiceChips.Clear();
        var allWords = new List<string>();
        foreach (var s in sentences)
        {
            // Groups[1] is the text inside the brackets; "I [am] a [student]" yields "am" and
            // "student".
            foreach (Match m in BracketRegex.Matches(s.Sentence))
                allWords.Add(m.Groups[1].Value);
        }
        // Repeated words each count as a separate blank and get their own chip.
        _totalBlanks = allWords.Count;
        _filledBlanks = 0;

        var rnd = new Random();
        foreach (var w in allWords.OrderBy(_ => rnd.Next()))
            ChoiceChips.Add(new ChoiceChip { Word = w });

        // Text with no brackets can be left right away.
        if (_totalBlanks == 0) CanProceedNext = true;
    }

    private static readonly Regex BracketRegex =
        new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    // ドロップされた語が空欄の語と一致するかチェックし、一致すればチップを使用済みにして true を返す
    public bool TryDropOnBlank(string droppedWord, string expectedWord)
    {
        // An exact, case-sensitive comparison.
        if (droppedWord != expectedWord)
        {
            // 不正解：false を返す
            return false;
        }
        // 正解：チップを使用済みにする
        var chip = ChoiceChips.FirstOrDefault(c => c.Word == droppedWord && !c.IsUsed);
        if (chip is not null) chip.IsUsed = true;

        _filledBlanks++;
        // With 3 blanks, the third correct drop brings the count to 3 and enables Next.
        if (_filledBlanks >= _totalBlanks)
            CanProceedNext = true;

        return true;
    }

    public void ReturnBlank(string word)
    {
        // Frees the first used chip with that word and disables Next until the blanks are filled
        // again.
        var chip = ChoiceChips.FirstOrDefault(c => c.Word == word && c.IsUsed);
        if (chip is not null) chip.IsUsed = false;
        _filledBlanks--;
        CanProceedNext = false;
    }
}

// 選択肢チップ1つ分のモデル
public class ChoiceChip : BaseViewModel
{
    /// <summary>
    /// Derives from BaseViewModel so that changes to IsUsed notify the view.
    /// </summary>
    public string Word { get; set; } = "";
    private bool _isUsed;
    public bool IsUsed
    {
        get => _isUsed;
        set => SetProperty(ref _isUsed, value);
    }
}
