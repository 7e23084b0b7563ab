using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 짝짓기_선긋기. 그림(왼쪽)을 클릭해 단어 소리를 듣고 맞는 글자(오른쪽)와 선으로 잇는다.
/// 이미 맺은 선의 끝을 다시 누르면 그 선이 지워진다.
/// 두 번 확인한 뒤부터는 맞는 연결이 깜박여 힌트가 된다. 모두 맞으면 다음으로 넘어가고, 아니면 틀린 선만 지운다.
/// </summary>
public class PhonicsMatchLineViewModel : BaseViewModel
{
    /// <summary>OX 판정 화면이 뜨는 시간(ms).</summary>
    private const int FeedbackMs = 500;

    /// <summary>틀린 선이 남는 시간(ms).</summary>
    private const int WrongLineMs = 700;

    /// <summary>전부 맞은 뒤 다음 스텝으로 넘어가기까지의 대기(ms).</summary>
    private const int PauseAfterMs = 170;

    /// <summary>힌트(깜박임)가 시작되기까지 필요한 확인 횟수.</summary>
    private const int BlinkHintChecks = 2;

    private static readonly HttpClient Http = new();
    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdnService;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly LogService _log;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>백워드 자모(StudyType "...Lb" — 끝자리를 고른다)일 때 true.</summary>
    private bool _isBackLetter;

    private int _checkCount;
    private bool _isJudging;
    private bool _started;

    /// <summary>스텝을 마쳤다.</summary>
    public Action? OnCompleted { get; set; }

    /// <summary>나가기(✕)를 눌렀다.</summary>
    public Action? OnExitRequested { get; set; }

    /// <summary>찍힌 답을 알린다(단어, 글자, 정답 여부).</summary>
    public Action<string, string, bool>? RecordAnswer { get; set; }

    /// <summary>✕ — 나가기를 알린다.</summary>
    public RelayCommand ExitCommand { get; }

    /// <summary>확인하기 — 모든 짝을 이었을 때만 실행된다.</summary>
    public RelayCommand CheckCommand { get; }

    public string Direction { get => _direction; set => SetProperty(ref _direction, value); }
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }
    public int ProgressNo { get => _progressNo; set => SetProperty(ref _progressNo, value); }
    public int ProgressTotal { get => _progressTotal; set => SetProperty(ref _progressTotal, value); }
    public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); }
    public List<PhonicsMatchPicture> Pictures
    {
        get => _pictures;
        set => SetProperty(ref _pictures, value);
    }
    public List<PhonicsMatchLetter> Letters
    {
        get => _letters;
        set => SetProperty(ref _letters, value);
    }
    public ObservableCollection<PhonicsMatchLink> Links { get; } = new();

    /// <summary>드래그로 선을 그리는 중일 때 true다.</summary>
    public bool IsDragging { get => _isDragging; set => SetProperty(ref _isDragging, value); }

    /// <summary>끌기 선의 시작 X다 — 선 요소 좌표계다.</summary>
    public double DragX1 { get => _dragX1; set => SetProperty(ref _dragX1, value); }

    /// <summary>끌기 선의 시작 Y다.</summary>
    public double DragY1 { get => _dragY1; set => SetProperty(ref _dragY1, value); }

    /// <summary>끌기 선의 끝 X다.</summary>
    public double DragX2 { get => _dragX2; set => SetProperty(ref _dragX2, value); }

    /// <summary>끌기 선의 끝 Y다.</summary>
    public double DragY2 { get => _dragY2; set => SetProperty(ref _dragY2, value); }

    /// <summary>판의 높이 — 짝 수를 따른다.</summary>
    public double BoardHeight { get => _boardHeight; set => SetProperty(ref _boardHeight, value); }

    /// <summary>판의 폭(고정).</summary>
    public double BoardWidth => 1012;

    /// <summary>OX 판정 화면이 보일 때 true.</summary>
    public bool IsFeedbackVisible { get => _isFeedbackVisible; set => SetProperty(ref _isFeedbackVisible, value); }

    public bool IsFeedbackCorrect { get => _isFeedbackCorrect; set => SetProperty(ref _isFeedbackCorrect, value); }

    public string FeedbackText { get => _feedbackText; set => SetProperty(ref _feedbackText, value); }

    private string _direction = "";
    private string _progressText = "";
    private int _progressNo;
    private int _progressTotal;
    private string _counterText = "";
    private List<PhonicsMatchPicture> _pictures = new();
    private List<PhonicsMatchLetter> _letters = new();
    private PhonicsMatchPicture? _pickedPicture;
    private PhonicsMatchLetter? _pickedLetter;
    private bool _isDragging;
    private double _dragX1;
    private double _dragY1;
    private double _dragX2;
    private double _dragY2;
    private double _boardHeight;
    private bool _isFeedbackVisible;
    private bool _isFeedbackCorrect;
    private string _feedbackText = "";

    public PhonicsMatchLineViewModel(
        ContentDatabaseService contentDb,
        ICdnService cdnService,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        LogService log)
    {
        _contentDb = contentDb;
        _cdnService = cdnService;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _log = log;

        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        // CanCheck is re-evaluated only when RaiseCanExecuteChanged is called, so every change to
        // Links or _isJudging must be followed by that call.
        CheckCommand = new RelayCommand(() => CheckAsync(), CanCheck);
    }

    /// <summary>
    /// 스텝을 만든다. 그림과 글자를 짝지을 판을 준비하고, 그림과 소리는 뒤에서 미리 받는다.
    /// </summary>
    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        _isBackLetter = (step.StudyType ?? "").EndsWith("Lb", StringComparison.OrdinalIgnoreCase);
        Direction = string.IsNullOrWhiteSpace(step.Direction)
            ? _isBackLetter ? "그림을 클릭하여 소리를 듣고 단어의 끝 글자에 연결하세요." : "그림을 클릭하여 소리를 듣고 단어의 첫 글자에 연결하세요."
            : step.Direction;
        ProgressText = $"{stepNo} / {totalSteps}";
        ProgressNo = stepNo;
        ProgressTotal = totalSteps;

        var rows = (await _contentDb.GetPhonicsDataByStepAsync(step.StepId)).ToList();
        Build(rows);
        _log.Info($"[PhonicsMatchLine] SetStepAsync — step={step.StepNo}, type={step.StudyType}, "
            + $"짝 {Pictures.Count}개 (원자료 {rows.Count}행)");

        // 그림은 기다리지 않고 뒤에서 받아 채운다.
        var ct = _cts.Token;
        foreach (var pic in Pictures)
        {
            // The signed URL is awaited one picture at a time, so SetStepAsync does not return
            // until every URL is fetched. Only the download and decode run in the background.
            var url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(pic.Word));
            // Copy of the loop variable captured by the background task.
            var picture = pic;
            _ = Task.Run(async () =>
            {
                var image = await LoadImageAsync(url, ct);
                // A cancelled step must not write images into a view model that is being disposed.
                if (image is null || ct.IsCancellationRequested) return;
                var stretch = PickStretch(image);
                // Image and ImageStretch are set on the UI thread. The bitmap was frozen in
                // LoadImageAsync so it can cross threads.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    picture.ImageStretch = stretch;
                    picture.Image = image;
                });
            }, ct);
        }

        // 소리는 먼저 받아 둔다: 누를 때 기다림을 없앤다.
        var words = Pictures.Select(p => p.Word).ToList();
        _ = Task.Run(async () =>
        {
            foreach (var word in words)
            {
                if (ct.IsCancellationRequested) return;
                await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(word), ct);
            }
        }, ct);
    }

    /// <summary>뷰가 그려진 직후 불린다. 짝이 없으면 곧바로 완료한다.</summary>
    public void OnViewLoaded()
    {
        // Guards against the view loading more than once. An empty board completes immediately,
        // because CanCheck is never true when Pictures.Count is 0.
        if (_started) return;
        _started = true;
        if (Pictures.Count == 0) OnCompleted?.Invoke();
    }

    private void Build(IReadOnlyList<PhonicsData> rows)
    {
        // Rows missing either the word or its letter are dropped, so n counts only usable pairs.
        // Row indices and AnswerPictureIndex refer to this filtered list, not to the raw rows.
        var validRows = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Word) && !string.IsNullOrWhiteSpace(r.WordRed))
            .ToList();

        // 그림은 원자료 순서대로 놓는다.
        Pictures = validRows.Select((r, i) => new PhonicsMatchPicture(r.Word.Trim(), i)).ToList();
        var n = validRows.Count;

        // 글자 자리는 word_choice로 정한다. 성하지 않으면 그림 순서 그대로 놓는다.
        var correctLetterOfPicture = new int[n];        // 그림 순서 → 글자 자리
        var choiceUsed = new bool[n];
        var choiceValid = true;
        for (var i = 0; i < n && choiceValid; i++)
        {
            // word_choice is a 1-based letter slot. The whole mapping is rejected on the first row
            // that is not a number, falls outside 1..n, or repeats a slot. This guarantees every
            // slot in letters is filled exactly once.
            if (!int.TryParse((validRows[i].WordChoice ?? "").Trim(), out var c) || c < 1 || c > n || choiceUsed[c - 1])
            {
                choiceValid = false;
                break;
            }
            choiceUsed[c - 1] = true;
            correctLetterOfPicture[i] = c - 1;
        }
        if (!choiceValid)
        {
            _log.Info("[PhonicsMatchLine] 자리번호(word_choice)가 성하지 않아 그림 순서 그대로 배치한다");
            // Fallback puts each letter in the same row as its picture, so the board is solvable
            // with straight lines.
            for (var i = 0; i < n; i++) correctLetterOfPicture[i] = i;
        }

        // 각 글자를 정해진 자리에 놓고, 짝이 되는 그림 순서를 기억한다.
        var letters = new PhonicsMatchLetter[n];
        for (var p = 0; p < n; p++)
        {
            var word = validRows[p].Word.Trim();
            var text = validRows[p].WordRed.Trim();
            // The letter is stored at its slot but remembers its picture's row p as
            // AnswerPictureIndex. For example, with n = 3 and word_choice values 2,3,1, picture
            // 0's letter sits in slot 1 and carries AnswerPictureIndex 0.
            letters[correctLetterOfPicture[p]] = new PhonicsMatchLetter(
                text, correctLetterOfPicture[p], p, IsVowelLetter(word, text));
        }
        Letters = letters.ToList();

        // A rebuild resets all per-step state, including the check count that gates the hint and
        // the first-check answer recording.
        Links.Clear();
        _pickedPicture = null;
        _pickedLetter = null;
        IsDragging = false;
        _checkCount = 0;
        BoardHeight = PhonicsMatchLineBoard.BoardHeight(n);
        UpdateCounter();
    }

    /// <summary>단어 속 이 글자 자리의 소리가 모음이면 true다.</summary>
    private bool IsVowelLetter(string word, string letter)
    {
        // 끝 글자 스텝은 단어의 끝에서 글자를 찾는다.
        var position = _isBackLetter
            ? (word.EndsWith(letter, StringComparison.OrdinalIgnoreCase)
                ? word.Length - letter.Length
                : word.LastIndexOf(letter, StringComparison.OrdinalIgnoreCase))
            : (word.StartsWith(letter, StringComparison.OrdinalIgnoreCase)
                ? 0
                : word.IndexOf(letter, StringComparison.OrdinalIgnoreCase));
        return PhonicsWordSegment.ToneOf(letter, position) == PhonicsSegmentTone.Vowel;
    }

    /// <summary>
    /// 그림 또는 글자를 눌렀다. 그림은 단어 소리를 들려준다. 끌기를 시작하면
    /// <c>true</c>를 돌려준다.
    /// </summary>
    public bool BeginPick(object? endpoint)
    {
        // Taps are ignored while a check is being judged, so links cannot change while CheckAsync
        // iterates and removes them.
        if (_isJudging) return false;

        if (endpoint is PhonicsMatchPicture picture)
        {
            // The word sound plays even for locked pictures, so a child can still hear a finished
            // pair.
            _ = HintSoundAsync(picture.Word);
            if (picture.IsLocked) return false;
            // 이미 맺은 선의 끝이면 그 선을 지운다.
            var linked = Links.FirstOrDefault(l => ReferenceEquals(l.Picture, picture));
            // Tapping an end of an existing link removes that link instead of starting a new one.
            // This keeps each picture and each letter in at most one link.
            if (linked is not null) { RemoveLink(linked); return false; }
            // 글자를 이미 골라 두었으면 클릭만으로 짝짓는다.
            if (_pickedLetter is not null) { Connect(picture, _pickedLetter); return false; }
            SelectPicture(picture);
            // 210 and 830 are the fixed X anchors of the picture and letter columns in the line
            // element's coordinates. Y is the row centre.
            StartDrag(PhonicsMatchLineBoard.PictureAnchorX, PhonicsMatchLineBoard.RowCenterY(picture.Row));
            return true;
        }

        if (endpoint is PhonicsMatchLetter letter)
        {
            if (letter.IsLocked) return false;
            // 이미 맺은 선의 끝이면 그 선을 지운다.
            var linked = Links.FirstOrDefault(l => ReferenceEquals(l.Letter, letter));
            if (linked is not null) { RemoveLink(linked); return false; }
            // 그림을 이미 골라 두었으면 클릭만으로 짝짓는다.
            if (_pickedPicture is not null) { Connect(_pickedPicture, letter); return false; }
            SelectLetter(letter);
            StartDrag(PhonicsMatchLineBoard.LetterAnchorX, PhonicsMatchLineBoard.RowCenterY(letter.Row));
            return true;
        }

        // A tap on empty space clears any pending selection.
        SelectPicture(null);
        return false;
    }

    /// <summary>끌기 동안 따라간다 — 뷰가 MouseMove마다 호출한다.</summary>
    public void DragTo(double x, double y)
    {
        if (!IsDragging) return;
        DragX2 = x;
        DragY2 = y;
    }

    /// <summary>끌기를 놓았다 — 반대편 항목 위였으면 짝을 짓는다.</summary>
    public void ReleaseOn(object? endpoint)
    {
        if (!IsDragging) return;
        IsDragging = false;
        // 그림에서 끌었으면 글자 위에서, 글자에서 끌었으면 그림 위에서 끝난다.
        if (endpoint is PhonicsMatchLetter letter && _pickedPicture is not null)
        {
            // Dropping on a locked or already linked target is refused, so each endpoint keeps at
            // most one link.
            if (letter.IsLocked || Links.Any(l => ReferenceEquals(l.Letter, letter))) { SelectPicture(null); return; }
            Connect(_pickedPicture, letter);
        }
        else if (endpoint is PhonicsMatchPicture picture && _pickedLetter is not null)
        {
            if (picture.IsLocked || Links.Any(l => ReferenceEquals(l.Picture, picture))) { SelectPicture(null); return; }
            Connect(picture, _pickedLetter);
        }
        else if (!(endpoint is PhonicsMatchPicture droppedPicture && ReferenceEquals(droppedPicture, _pickedPicture))
            && !(endpoint is PhonicsMatchLetter droppedLetter && ReferenceEquals(droppedLetter, _pickedLetter)))
        {
            SelectPicture(null);
        }
    }

    /// <summary>끌기를 거둔다.</summary>
    public void CancelDrag()
    {
        if (!IsDragging) return;
        IsDragging = false;
        SelectPicture(null);
    }

    private void StartDrag(double x, double y)
    {
        DragX1 = x;
        DragY1 = y;
        DragX2 = x;
        DragY2 = y;
        IsDragging = true;
    }

    private void SelectPicture(PhonicsMatchPicture? picture)
    {
        // Selection is exclusive: at most one picture or one letter is picked at any time.
        foreach (var p in Pictures) p.IsSelected = false;
        foreach (var l in Letters) l.IsSelected = false;
        _pickedLetter = null;
        _pickedPicture = picture;
        if (picture is not null) picture.IsSelected = true;
    }

    private void SelectLetter(PhonicsMatchLetter? letter)
    {
        foreach (var p in Pictures) p.IsSelected = false;
        foreach (var l in Letters) l.IsSelected = false;
        _pickedPicture = null;
        _pickedLetter = letter;
        if (letter is not null) letter.IsSelected = true;
    }

    private void Connect(PhonicsMatchPicture picture, PhonicsMatchLetter letter)
    {
        Links.Add(new PhonicsMatchLink(picture, letter));
        SelectPicture(null);
        UpdateCounter();
        UpdateHint();
        CheckCommand.RaiseCanExecuteChanged();
    }

    /// <summary>선을 지운다(양쪽이 다시 고를 수 있게 된다).</summary>
    private void RemoveLink(PhonicsMatchLink link)
    {
        Links.Remove(link);
        SelectPicture(null);
        UpdateCounter();
        UpdateHint();
        CheckCommand.RaiseCanExecuteChanged();
    }

    private void UpdateCounter() => CounterText = $"{Links.Count} / {Pictures.Count}";

    /// <summary>
    /// 힌트 — 두 번 확인한 다음부터, 아직 잇지 않은 그림 중 맨 앞의 것과 그 정답 글자를 깜박이게 한다.
    /// </summary>
    private void UpdateHint()
    {
        foreach (var p in Pictures) p.IsBlinking = false;
        foreach (var l in Letters) l.IsBlinking = false;
        // Blinking is cleared first, so a hint disappears whenever the state changes and is
        // recomputed.
        if (_checkCount < BlinkHintChecks) return;

        var target = Pictures.FirstOrDefault(p =>
            !p.IsLocked && Links.All(l => !ReferenceEquals(l.Picture, p)));
        if (target is null) return;
        var answer = Letters.FirstOrDefault(l => l.AnswerPictureIndex == target.Row);
        // No hint is shown if the correct letter is already in use, even by a wrong link. This
        // avoids blinking a letter the child cannot currently pick.
        if (answer is null || answer.IsLocked || Links.Any(l => ReferenceEquals(l.Letter, answer))) return;

        target.IsBlinking = true;
        answer.IsBlinking = true;
    }

    private bool CanCheck() => Pictures.Count > 0 && Links.Count == Pictures.Count && !_isJudging;

    /// <summary>
    /// 확인하기 — 모든 짝을 대조한다. 맞은 선은 고정돼 다시 지우지 못하고, 틀린 선은 잠시 보인 뒤 지워진다.
    /// 모두 맞으면 다음 스텝으로 넘긴다.
    /// </summary>
    private async Task CheckAsync()
    {
        // Double-check guard: the command can fire again before CanExecute refreshes.
        if (_isJudging || !CanCheck()) return;
        _isJudging = true;
        CheckCommand.RaiseCanExecuteChanged();
        var ct = _cts.Token;
        try
        {
            // Incremented before scoring, so the first check records answers and the second check
            // enables the hint.
            _checkCount++;
            var wrong = new List<PhonicsMatchLink>();

            // A snapshot is taken because Links is an observable collection bound to the view.
            foreach (var link in Links.ToList())
            {
                var correct = link.Letter.AnswerPictureIndex == link.Picture.Row;
                // 처음 확인할 때 찍은 답만 알린다.
                if (_checkCount == 1) RecordAnswer?.Invoke(link.Picture.Word, link.Letter.Text, correct);

                if (correct)
                {
                    // 맞은 선은 고정되고, 그 글자는 정답으로 드러난다.
                    link.IsCorrect = true;
                    link.Picture.IsLocked = true;
                    link.Letter.IsLocked = true;
                    link.Letter.IsAnswerRevealed = true;
                }
                else
                {
                    link.IsWrong = true;
                    wrong.Add(link);
                }
            }

            var allCorrect = wrong.Count == 0;
            _log.Info($"[PhonicsMatchLine] {_checkCount}번째 확인 — 맞은 짝 {Links.Count - wrong.Count} / 전체 {Links.Count}");

            await ShowFeedbackAsync(allCorrect, ct);

            if (allCorrect)
            {
                // The pause is awaited with the step token, so disposal during it skips
                // OnCompleted.
                await Task.Delay(PauseAfterMs, ct);
                _log.Info("[PhonicsMatchLine] 스텝 완료");
                OnCompleted?.Invoke();
                return;
            }
            // 틀린 선은 잠시 남겨 두었다가 지운다. 맞은 선은 그대로 남긴다.
            await Task.Delay(WrongLineMs, ct);
            // Only wrong links are removed. Correct links stay locked, so the counter resumes from
            // the locked count.
            foreach (var link in wrong) Links.Remove(link);
            SelectPicture(null);
            UpdateCounter();
            // Runs after removal so the hint can target a picture freed by a wrong link.
            UpdateHint();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Error("[PhonicsMatchLine] 채점 진행 오류", ex);
        }
        finally
        {
            // Reset in finally, so cancellation or an error never leaves the board locked in
            // judging state.
            _isJudging = false;
            CheckCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task HintSoundAsync(string word)
    {
        try
        {
            // Sound is fire-and-forget. Cancellation is swallowed here, and other errors are
            // already logged inside PlayWordSoundAsync.
            await PlayWordSoundAsync(word, _cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    private async Task ShowFeedbackAsync(bool correct, CancellationToken ct)
    {
        IsFeedbackCorrect = correct;
        FeedbackText = correct ? "CORRECT" : "WRONG";
        IsFeedbackVisible = true;
        try
        {
            await Task.Delay(FeedbackMs, ct);
        }
        finally
        {
            // In finally, so the overlay hides even when the delay is cancelled.
            IsFeedbackVisible = false;
        }
    }

    /// <summary>
    /// <paramref name="word"/> 단어의 소리를 재생하고 끝나기를 기다린다.
    /// 상한(8초)을 둬 재생 완료 신호가 오지 않아도 멈추지 않게 한다.
    /// </summary>
    private async Task PlayWordSoundAsync(string word, CancellationToken ct)
    {
        var path = PhonicsMediaPaths.WordSound(word);
        try
        {
            await _audioCache.PreloadAsync(path, ct);
            var bytes = _audioCache.GetCachedBytes(path);
            if (bytes is null)
            {
                _log.Info($"[PhonicsMatchLine] 음원 없음 — {path} (건너뜀)");
                return;
            }
            var playTask = _audioPlayer.PlayAsync(bytes, ct);
            // If the player never signals completion, playback is stopped after 8 seconds rather
            // than left waiting. The delay also honours the token.
            if (await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(8), ct)) != playTask)
            {
                _log.Info($"[PhonicsMatchLine] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {path}");
                _audioPlayer.Stop();
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers can tell cancellation apart from a playback failure.
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsMatchLineViewModel] 재생 실패 — {path}", ex);
        }
    }

    /// <summary>
    /// 그림을 받아 여백을 잘라 낸다. 받지 못하면 null이다.
    /// </summary>
    private static async Task<ImageSource?> LoadImageAsync(string url, CancellationToken ct)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url, ct);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
            // MemoryStream afterwards. Freeze lets the bitmap be used from the UI thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(bytes);
            bitmap.EndInit();
            bitmap.Freeze();
            return PhonicsPictureTrimmer.Trim(bitmap);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsMatchLineViewModel] 그림 미리받기 실패 — {url}", ex);
            return null;
        }
    }

    /// <summary>
    /// 그림 종횡비에 맞는 채우기 방식: 칸 비율과 가까우면(비율 0.6 이상) 칸 채우기(UniformToFill),
    /// 많이 다르면 내용을 모두 보이기(Uniform — 잘리지 않게).
    /// 칸 비율은 가로 172×세로 140이다.
    /// </summary>
    private static Stretch PickStretch(ImageSource img)
    {
        const double cellAspect = 172d / 140;
        // Zero size would divide by zero, so the default fill is used instead.
        if (img.Width <= 0 || img.Height <= 0) return Stretch.UniformToFill;
        var imgAspect = img.Width / img.Height;
        // Symmetric closeness: 1 is an exact match. For example, a square image gives 1/1.229 ≈
        // 0.81, which is filled, while a 3:1 image gives 1.229/3 ≈ 0.41, which is shown whole.
        var ratio = Math.Min(cellAspect / imgAspect, imgAspect / cellAspect);
        return ratio >= 0.6 ? Stretch.UniformToFill : Stretch.Uniform;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling stops the background image loads, the sound preloads and any pending
            // judging delay before the token source is disposed.
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}
