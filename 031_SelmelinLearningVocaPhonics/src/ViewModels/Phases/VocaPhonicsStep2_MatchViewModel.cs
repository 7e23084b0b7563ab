/*
 * Runs a drag-and-drop matching step. SetUnitAsync builds one card per word in shuffled order and
 * one meaning slot per word in the original order, and shows the start cover again. TryDrop is
 * called with a card and a slot. It matches them by WordId, fills the slot, plays a sound effect,
 * and fires OnCompleted without awaiting it once every card is matched. MatchCard and MatchSlot
 * hold the per-item state the view binds to.
 */
using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases;

/// <summary>
/// 2단계 뜻 맞추기 — 단어 카드를 끌어 뜻 칸에 놓는다. 맞는 칸이면 카드가 칸에 들어가고,
/// 모든 카드가 들어가면 단계를 마친다.
/// </summary>
public class VocaPhonicsStep2_MatchViewModel : BaseViewModel
{
    private readonly VocaPhonicsWordSound _sound;
    private readonly ISoundEffectPlayer _sfx;

    public Func<Task>? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }

    public ObservableCollection<MatchCard> Cards { get; } = new();
    public ObservableCollection<MatchSlot> Slots { get; } = new();

    private bool _isStartVisible = true;
    public bool IsStartVisible
    {
        get => _isStartVisible;
        private set => SetProperty(ref _isStartVisible, value);
    }

    public RelayCommand StartCommand { get; }
    public RelayCommand<MatchCard> PlayCardCommand { get; }
    public RelayCommand BackCommand { get; }

    public VocaPhonicsStep2_MatchViewModel(VocaPhonicsWordSound sound, ISoundEffectPlayer sfx)
    {
        _sound = sound;
        _sfx = sfx;
        StartCommand = new RelayCommand(() => IsStartVisible = false);
        // Starts the sound without awaiting it; a null card passes a null word, which PlayAsync
        // ignores.
        PlayCardCommand = new RelayCommand<MatchCard>(card => _ = _sound.PlayAsync(card?.Word));
        BackCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    public Task SetUnitAsync(IReadOnlyList<VocaPhonicsWord> words, int unitNo, string unitTitle, string courseTitle)
    {
        // Clearing both collections first means calling SetUnitAsync again replaces the previous
        // unit.
        Cards.Clear();
        Slots.Clear();
        // Sorting on a random key shuffles the cards, while the slots below keep the word order,
        // so positions don't line up.
        foreach (var w in words.OrderBy(_ => Random.Shared.Next()))
            Cards.Add(new MatchCard(w));
        foreach (var w in words)
            Slots.Add(new MatchSlot(w.WordId, w.Meaning));
        IsStartVisible = true;
        return Task.CompletedTask;
    }

    /// <summary>카드를 칸에 놓는다 — 같은 단어의 빈 칸이면 true.</summary>
    public bool TryDrop(MatchCard card, MatchSlot slot)
    {
        // A card that is already placed, or a slot that is already filled, is refused without any
        // sound.
        if (card.IsMatched || slot.IsFilled) return false;
        // Matching uses WordId, so a card fits any empty slot that carries its id.
        if (card.Word.WordId != slot.WordId)
        {
            _sfx.Play(SoundEffect.Wrong);
            return false;
        }
        card.IsMatched = true;
        slot.FilledText = card.Word.Word;
        slot.IsFilled = true;
        _sfx.Play(SoundEffect.Correct);
        // Completion is checked after every correct drop. OnCompleted is started without being
        // awaited, and a null handler is skipped.
        if (Cards.All(c => c.IsMatched))
            _ = OnCompleted?.Invoke();
        return true;
    }
}

/// <summary>끌어 옮기는 단어 카드.</summary>
public class MatchCard : BaseViewModel
{
    /// <summary>
    /// The word is fixed for the card's life; only IsMatched and IsDragging change.
    /// </summary>
    public MatchCard(VocaPhonicsWord word) => Word = word;

    public VocaPhonicsWord Word { get; }

    private bool _isMatched;
    public bool IsMatched
    {
        get => _isMatched;
        set => SetProperty(ref _isMatched, value);
    }

    private bool _isDragging;
    public bool IsDragging
    {
        get => _isDragging;
        set => SetProperty(ref _isDragging, value);
    }
}

/// <summary>뜻 칸 — 맞는 카드가 놓이면 채워진다.</summary>
public class MatchSlot : BaseViewModel
{
    public MatchSlot(long wordId, string meaning)
    {
        WordId = wordId;
        Meaning = meaning;
    }

    /// <summary>
    /// WordId is the key TryDrop compares against the card's word.
    /// </summary>
    public long WordId { get; }
    public string Meaning { get; }

    private bool _isFilled;
    public bool IsFilled
    {
        get => _isFilled;
        set => SetProperty(ref _isFilled, value);
    }

    private string _filledText = "";
    public string FilledText
    {
        get => _filledText;
        set => SetProperty(ref _filledText, value);
    }
}
