/*
 * Lets a reviewer page through a phonics book one page at a time. Picking a course loads its units
 * in order, turns each unit's steps into page items and fills Entries; Prev and Next then move the
 * selected entry through that list. Each course load cancels the previous course's token and
 * starts two background jobs: one warms the audio cache with word and letter clips, and the other
 * downloads pictures and attaches them to word items. Word and letter playback share one player,
 * and StopSound runs before each new sound or page change. InitializeAsync must run first to build
 * the course list.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Phonics.Views;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>
/// 원본 종이책 둘러보기(검수) — 파닉스 콘텐츠(§13)를 책 쪽을 한 장씩 넘기며 확인한다.
/// 권 → 유닛 → 책 쪽(<see cref="PhonicsBookPageItem"/>) 순으로 펼친다.
/// </summary>
public class PhonicsBookReviewViewModel : BaseViewModel
{
    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdnService;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly NavigationService _navigation;
    private readonly LogService _log;
    private readonly System.IServiceProvider _services;

    /// <summary>
    /// Shared by every instance and used only by LoadImageAsync for picture downloads.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Word card currently flagged as playing; StopSound and the finally block of PlayWordAsync
    /// clear it.
    /// </summary>
    private PhonicsBookWordItem _playing;
    private PhonicsBookReviewCourse _selectedCourse;
    private PhonicsBookReviewEntry _selectedEntry;
    private PhonicsBookPageItem _currentPage;
    private bool _isLoading;
    private PhonicsBookIntroStep _playingIntro;
    /// <summary>
    /// Bumped by each StopSound call; a running letter sequence compares its captured value with
    /// this to learn that it has been replaced.
    /// </summary>
    private int _playGeneration;
    /// <summary>
    /// Replaced on each course load; cancelling it ends that course's preload jobs and any playback
    /// that took its token.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public ObservableCollection<PhonicsBookReviewCourse> Courses { get; } = new();
    public ObservableCollection<PhonicsBookReviewEntry> Entries { get; } = new();

    public PhonicsBookReviewCourse SelectedCourse
    {
        get => _selectedCourse;
        set
        {
            // Reselecting the same course does not reload it.
            if (_selectedCourse == value)
                return;
            SetProperty(ref _selectedCourse, value);
            // Loading runs without being awaited, so the setter returns before Entries is filled;
            // a null value changes only the selection and leaves Entries as they were.
            if (value != null)
                _ = LoadCourseAsync(value);
        }
    }

    public PhonicsBookReviewEntry SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (_selectedEntry == value)
                return;
            // Stopping first keeps a sound started on the old page from running on into the new
            // one.
            StopSound();
            SetProperty(ref _selectedEntry, value);
            CurrentPage = value?.Page;
            UnitHeader = value != null ? $"Unit {value.UnitNo}" : "";
            // The position is one-based, so the third of twelve entries shows 3 / 12.
            PositionText = value != null ? $"{Entries.IndexOf(value) + 1} / {Entries.Count}" : "";
            // Prev and Next availability depends on the new index, so both commands are asked to
            // requery.
            PrevCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
        }
    }

    public PhonicsBookPageItem CurrentPage
    {
        get => _currentPage;
        set => SetProperty(ref _currentPage, value);
    }

    private string _unitHeader = "";
    private string _positionText = "";

    public string UnitHeader
    {
        get => _unitHeader;
        set => SetProperty(ref _unitHeader, value);
    }

    public string PositionText
    {
        get => _positionText;
        set => SetProperty(ref _positionText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public RelayCommand<PhonicsBookWordItem> PlayWordCommand { get; }
    public RelayCommand<PhonicsBookIntroStep> PlayLettersCommand { get; }
    public RelayCommand<PhonicsBookReviewCourse> SelectCourseCommand { get; }
    public RelayCommand PrevCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand ExitCommand { get; }

    public PhonicsBookReviewViewModel(
        ContentDatabaseService contentDb,
        ICdnService cdnService,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        NavigationService navigation,
        LogService log,
        System.IServiceProvider services)
    {
        _contentDb = contentDb;
        _cdnService = cdnService;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _navigation = navigation;
        _log = log;
        _services = services;

        // Playback commands discard the returned task, and each play method catches its own
        // failures.
        PlayWordCommand = new RelayCommand<PhonicsBookWordItem>(item => _ = PlayWordAsync(item));
        PlayLettersCommand = new RelayCommand<PhonicsBookIntroStep>(s => _ = PlayLettersAsync(s));
        SelectCourseCommand = new RelayCommand<PhonicsBookReviewCourse>(c => SelectedCourse = c);
        PrevCommand = new RelayCommand(() => Move(-1), () => CanMove(-1));
        NextCommand = new RelayCommand(() => Move(1), () => CanMove(1));
        // Leaving stops sound, resolves an intro view model from the container, starts its refresh
        // without waiting and then navigates.
        ExitCommand = new RelayCommand(() =>
        {
            StopSound();
            var vm = _services.GetRequiredService<PhonicsIntroViewModel>();
            _ = vm.RefreshAsync();
            _navigation.Navigate(new PhonicsIntroView { DataContext = vm });
        });
    }

    /// <summary>권 목록을 만들고 목록의 첫 권을 펼친다.</summary>
    public async Task InitializeAsync()
    {
        Courses.Clear();
        var courses = await _contentDb.GetPhonicsCoursesAsync();
        // Labels number courses by their position in the returned list starting at one, not by
        // BookOrder, so the third course gets 3 followed by the volume suffix.
        var order = 1;
        foreach (var c in courses)
            Courses.Add(new PhonicsBookReviewCourse { CourseId = c.CourseId, BookOrder = c.BookOrder, Label = $"{order++}권", Title = c.CourseTitle });
        foreach (var course in Courses)
            course.IsSelected = false;
        // Setting SelectedCourse starts the load without awaiting it; with no courses the
        // selection stays null and nothing loads.
        SelectedCourse = Courses.FirstOrDefault();
    }

    /// <summary>선택된 권의 유닛 → 스텝(→기본정보·디렉션)으로 내려가 책 쪽 목록<see cref="Entries"/>을 채우고, 음원·그림을 미리받기한다.</summary>
    private async Task LoadCourseAsync(PhonicsBookReviewCourse course)
    {
        IsLoading = true;
        try
        {
            // Only the course being loaded keeps IsSelected true, which marks it in the course
            // list.
            foreach (var c in Courses)
                c.IsSelected = c == course;

            StopSound();
            // Cancelling before replacing ends the previous course's preload jobs and any playback
            // holding its token; the new token is captured locally so this run's checks follow
            // only its own load.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            Entries.Clear();
            SelectedEntry = null;

            var allWords = new List<string>();
            var pictureItems = new List<PhonicsBookWordItem>();
            var letterFiles = new List<string>();
            var units = await _contentDb.GetPhonicsUnitsByCourseAsync(course.CourseId);
            // Units are walked in UnitNo order, so Entries runs front to back through the book.
            foreach (var unit in units.OrderBy(u => u.UnitNo))
            {
                var steps = await _contentDb.GetPhonicsStepsByUnitAsync(unit.UnitId);
                var pages = await PhonicsBookPageItem.BuildPagesAsync(course.BookOrder, unit.UnitNo, unit.UnitTitle, steps, id => _contentDb.GetPhonicsDataByStepAsync(id));
                // A newer course selection cancels this token during the awaits, and returning
                // here keeps the older load from appending more pages.
                if (ct.IsCancellationRequested)
                    return;
                foreach (var page in pages)
                {
                    Entries.Add(new PhonicsBookReviewEntry { UnitNo = unit.UnitNo, UnitTitle = unit.UnitTitle, Page = page });
                    foreach (var w in page.Words)
                    {
                        allWords.Add(w.Word);
                        // Every word goes to audio preload, but only words on pages that show
                        // pictures are queued for image download.
                        if (page.HasPictures)
                            pictureItems.Add(w);
                    }
                    foreach (var st in page.IntroSteps)
                        letterFiles.AddRange(st.Letters);
                }
            }

            if (ct.IsCancellationRequested)
                return;
            _log.Info($"[PhonicsBookReview] {course.Label} — 쪽 {Entries.Count}개 " +
                      $"(빈칸형 {Entries.Count(e => e.Page.IsBlankType)}쪽 · 디자인 1·2 {Entries.Count(e => e.Page.Design > 0)}쪽 / 카드 {allWords.Count}개)");

            // Opening on the first page also sets the header, position text and Prev/Next state.
            SelectedEntry = Entries.FirstOrDefault();

            // Case-insensitive de-duplication means a word stored as Cat and as cat is preloaded
            // once.
            var words = allWords.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            var letters = letterFiles.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            // Audio preloading runs off the UI thread, words first and then letters, and stops
            // before the next clip once the token is cancelled.
            _ = Task.Run(async () =>
            {
                foreach (var w in words)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w), ct);
                }
                foreach (var lf in letters)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.LetterSound(lf), ct);
                }
            }, ct);

            _ = Task.Run(async () =>
            {
                foreach (var item in pictureItems)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    try
                    {
                        var url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(item.Word));
                        var img = await LoadImageAsync(url, ct);
                        if (img != null && !ct.IsCancellationRequested)
                            Application.Current?.Dispatcher.Invoke(() => item.Image = img);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the whole picture job.
                        return;
                    }
                    catch (System.Exception ex)
                    {
                        // Any other failure skips just this picture, and the loop goes on with the
                        // next one.
                        AppLog.Warn($"[PhonicsBookReviewViewModel] 그림 미리받기 실패 — {item.Word}", ex);
                    }
                }
            }, ct);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanMove(int delta)
    {
        if (SelectedEntry == null)
            return false;
        // With 10 entries and index 9 selected, a delta of 1 gives 10, which is not below the
        // count, so Next is disabled.
        var index = Entries.IndexOf(SelectedEntry) + delta;
        return index >= 0 && index < Entries.Count;
    }

    private void Move(int delta)
    {
        // Move checks again because it can be reached while the command state is stale.
        if (!CanMove(delta))
            return;
        SelectedEntry = Entries[Entries.IndexOf(SelectedEntry) + delta];
    }

    private async Task PlayWordAsync(PhonicsBookWordItem item)
    {
        // A blank word has no clip path, so nothing is stopped or started.
        if (item == null || string.IsNullOrWhiteSpace(item.Word))
            return;
        StopSound();
        // The token is read after StopSound, so a course switch cancels this play, while a newer
        // play ends it by stopping the shared player.
        var ct = _cts.Token;
        _playing = item;
        item.IsPlaying = true;
        try
        {
            var path = PhonicsMediaPaths.WordSound(item.Word);
            await _audioCache.PreloadAsync(path, ct);
            // After preloading, a null lookup means the clip could not be obtained, and the card
            // is skipped with a log line.
            var bytes = _audioCache.GetCachedBytes(path);
            if (bytes == null)
            {
                _log.Info($"[PhonicsBookReview] 음원 없음 — {path} (건너뜀)");
                return;
            }
            var play = _audioPlayer.PlayAsync(bytes, ct);
            // Playback is capped at eight seconds: if the delay finishes or is cancelled first,
            // the player is stopped, while a 3-second clip wins the race and nothing is stopped.
            if (await Task.WhenAny(play, Task.Delay(TimeSpan.FromSeconds(8), ct)) != play)
                _audioPlayer.Stop();
        }
        catch (OperationCanceledException)
        {
            // 다른 카드 재생/화면 이탈로 밀림
        }
        catch (System.Exception ex)
        {
            AppLog.Warn($"[PhonicsBookReviewViewModel] 재생 실패 — {item.Word}", ex);
        }
        finally
        {
            item.IsPlaying = false;
            // Another card may have taken _playing meanwhile, so it is cleared only if it still
            // points to this item.
            if (_playing == item)
                _playing = null;
        }
    }

    private async Task PlayLettersAsync(PhonicsBookIntroStep step)
    {
        if (step == null || step.Letters.Count == 0)
            return;
        StopSound();
        var ct = _cts.Token;
        // The captured generation lets this loop and its finally block tell whether a later
        // StopSound has superseded it.
        var gen = _playGeneration;
        _playingIntro = step;
        step.IsPlaying = true;
        try
        {
            foreach (var letter in step.Letters)
            {
                // Stops between letters once another sound has taken over, because StopSound
                // moves _playGeneration on, also when the same group is played again.
                if (ct.IsCancellationRequested || gen != _playGeneration)
                    break;
                var path = PhonicsMediaPaths.LetterSound(letter);
                await _audioCache.PreloadAsync(path, ct);
                var bytes = _audioCache.GetCachedBytes(path);
                // A letter without a clip is skipped and the rest still play.
                if (bytes == null)
                    continue;
                var play = _audioPlayer.PlayAsync(bytes, ct);
                // Each letter gets at most four seconds and then a 300 ms pause, so three letters
                // take at most about 12.9 seconds of playing and pausing.
                if (await Task.WhenAny(play, Task.Delay(TimeSpan.FromSeconds(4), ct)) != play)
                    _audioPlayer.Stop();
                await Task.Delay(300, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // 다른 재생/화면 이탈로 밀림
        }
        catch (System.Exception ex)
        {
            AppLog.Warn("[PhonicsBookReviewViewModel] 낱글자 재생 실패", ex);
        }
        finally
        {
            // If the user taps the same step during the second letter, StopSound moves the
            // generation from 5 to 6 and the new run sets IsPlaying; this older run sees 5 against
            // 6, so it leaves the flag alone instead of clearing the new run's state.
            if (gen == _playGeneration)
            {
                step.IsPlaying = false;
                if (_playingIntro == step)
                    _playingIntro = null;
            }
        }
    }

    private void StopSound()
    {
        _audioPlayer.Stop();
        // Advancing the generation is what makes a running letter sequence break before its next
        // letter.
        _playGeneration++;
        if (_playing != null)
        {
            _playing.IsPlaying = false;
            _playing = null;
        }
        if (_playingIntro != null)
        {
            _playingIntro.IsPlaying = false;
            _playingIntro = null;
        }
    }

    private static async Task<ImageSource> LoadImageAsync(string url, CancellationToken ct)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url, ct);

            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs the
            // memory stream afterwards.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.StreamSource = new MemoryStream(bytes);
            source.EndInit();
            // Freezing makes the bitmap readable from the UI thread even though it is built on a
            // pool thread.
            source.Freeze();
            return PhonicsPictureTrimmer.Trim(source);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the calling loop ends instead of treating it as a failed
            // download.
            throw;
        }
        catch (System.Exception ex)
        {
            // Only the part of the URL before the query string is logged.
            AppLog.Warn($"[PhonicsBookReviewViewModel] 그림 미리받기 실패 — {url?.Split('?')[0]}", ex);
            return null;
        }
    }
}

/// <summary>검수 화면 권 목록의 한 항목.</summary>
public class PhonicsBookReviewCourse : BaseViewModel
{
    /// <summary>
    /// Set by LoadCourseAsync so that only the course being loaded is true; the change is raised so
    /// the course list can redraw.
    /// </summary>
    private bool _isSelected;

    public long CourseId { get; set; }
    public int BookOrder { get; set; }
    public string Label { get; set; } = "";
    public string Title { get; set; } = "";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>책 쪽 한 쪽(또는 옛 카드 한 장)을 나타내는 항목.</summary>
public class PhonicsBookReviewEntry
{
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = "";
    /// <summary>
    /// Line1 and Line2 read Page's fields directly, so Page must be set before they are read;
    /// LoadCourseAsync sets it when it creates each entry.
    /// </summary>
    public PhonicsBookPageItem Page { get; set; }

    /// <summary>"Unit 6 · 23쪽 · 스텝 이름" 꼴의 첫 줄.</summary>
    public string Line1 => $"Unit {UnitNo} · {Page.Page}쪽 · {Page.StepLabel}";

    /// <summary>옛 카드에만 붙는 표시(§13.2).</summary>
    public string Line2 => Page.IsLegacy ? $"(옛 칸) {Page.Direction}" : Page.Direction;

    /// <summary>
    /// True for each page that is not legacy, the inverse of Page.IsLegacy.
    /// </summary>
    public bool IsBlankType => !Page.IsLegacy;
}
