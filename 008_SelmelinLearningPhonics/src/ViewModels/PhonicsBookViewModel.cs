/*
 * Loads one phonics unit's book pages from the content database, shows them one page at a time,
 * and plays word or letter sounds on request. InitializeAsync resets playback and the cancellation
 * source, builds the pages, then starts two fire-and-forget tasks. One preloads audio into the
 * cache; the other downloads pictures, and both are tied to the current token. Every new sound,
 * page change and back navigation first goes through StopSound, which stops the player, bumps a
 * generation counter and clears the playing flags. The two play methods rely on that shared state
 * so that only the newest request updates the UI.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.Learning.Phonics.Views;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Navigation;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>
/// 학습A > 파닉스 > 교재한권이야기(Phonics2) — 한 유닛의 교재 전경.
/// DB(phonics_unit/step/data)를 한 번에 읽어 쪽별 굵은 글씨(빈칸형) 목록과
/// 소리 버튼용 단어별 음원 경로(sound_url.filename)를 보유한다.
/// 빈칸형 쪽과 도입1② 그림형 묶음의 단어 그림은 연결(그림) 시작 전에 미리 받는다.
/// </summary>
public class PhonicsBookViewModel : BaseViewModel
{
    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdnService;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly NavigationService _navigation;
    private readonly LogService _log;
    private readonly IServiceProvider _services;

    /// <summary>
    /// One static client is shared by every instance; only LoadImageAsync uses it, for picture
    /// downloads.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>한 유닛의 전체 교재 쪽 목록</summary>
    public ObservableCollection<PhonicsBookPageItem> Pages { get; } = new();

    /// <summary>화면에 표시되는 쪽</summary>
    private PhonicsBookPageItem? _currentPage;
    public PhonicsBookPageItem? CurrentPage
    {
        get => _currentPage;
        set => SetProperty(ref _currentPage, value);
    }

    /// <summary>현재 재생 중인 단어 (연결 이탈·중복 재생 시 정리용)</summary>
    private PhonicsBookWordItem? _playing;
    /// <summary>
    /// Replaced on every InitializeAsync; background preloads and play methods capture its token,
    /// so cancelling it ends work from a previously loaded unit. StopSound does not cancel it.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>현재 쪽 위치 표시 — "2 / 3" (1쪽뿐이면 공백)</summary>
    private string _pageCountText = "";
    public string PageCountText
    {
        get => _pageCountText;
        set => SetProperty(ref _pageCountText, value);
    }

    /// <summary>
    /// Zero-based; GoToPage keeps it within 0..Pages.Count-1, and it is 0 when there are no pages.
    /// </summary>
    private int _pageIndex;
    private bool _hasPaging;
    public bool HasPaging
    {
        get => _hasPaging;
        set => SetProperty(ref _hasPaging, value);
    }

    private string _unitLabel = "";
    private string _unitHeader = "";
    private string _unitTitle = "";
    private string _courseTitle = "";
    public string UnitLabel
    {
        get => _unitLabel;
        set => SetProperty(ref _unitLabel, value);
    }
    public string UnitHeader
    {
        get => _unitHeader;
        set => SetProperty(ref _unitHeader, value);
    }
    public string UnitTitle
    {
        get => _unitTitle;
        set => SetProperty(ref _unitTitle, value);
    }
    public string CourseTitle
    {
        get => _courseTitle;
        set => SetProperty(ref _courseTitle, value);
    }

    private bool _isLoading;
    private bool _isEmpty;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    public bool IsEmpty
    {
        get => _isEmpty;
        set => SetProperty(ref _isEmpty, value);
    }

    public RelayCommand<PhonicsBookWordItem> PlayWordCommand { get; }
    /// <summary>도입1② 그림 묶음 — 대표 그림 옆 scene 버튼: 묶음 낱글자 등장</summary>
    public RelayCommand<PhonicsBookIntroStep> PlayLettersCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand PrevPageCommand { get; }
    public RelayCommand NextPageCommand { get; }

    public PhonicsBookViewModel(
        ContentDatabaseService contentDb,
        ICdnService cdnService,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        NavigationService navigation,
        LogService log,
        IServiceProvider services)
    {
        _contentDb = contentDb;
        _cdnService = cdnService;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _navigation = navigation;
        _log = log;
        _services = services;

        PlayWordCommand = new RelayCommand<PhonicsBookWordItem>(item => _ = PlayWordAsync(item));
        PlayLettersCommand = new RelayCommand<PhonicsBookIntroStep>(step => _ = PlayLettersAsync(step));
        // These CanExecute checks read _pageIndex and Pages.Count, and only GoToPage raises
        // CanExecuteChanged to re-evaluate them.
        PrevPageCommand = new RelayCommand(() => GoToPage(_pageIndex - 1), () => _pageIndex > 0);
        NextPageCommand = new RelayCommand(() => GoToPage(_pageIndex + 1), () => _pageIndex < Pages.Count - 1);
        BackCommand = new RelayCommand(() =>
        {
            StopSound();   // 돌아가기 = 도중 중단 — 계속 재생 없음
            // 진입 경로와 무관하게 도입 화면(PhonicsIntro)으로 일괄 복귀 — 경로 추적 불필요
            var introVm = _services.GetRequiredService<PhonicsIntroViewModel>();
            // RefreshAsync is not awaited, so navigation happens at once while the intro data
            // refreshes.
            _ = introVm.RefreshAsync();
            _navigation.Navigate(new PhonicsIntroView { DataContext = introVm });
        });
    }

    /// <summary>유닛의 교재를 불러와 쪽 목록을 만든다.</summary>
    public async Task InitializeAsync(long unitId, int unitNo, string unitTitle, string courseTitle)
    {
        IsLoading = true;
        try
        {
            StopSound();
            // Cancel before Dispose so preload tasks from a previous unit observe cancellation and
            // stop; the new source serves this unit only.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();

            // For unitNo 3 this gives "UNIT 03" and UnitHeader "Unit 3".
            UnitLabel = $"UNIT {unitNo:00}";
            UnitHeader = $"Unit {unitNo}";
            UnitTitle = unitTitle;
            CourseTitle = courseTitle;
            Pages.Clear();
            CurrentPage = null;

            var steps = await _contentDb.GetPhonicsStepsByUnitAsync(unitId);
            // Returns 0 when the unit or its course cannot be found; the value is used only in the
            // log line.
            var bookOrder = await GetBookOrderAsync(unitId);

            // 빈칸형 쪽 단어 + 도입1② 그림형 묶음 대표 그림·낱글자를 CDN에서 미리 받는다(연결 시작 전).
            var allWords = new List<string>();
            var pictureItems = new List<PhonicsBookWordItem>();
            var letterFiles = new List<string>();
            // The delegate lets page building fetch each step's data by step id from the database.
            foreach (var page in await PhonicsBookPageItem.BuildPagesAsync(
                         bookOrder, unitNo, unitTitle, steps,
                         id => _contentDb.GetPhonicsDataByStepAsync(id)))
            {
                Pages.Add(page);
                foreach (var w in page.Words)
                {
                    allWords.Add(w.Word);
                    // Every word is collected for audio, duplicates included, but only words on
                    // pages with HasPictures are queued for picture download.
                    if (page.HasPictures) pictureItems.Add(w);
                }
                foreach (var step in page.IntroSteps)
                    letterFiles.AddRange(step.Letters);
            }
            IsEmpty = Pages.Count == 0;
            HasPaging = Pages.Count > 1;
            // With no pages, GoToPage(0) clears CurrentPage and the counter instead of indexing.
            GoToPage(0);
            _log.Info($"[PhonicsBook] {bookOrder}권 유닛 {unitNo} 교재 — 쪽 {Pages.Count}개 / 칸 {allWords.Count}개 " +
                      $"(빈칸형 {Pages.Count(p => p.IsBlankType)}쪽 · 디자인 1·2 {Pages.Count(p => p.Design > 0)}쪽)");
            var ct = _cts.Token;
            // Case-insensitive de-duplication means "Cat" and "cat" are preloaded once.
            var words = allWords.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var letters = letterFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Words are preloaded one after another, then letters; the loop stops at the next item
            // once the token is cancelled.
            _ = Task.Run(async () =>
            {
                foreach (var w in words)
                {
                    if (ct.IsCancellationRequested) break;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w), ct);
                }
                foreach (var l in letters)
                {
                    if (ct.IsCancellationRequested) break;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.LetterSound(l), ct);
                }
            }, ct);
            // A failed picture is logged and the loop moves to the next item; only cancellation
            // ends the loop early.
            _ = Task.Run(async () =>
            {
                foreach (var item in pictureItems)
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        var url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(item.Word));
                        var img = await LoadImageAsync(url, ct);
                        // The token is re-checked after the download so a picture from an
                        // abandoned unit is not assigned; the assignment is marshalled to the UI
                        // thread and skipped if there is no Application.
                        if (img != null && !ct.IsCancellationRequested)
                            Application.Current?.Dispatcher.Invoke(() => item.Image = img);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        AppLog.Warn($"[PhonicsBookViewModel] 그림 미리받기 실패 — {item.Word}", ex);
                    }
                }
            }, ct);
        }
        finally
        {
            // Runs even if a database call throws, and that exception still reaches the caller;
            // the background tasks keep running after loading is cleared.
            IsLoading = false;
        }
    }

    /// <summary>화면에 표시할 쪽을 바꾸고 살아 있던 재생을 멈춘다 — 기존 재생은 항상 도중 중단(계속 재생 없음).</summary>
    private void GoToPage(int index)
    {
        // The empty branch does not call StopSound, unlike the paged branch.
        if (Pages.Count == 0)
        {
            CurrentPage = null;
            PageCountText = "";
            _pageIndex = 0;
        }
        else
        {
            StopSound();   // 쪽 바뀌면 이전 쪽 재생 무조건 중단 — 이어서 재생하지 않음
            // With 3 pages, index 5 clamps to 2 and index -1 clamps to 0.
            _pageIndex = Math.Clamp(index, 0, Pages.Count - 1);
            CurrentPage = Pages[_pageIndex];
            // Index 1 of 3 pages shows "2 / 3"; a one-page unit shows "1 / 1".
            PageCountText = $"{_pageIndex + 1} / {Pages.Count}";
        }
        PrevPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    /// <summary>단어 소리 버튼 — 해당 단어 음원 재생(누를 때마다 처음부터).</summary>
    private async Task PlayWordAsync(PhonicsBookWordItem? item)
    {
        // A missing or blank word returns without stopping whatever is already playing.
        if (item == null || string.IsNullOrWhiteSpace(item.Word)) return;
        StopSound();
        // StopSound does not cancel this token, so an earlier playback is ended by the player's
        // Stop call, not by cancellation.
        var ct = _cts.Token;
        _playing = item;
        item.IsPlaying = true;
        try
        {
            var path = PhonicsMediaPaths.WordSound(item.Word);
            await _audioCache.PreloadAsync(path, ct);
            // Null means the sound could not be cached; the method logs and returns, and finally
            // still clears the flag.
            var bytes = _audioCache.GetCachedBytes(path);
            if (bytes is null)
            {
                _log.Info($"[PhonicsBook] 음원 없음 — {path} (건너뜀)");
                return;
            }
            var playTask = _audioPlayer.PlayAsync(bytes, ct);
            // If the player has not signalled completion within 8 seconds, playback is stopped so
            // IsPlaying cannot stay set forever.
            var watchdog = Task.Delay(TimeSpan.FromSeconds(8), ct);
            if (await Task.WhenAny(playTask, watchdog) != playTask)
            {
                _log.Info($"[PhonicsBook] 재생 완료 신호 8초 초과 — 강제 정지: {path}");
                _audioPlayer.Stop();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsBookViewModel] 재생 실패 — {item.Word}", ex);
        }
        finally
        {
            item.IsPlaying = false;
            // IsPlaying on this item is always cleared, but _playing is cleared only if a newer
            // word has not replaced it.
            if (ReferenceEquals(_playing, item)) _playing = null;
        }
    }

    /// <summary>도입1② 그림 묶음 — 묶음의 낱글자 음원을 앞에서부터 이어 재생(scene 버튼).</summary>
    private async Task PlayLettersAsync(PhonicsBookIntroStep? step)
    {
        if (step == null || step.Letters.Count == 0) return;
        StopSound();
        var ct = _cts.Token;
        // Captured after StopSound has incremented the counter, so any later StopSound makes gen
        // differ from _playGeneration.
        var gen = _playGeneration;
        _playingIntro = step;
        step.IsPlaying = true;
        try
        {
            foreach (var letter in step.Letters)
            {
                // The generation check ends the sequence as soon as another word or group takes over
                // through StopSound, even when the token is not cancelled.
                if (ct.IsCancellationRequested || gen != _playGeneration) break;
                var path = PhonicsMediaPaths.LetterSound(letter);
                await _audioCache.PreloadAsync(path, ct);
                var bytes = _audioCache.GetCachedBytes(path);
                if (bytes is null)
                {
                    _log.Info($"[PhonicsBook] 낱글자 음원 없음 — {path} (건너뜀)");
                    // A missing letter sound is skipped without the 300 ms gap.
                    continue;
                }
                var playTask = _audioPlayer.PlayAsync(bytes, ct);
                // Each letter gets a 4-second watchdog, after which the player is stopped and the
                // next letter starts.
                if (await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(4), ct)) != playTask)
                    _audioPlayer.Stop();
                // The gap also follows the last letter; cancellation during it throws and is
                // caught below.
                await Task.Delay(300, ct);   // 낱글자 사이 짧은 간격
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn("[PhonicsBookViewModel] 낱글자 재생 실패", ex);
        }
        finally
        {
            // If a newer StopSound ran, it has already cleared the flags and a newer group may own
            // _playingIntro, so this call leaves them alone.
            if (gen == _playGeneration)
            {
                step.IsPlaying = false;
                if (ReferenceEquals(_playingIntro, step)) _playingIntro = null;
            }
        }
    }

    /// <summary>유닛이 속한 권(신1/신2) BookOrder — 강 단위는 없음.</summary>
    private async Task<int> GetBookOrderAsync(long unitId)
    {
        var unit = await _contentDb.GetPhonicsUnitAsync(unitId);
        if (unit == null) return 0;
        // All courses are loaded and matched by CourseId; a missing course also yields 0.
        var course = (await _contentDb.GetPhonicsCoursesAsync()).FirstOrDefault(c => c.CourseId == unit.CourseId);
        return course?.BookOrder ?? 0;
    }

    /// <summary>
    /// Holds the letter group whose sequence is playing, so StopSound can clear its flag.
    /// </summary>
    private PhonicsBookIntroStep? _playingIntro;
    /// <summary>
    /// Incremented by every StopSound; PlayLettersAsync compares it to detect that it has been
    /// superseded.
    /// </summary>
    private int _playGeneration;

    /// <summary>현재 재생 중인 소리(단어·낱글자) 정지 + 표시 해제.</summary>
    private void StopSound()
    {
        _audioPlayer.Stop();
        // Bumping the generation ends any running letter sequence at its next check, since the
        // token alone is not cancelled here.
        _playGeneration++;
        if (_playing != null) { _playing.IsPlaying = false; _playing = null; }
        if (_playingIntro != null) { _playingIntro.IsPlaying = false; _playingIntro = null; }
    }

    /// <summary>CDN 단어 그림을 받아 ImageSource로 만든다(화면 연결 전 미리받기용).</summary>
    private static async Task<ImageSource?> LoadImageAsync(string url, CancellationToken ct)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url, ct);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the image during EndInit, so the bitmap no longer needs the memory
            // stream afterwards.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(bytes);
            bmp.EndInit();
            // Freezing is required because the bitmap is created on a background task and then
            // assigned on the UI thread.
            bmp.Freeze();
            return Services.PhonicsPictureTrimmer.Trim(bmp);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsBookViewModel] 그림 미리받기 실패 — {url}", ex);
            return null;
        }
    }
}
