/*
 * Runs a listen-and-choose step. SetUnitAsync shuffles the unit's words into question order. Each
 * Show builds up to four choices around the current word and plays its sound. ChooseAsync keeps
 * the same question after a wrong pick and advances after a right one, awaiting OnCompleted once
 * the last word is answered.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases;

/// <summary>
/// 3단계 소리 찾기 — 들려준 소리의 단어를 보기에서 고른다. 맞히면 다음 단어로, 틀리면 다시 고른다.
/// 마지막 단어를 맞히면 단계를 마친다.
/// </summary>
public class VocaPhonicsStep3_ListenViewModel : BaseViewModel
{
    /// <summary>
    /// Four choices means three random other words plus the answer; units with fewer words give
    /// fewer choices.
    /// </summary>
    private const int ChoiceCount = 4;

    private readonly VocaPhonicsWordSound _sound;
    private readonly ISoundEffectPlayer _sfx;

    private IReadOnlyList<VocaPhonicsWord> _words = Array.Empty<VocaPhonicsWord>();
    private int _index;

    public Func<Task>? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }

    private IReadOnlyList<VocaPhonicsWord> _choices = Array.Empty<VocaPhonicsWord>();
    public IReadOnlyList<VocaPhonicsWord> Choices
    {
        get => _choices;
        private set => SetProperty(ref _choices, value);
    }

    private string _progressText = "";
    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    private string _feedbackText = "";
    public string FeedbackText
    {
        get => _feedbackText;
        private set => SetProperty(ref _feedbackText, value);
    }

    public RelayCommand PlayCommand { get; }
    public RelayCommand<VocaPhonicsWord> ChooseCommand { get; }
    public RelayCommand BackCommand { get; }

    public VocaPhonicsStep3_ListenViewModel(VocaPhonicsWordSound sound, ISoundEffectPlayer sfx)
    {
        _sound = sound;
        _sfx = sfx;
        PlayCommand = new RelayCommand(() => _sound.PlayAsync(Current));
        ChooseCommand = new RelayCommand<VocaPhonicsWord>(w => _ = ChooseAsync(w));
        BackCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    private VocaPhonicsWord? Current => _index < _words.Count ? _words[_index] : null;

    public Task SetUnitAsync(IReadOnlyList<VocaPhonicsWord> words, int unitNo, string unitTitle, string courseTitle)
    {
        // Questions follow a random order, fixed once per unit.
        _words = words.OrderBy(_ => Random.Shared.Next()).ToList();
        _index = 0;
        Show();
        return Task.CompletedTask;
    }

    private void Show()
    {
        FeedbackText = "";
        ProgressText = $"{Math.Min(_index + 1, _words.Count)} / {_words.Count}";
        // Past the end or with no words, the choices are cleared and no sound plays.
        if (Current is not { } answer) { Choices = Array.Empty<VocaPhonicsWord>(); return; }
        // The distractors are picked at random, then the answer is added and everything is
        // shuffled again so its position varies. With six words, that gives three of the other
        // five plus the answer.
        Choices = _words.Where(w => w.WordId != answer.WordId)
            .OrderBy(_ => Random.Shared.Next()).Take(ChoiceCount - 1)
            .Append(answer).OrderBy(_ => Random.Shared.Next()).ToList();
        // The sound is played automatically for each new question and is not awaited.
        _ = _sound.PlayAsync(answer);
    }

    private async Task ChooseAsync(VocaPhonicsWord? word)
    {
        // A null pick or a finished list does nothing.
        if (word == null || Current == null) return;
        // A wrong pick keeps the index and choices unchanged, so the learner retries the same
        // question.
        if (word.WordId != Current.WordId)
        {
            _sfx.Play(SoundEffect.Wrong);
            FeedbackText = "다시 들어 보세요.";
            return;
        }
        _sfx.Play(SoundEffect.Correct);
        _index++;
        // After the last correct answer, Show is skipped and OnCompleted is awaited if it is set.
        if (_index < _words.Count) { Show(); return; }
        if (OnCompleted != null) await OnCompleted();
    }
}
