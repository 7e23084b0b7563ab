/*
 * Builds the portfolio board, where a student browses reading books, practises and records
 * chapters, reviews a dated history of recordings and follows a monthly contest of shared
 * recordings with claps and awards. InitializeAsync reads the student's reading level reset, the
 * story books, the nonfiction shelf and the recordings, then opens the book that holds the newest
 * recording. Recording state is merged per unit from the server list and the device's local rows
 * into _byUnit and _unitStory. Book counts, chapter states, hints and command availability are all
 * read from those two maps. Practice and record screens are shown by swapping Phase to a child
 * view model, and BackToBoardAsync sets Phase back to this. All playback shares one player, so
 * every play path calls StopPlayback first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Library.ViewModels;
using Selmelin.Learning.Portfolio.Services;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels
{
    /// <summary>
    /// The public Show* methods set board state straight from the data they are given, without
    /// network calls, so the same state can be driven from outside as well as by the loaders in
    /// this class.
    /// </summary>
    public class PortfolioViewModel : BaseViewModel
    {
        /// <summary>
        /// Menu keys are compared with MenuKey and with each PortfolioMenuItem.Key. SelectMenuAsync
        /// treats any key other than History and Mine as the Contest board.
        /// </summary>
        public const string MenuHistory = "HISTORY";
        public const string MenuMine = "MINE";
        public const string MenuShare = "SHARE";

        public const string AreaName = "PORTFOLIO";

        /// <summary>
        /// One HttpClient is shared by every instance, and only LoadPictureAsync uses it, to
        /// download image bytes.
        /// </summary>
        private static readonly HttpClient Http = new();

        private readonly DataDatabaseService _dataDb;
        private readonly ContentDatabaseService _contentDb;
        private readonly IScoringHost _host;
        private readonly PortfolioApiClient _api;
        private readonly ICdnService _cdn;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _player;
        private readonly IAudioRecorder _recorder;
        private readonly LibraryShelfClient _shelf;
        private readonly ISoundEffectPlayer _sounds;
        private readonly PortfolioRecordingStore _recordings;

        /// <summary>학년(level_reset)으로 고른 레벨. 없으면 전체.</summary>
        private int? _myLevel;
        /// <summary>
        /// Stays null when the shelf request failed or returned nothing. EmptyBooksText, TitleOf
        /// and WithCover then fall back to their defaults for nonfiction.
        /// </summary>
        private LibraryShelfList? _shelfList;
        /// <summary>
        /// Replaced on every PlayAsync call, so StopPlayback cancels only the most recent playback.
        /// </summary>
        private CancellationTokenSource? _playCts;

        /// <summary>Contest 판의 달. 0이면 이번 달.</summary>
        private int _contestYm;

        /// <summary>상장 언덕의 달. 0이면 Contest 판 바로 앞 달.</summary>
        private int _awardYm;

        /// <summary>
        /// Starts from the device clock. ShowClock can overwrite it with a month measured
        /// elsewhere, and ContestYm falls back to it whenever _contestYm is 0.
        /// </summary>
        private int _nowYm = PortfolioPolicy.YmOf(AppClock.Now);

        /// <summary>
        /// Holds only active books, keyed by book id. ShowBooks rebuilds it, and TitleOf uses it as
        /// the second title fallback.
        /// </summary>
        private Dictionary<int, ReadingBook> _booksById = new();
        /// <summary>
        /// Holds only active stories whose book is also active, so the _booksById[s.BookId] lookups
        /// in ShowBooks cannot miss.
        /// </summary>
        private Dictionary<int, ReadingStory> _storiesById = new();
        /// <summary>
        /// Holds one state per unit id, taken from the server row or a newer local row.
        /// RecordingCount therefore counts recorded chapters, not takes.
        /// </summary>
        private Dictionary<int, PortfolioRecordState> _byUnit = new();
        /// <summary>
        /// Every history entry, server and local, sorted newest first by ShowHistory. StopPlayback
        /// walks it to clear playing flags.
        /// </summary>
        private readonly List<PortfolioHistoryItem> _history = new();
        /// <summary>
        /// Maps each recorded unit id to its story id, with negatives clamped to 0. For nonfiction,
        /// the key is the book id, as IsRecordedNonfiction looks it up.
        /// </summary>
        private readonly Dictionary<int, int> _unitStory = new();

        private string _menuKey = MenuHistory;
        private LibraryAreaBand? _areaBand;
        /// <summary>
        /// Assigned in the constructor (Phase = this). Until then it is null.
        /// </summary>
        private object _phase;
        private PortfolioBookItem? _selectedBook;
        private PortfolioChapterItem? _selectedChapter;
        private string _noticeText = "";
        private long _shelfUsed;
        /// <summary>
        /// The default capacity applies until ShowShelf receives a positive capacity from the
        /// server.
        /// </summary>
        private long _shelfCap = PortfolioPolicy.ShelfCapBytes;
        private bool _isConfirmingDelete;
        private bool _isBusy;
        private bool _isPlaying;
        /// <summary>
        /// Used by IsMe only when _host is null.
        /// </summary>
        private int _selfId;

        /// <summary>받아 둔 논픽션 책 묶음 — 한 권에 한 번만 받아요.</summary>
        private readonly Dictionary<int, LibraryBookPackage> _packages = new();

        /// <summary>표지 그림 — 화면에 올라올 때 한 번만 받아요.</summary>
        private readonly Dictionary<string, Task<ImageSource?>> _covers = new();

        /// <summary>
        /// Story and nonfiction book items are built once per load. ShowArea copies one of these
        /// two lists into Books, depending on _area.
        /// </summary>
        private readonly List<PortfolioBookItem> _storyBooks = new();
        private readonly List<PortfolioBookItem> _nonfictionBooks = new();
        /// <summary>
        /// Only ever "STORY" or "NONFICTION". ShowArea maps any other value to "STORY".
        /// </summary>
        private string _area = "STORY";

        public ObservableCollection<PortfolioMenuItem> MenuItems { get; } = new();
        public ObservableCollection<PortfolioBookItem> Books { get; } = new();
        public ObservableCollection<PortfolioChapterItem> Chapters { get; } = new();
        public ObservableCollection<PortfolioSharedItem> SharedItems { get; } = new();
        public ObservableCollection<PortfolioAwardItem> AwardItems { get; } = new();
        public ObservableCollection<PortfolioHistoryMonth> HistoryMonths { get; } = new();
        public ObservableCollection<PortfolioHistoryPair> HistoryPairs { get; } = new();

        /// <summary>History 판 머리의 요약 줄.</summary>
        private string _historySummaryText = "";
        /// <summary>
        /// These read _history directly rather than HistoryMonths, and ShowHistory raises their
        /// change notifications after rebuilding.
        /// </summary>
        public bool HasHistory => _history.Count > 0;
        public bool HasPairs => HistoryPairs.Count > 0;
        public int HistoryCount => _history.Count;
        public string HistorySummaryText
        {
            get => _historySummaryText;
            private set => SetProperty(ref _historySummaryText, value);
        }
        public string HistoryEmptyText => "아직 녹음이 없어요 — [녹음하러 가기]를 눌러 첫 녹음을 남기면 여기부터 History 가 시작돼요";
        public string HistoryHintText => "녹음은 지워지지 않고 날짜별로 쌓여요 — 같은 챕터를 다시 녹음하면 «그때 · 지금»을 나란히 들을 수 있어요";

        /// <summary>지금 보고 있는 Contest 판의 달 — 자료로 알아낸 달.</summary>
        public int ContestYm => _contestYm != 0 ? _contestYm : _nowYm;
        /// <summary>
        /// The title follows ContestYm, so it changes when ShowContest or ShowClock changes either
        /// the contest month or the current month.
        /// </summary>
        public string ContestTitle => PortfolioPolicy.ContestTitle(ContestYm);
        /// <summary>
        /// Participants are distinct student ids among the shared rows, and "mine" counts rows
        /// flagged IsMine. For example, rows from students 7, 7 and 9, with one of them mine, give
        /// 2 participants and 1 of mine.
        /// </summary>
        public string ContestSubText =>
            $"{PortfolioPolicy.ContestPeriodText(ContestYm)} · 참가 {SharedItems.Select(s => s.Row.StudentId).Distinct().Count()}명 · 내 참가 {SharedItems.Count(s => s.IsMine)}개";
        public string ContestEmptyText => "아직 " + ContestTitle + " 참가작이 없어요 — 내 녹음에서 [Contest 에 내기]를 누르면 여기 올라와요";

        /// <summary>상장 언덕의 달 — 자료로 알아낸 달. 없으면 Contest 판 바로 앞 달.</summary>
        public int AwardYm => _awardYm != 0 ? _awardYm : PortfolioPolicy.PreviousYm(ContestYm);
        /// <summary>
        /// When no award month was supplied, AwardYm is the month before ContestYm, computed by
        /// PortfolioPolicy.PreviousYm.
        /// </summary>
        public string AwardTitle => PortfolioPolicy.HallTitle(AwardYm);
        /// <summary>
        /// Uses the last two digits of AwardYm as the month number shown in the text.
        /// </summary>
        public string AwardEmptyText => $"{AwardYm % 100}월 상은 선생님이 정하면 여기 올라와요";
        public bool HasAwards => AwardItems.Count > 0;

        /// <summary>
        /// The setter also raises IsHistory, IsMine and IsShare, because the views bind to those
        /// flags rather than to the key.
        /// </summary>
        public string MenuKey
        {
            get => _menuKey;
            private set
            {
                SetProperty(ref _menuKey, value);
                OnPropertyChanged(nameof(IsHistory));
                OnPropertyChanged(nameof(IsMine));
                OnPropertyChanged(nameof(IsShare));
            }
        }

        public bool IsHistory => MenuKey == MenuHistory;
        public bool IsMine => MenuKey == MenuMine;
        public bool IsShare => MenuKey == MenuShare;

        /// <summary>
        /// A new LibraryAreaBand is assigned on every area change, so binding to the instance
        /// refreshes the band.
        /// </summary>
        public LibraryAreaBand? AreaBand
        {
            get => _areaBand;
            private set => SetProperty(ref _areaBand, value);
        }
        public string Area => _area;
        public bool IsNonfictionArea => _area == "NONFICTION";

        /// <summary>DataTemplate 이 고르는 판 — 자기 자신이면 책 판, 아니면 연습·녹음 판.</summary>
        public object Phase
        {
            // A DataTemplate picks the board when this holds the view model itself, and the
            // practice or record screen when it holds a child view model.
            get => _phase;
            private set => SetProperty(ref _phase, value);
        }

        /// <summary>
        /// HasBook, HeadText and HeadSubText are derived from the selected book, so the setter
        /// raises them too.
        /// </summary>
        public PortfolioBookItem? SelectedBook
        {
            get => _selectedBook;
            private set
            {
                SetProperty(ref _selectedBook, value);
                OnPropertyChanged(nameof(HasBook));
                OnPropertyChanged(nameof(HeadText));
                OnPropertyChanged(nameof(HeadSubText));
            }
        }
        public bool HasBook => SelectedBook is not null;
        public string HeadText => SelectedBook?.Title ?? "책을 골라요";
        /// <summary>
        /// For nonfiction, the parts are joined only when non-empty, so an empty Korean title drops
        /// out instead of leaving a leading " · ".
        /// </summary>
        public string HeadSubText
        {
            get
            {
                var b = SelectedBook;
                if (b is not null)
                {
                    if (!b.IsNonfiction)
                        return $"{b.TitleKor} · {b.TotalChapters}챕터 · 녹음 {b.RecordedCount}";
                    return string.Join(" · ", new[]
                    {
                        b.TitleKor,
                        "논픽션 · 책 한 권",
                        b.HasRecording ? "녹음 있음" : "녹음 없음",
                    }.Where(t => t.Length > 0));
                }
                return "왼쪽에서 책 표지를 누르면 챕터가 보여요";
            }
        }

        /// <summary>
        /// Changing the chapter cancels any pending delete confirmation, so a confirm prompt never
        /// carries over to another chapter. Commands are refreshed because their CanExecute reads
        /// the selected chapter.
        /// </summary>
        public PortfolioChapterItem? SelectedChapter
        {
            get => _selectedChapter;
            private set
            {
                SetProperty(ref _selectedChapter, value);
                IsConfirmingDelete = false;
                OnPropertyChanged(nameof(HasChapter));
                OnPropertyChanged(nameof(ChapterHint));
                RefreshCommands();
            }
        }
        public bool HasChapter => SelectedChapter is not null;
        /// <summary>
        /// Both text and flag read the byte counters that ShowShelf sets. Full means used is at or
        /// above the cap.
        /// </summary>
        public string ShelfText => PortfolioPolicy.ShelfText(_shelfUsed, _shelfCap);
        public bool IsShelfFull => _shelfUsed >= _shelfCap;
        /// <summary>
        /// The setter raises DeleteText, whose wording depends on the selected chapter.
        /// </summary>
        public bool IsConfirmingDelete
        {
            get => _isConfirmingDelete;
            private set { SetProperty(ref _isConfirmingDelete, value); OnPropertyChanged(nameof(DeleteText)); }
        }
        /// <summary>
        /// Empty when no chapter is selected, so the prompt text is blank rather than naming a
        /// stale chapter.
        /// </summary>
        public string DeleteText => SelectedChapter is { } c
            ? $"«{c.Title}» 녹음을 지울까요? 지운 녹음은 되돌릴 수 없어요"
            : "";
        /// <summary>체크한 챕터 수 — 둘 이상이면 이어서 한 번에 녹음해요.</summary>
        public int CheckedCount => Chapters.Count(c => c.IsChecked);
        /// <summary>
        /// A bundle means two or more checked chapters. One checked chapter still counts as a
        /// single recording.
        /// </summary>
        public bool IsBundle => CheckedCount > 1;
        public string RecordText => IsBundle ? $"{CheckedCount}챕터 녹음" : "녹음하기";

        /// <summary>④ 지금 판에 맞는 안내 한 줄</summary>
        public string ChapterHint
        {
            // The checks run in priority order: a bundle of checked chapters wins, then no
            // selection, then the state of an existing recording (sending, shared this month with
            // or without claps, shared earlier, or not shared), and finally a chapter without a
            // recording.
            get
            {
                if (IsBundle)
                    return $"체크한 {CheckedCount}챕터를 이어서 녹음해요 — 녹음하다가 [다음 챕터]를 누르면 넘어가고, 챕터마다 따로 저장돼요";
                if (SelectedChapter is null)
                    return "챕터를 고르면 [연습하기] · [녹음하기]가 켜져요";
                if (SelectedChapter.State is not null)
                {
                    if (SelectedChapter.IsSending)
                        return "녹음을 선생님 컴퓨터로 보내는 중이에요 — 다 가면 Contest 에 낼 수 있어요";
                    if (SelectedChapter.IsShared)
                        return SelectedChapter.IsSharedThisMonth
                            ? (SelectedChapter.HasClaps
                                ? $"친구들이 박수를 {SelectedChapter.ClapCount}번 보냈어요 — 박수 수는 나와 선생님만 봐요"
                                : ContestTitle + " 에 참가 중이에요 — 친구들이 Contest 판에서 들을 수 있어요")
                            : "지난 달에 낸 녹음이에요 — [다시 내기]를 누르면 " + ContestTitle + " 에 다시 올라가요";
                    return "[Contest 에 내기]를 누르면 친구들이 듣고 박수를 보낼 수 있어요";
                }
                return "[연습하기]로 성우 따라 읽어 보고, [녹음하기]로 혼자 읽어 녹음해요";
            }
        }
        /// <summary>
        /// Most command CanExecute delegates test !IsBusy, so the setter refreshes them to grey the
        /// buttons out during loads.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set { SetProperty(ref _isBusy, value); RefreshCommands(); }
        }
        public string NoticeText
        {
            get => _noticeText;
            // HasNotice is derived from the text length, so an empty string hides the notice.
            private set { SetProperty(ref _noticeText, value); OnPropertyChanged(nameof(HasNotice)); }
        }
        public bool HasNotice => NoticeText.Length > 0;
        public bool IsPlaying
        {
            get => _isPlaying;
            // ListenText flips between the stop and listen labels, so it is raised together with
            // the flag.
            private set { SetProperty(ref _isPlaying, value); OnPropertyChanged(nameof(ListenText)); }
        }
        public string ListenText => IsPlaying ? "멈추기" : "들어보기";

        /// <summary>
        /// These counts cover one state per unit. Re-recording a chapter replaces its entry rather
        /// than adding one.
        /// </summary>
        public int RecordingCount => _byUnit.Count;
        public string RecordingCountText => RecordingCount.ToString();
        public int SharedCount => _byUnit.Values.Count(s => s.IsShared);
        public string SharedCountText => SharedCount.ToString();
        public int ClapTotal => _byUnit.Values.Sum(s => s.ClapCount);
        public string ClapTotalText => ClapTotal.ToString();

        public bool HasBooks => Books.Count > 0;
        public bool HasShared => SharedItems.Count > 0;
        /// <summary>
        /// Story area: the text depends on whether a level filter applies. Nonfiction area: a null
        /// shelf means loading failed, as opposed to an empty level.
        /// </summary>
        public string EmptyBooksText
        {
            get
            {
                if (!IsNonfictionArea)
                    return _myLevel is not null ? "이 레벨에는 아직 동화책이 없어요" : "아직 리딩 책이 없어요 — 리딩 학습을 시작하면 책이 보여요";
                if (_shelfList is null) return "논픽션 책장을 불러오지 못했어요 — 잠시 뒤 다시 열어 보세요";
                return "이 레벨에는 아직 논픽션 책이 없어요";
            }
        }

        public RelayCommand BackCommand { get; }
        public RelayCommand<string> SelectMenuCommand { get; }
        public RelayCommand<PortfolioBookItem> SelectBookCommand { get; }
        public RelayCommand<PortfolioChapterItem> SelectChapterCommand { get; }
        public RelayCommand PracticeCommand { get; }
        public RelayCommand RecordCommand { get; }
        public RelayCommand ListenCommand { get; }
        public RelayCommand ShareToggleCommand { get; }
        public RelayCommand DeleteCommand { get; }
        public RelayCommand ConfirmDeleteCommand { get; }
        public RelayCommand CancelDeleteCommand { get; }
        public RelayCommand<PortfolioSharedItem> PlaySharedCommand { get; }
        public RelayCommand<PortfolioAwardItem> PlayAwardCommand { get; }
        public RelayCommand<PortfolioHistoryItem> PlayHistoryCommand { get; }
        public RelayCommand GoRecordingCommand { get; }
        public RelayCommand<PortfolioSharedItem> ClapCommand { get; }
        public RelayCommand StopCommand { get; }

        /// <summary>
        /// Refreshes only the five chapter commands that have a CanExecute. Menu, back, play, clap
        /// and delete-confirm commands have none.
        /// </summary>
        private void RefreshCommands()
        {
            PracticeCommand.RaiseCanExecuteChanged();
            RecordCommand.RaiseCanExecuteChanged();
            ListenCommand.RaiseCanExecuteChanged();
            ShareToggleCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>연습·녹음에 들어갈 챕터들 — 체크한 챕터가 있으면 그것, 없으면 고른 챕터 하나.</summary>
        public IReadOnlyList<PortfolioChapterItem> TargetChapters()
        {
            // Checked chapters take precedence over the single selected chapter, in their list
            // order.
            var checkedOnes = Chapters.Where(c => c.IsChecked).ToList();
            if (checkedOnes.Count > 0) return checkedOnes;
            // Returns an empty list when nothing is selected or checked, which disables Practice
            // and Record.
            return SelectedChapter is { } one ? [one] : Array.Empty<PortfolioChapterItem>();
        }

        /// <summary>
        /// Only stores services, builds the three menu entries and commands, and shows the board.
        /// Loading happens in InitializeAsync, which must be called afterwards.
        /// </summary>
        public PortfolioViewModel(
            DataDatabaseService dataDb,
            ContentDatabaseService contentDb,
            IScoringHost host,
            PortfolioApiClient api,
            ICdnService cdn,
            IAudioCache audioCache,
            IAudioPlayer player,
            IAudioRecorder recorder,
            LibraryShelfClient shelf,
            ISoundEffectPlayer sounds,
            PortfolioRecordingStore recordings)
        {
            _dataDb = dataDb;
            _contentDb = contentDb;
            _host = host;
            _api = api;
            _cdn = cdn;
            _audioCache = audioCache;
            _player = player;
            _recorder = recorder;
            _shelf = shelf;
            _sounds = sounds;
            _recordings = recordings;

            // History starts switched on, matching the _menuKey default, so the first board is the
            // History board.
            MenuItems.Add(new PortfolioMenuItem { Key = MenuHistory, Label = "History", IconKey = "Calendar", IsOn = true });
            MenuItems.Add(new PortfolioMenuItem { Key = MenuMine, Label = "Recording", IconKey = "Mic" });
            MenuItems.Add(new PortfolioMenuItem { Key = MenuShare, Label = "Contest", IconKey = "Trophy" });

            // Playback is stopped before leaving, so audio does not keep running on the dashboard.
            BackCommand = new RelayCommand(async () =>
            {
                StopPlayback();
                await _host.GoDashboardAsync();
            });
            // A null menu key falls back to History.
            SelectMenuCommand = new RelayCommand<string>(async key => await SelectMenuAsync(key ?? MenuHistory));
            GoRecordingCommand = new RelayCommand(async () => await SelectMenuAsync(MenuMine));
            PlayHistoryCommand = new RelayCommand<PortfolioHistoryItem>(async item
                => { if (item is not null) await ToggleHistoryAsync(item); });
            SelectBookCommand = new RelayCommand<PortfolioBookItem>(async b => { if (b is not null) await SelectBookAsync(b); });
            // Accepts null, which clears the selection in SelectChapter.
            SelectChapterCommand = new RelayCommand<PortfolioChapterItem>(c => SelectChapter(c));
            PracticeCommand = new RelayCommand(PracticeAsync, () => TargetChapters().Count > 0 && !IsBusy);
            RecordCommand = new RelayCommand(RecordAsync, () => TargetChapters().Count > 0 && !IsBusy);
            ListenCommand = new RelayCommand(ToggleListenAsync, () => SelectedChapter?.CanListen == true && !IsBusy);
            ShareToggleCommand = new RelayCommand(ShareToggleAsync, () => (SelectedChapter?.CanShare == true) && !IsBusy);
            // Only raises the confirmation prompt. The actual deletion runs from
            // ConfirmDeleteCommand via DeleteAsync.
            DeleteCommand = new RelayCommand(() => IsConfirmingDelete = true, () => SelectedChapter?.HasRecording == true && !IsBusy);
            ConfirmDeleteCommand = new RelayCommand(DeleteAsync);
            CancelDeleteCommand = new RelayCommand(() => IsConfirmingDelete = false);
            PlaySharedCommand = new RelayCommand<PortfolioSharedItem>(async item => { if (item is not null) await ToggleSharedAsync(item); });
            PlayAwardCommand = new RelayCommand<PortfolioAwardItem>(async item => { if (item is not null) await ToggleAwardAsync(item); });
            ClapCommand = new RelayCommand<PortfolioSharedItem>(async item => { if (item is not null) await ClapAsync(item); });
            StopCommand = new RelayCommand(StopPlayback);
            // The band calls SelectAreaAsync when the student switches between story and
            // nonfiction.
            AreaBand = new LibraryAreaBand(_area, SelectAreaAsync);
            // Setting Phase to this shows the book board rather than a practice or record screen.
            Phase = this;
        }

        public async Task InitializeAsync()
        {
            // Any failure below leaves an empty board with a notice instead of a spinner, because
            // IsBusy is cleared in finally.
            IsBusy = true;
            try
            {
                int studentId = _host.StudentId;

                // The first item of the reset tuple becomes the level filter. A missing reset
                // leaves _myLevel null, which shows every level.
                var reset = await _dataDb.GetModuleLevelResetAsync(studentId, "READING");
                _myLevel = reset?.Item1;

                var books = await _contentDb.GetReadingBooksAsync();
                var stories = await _contentDb.GetReadingStoriesAllAsync();
                LibraryShelfList? shelf = null;
                // A shelf failure is tolerated. The nonfiction list then stays empty, and
                // EmptyBooksText explains why.
                try { shelf = await _shelf.GetShelfAsync(); }
                catch (Exception ex) { AppLog.Warn("[포트폴리오] 논픽션 책장 받기 실패 — 창구", ex); }

                // 서버 목록·이 기기 파일까지 — 책 목록을 만들기 전에 녹음부터 받아요
                await LoadRecordingsAsync();

                // ShowBooks and ShowNonfiction read _unitStory to keep recorded books from other
                // levels visible, so recordings have to be loaded before these calls.
                ShowBooks(books, stories);
                ShowNonfiction(shelf);

                // ③ 가장 최근 녹음이 있는 책을 고른 채로 들어간다 — History 판의 [새 녹음]이 바로 연습·녹음으로 가도록
                var latestUnit = _byUnit.Count == 0 ? 0
                    : _byUnit.OrderByDescending(kv => kv.Value.RecordedAt).Select(kv => kv.Key).First();
                var latest = _byUnit.Count == 0 ? null
                    : _unitStory.TryGetValue(latestUnit, out var lastStory) && PortfolioPolicy.IsNonfiction(lastStory)
                        ? _nonfictionBooks.FirstOrDefault(b => b.BookId == latestUnit)
                        : _storyBooks.FirstOrDefault(b => b.StoryId == lastStory);
                // 최근 녹음이 논픽션이면 논픽션 판을 열어요
                if (latest?.IsNonfiction == true)
                    ShowArea("NONFICTION");
                // Without any recording, the first book of the current area is opened instead.
                // With no books at all, nothing is selected.
                latest ??= Books.FirstOrDefault();
                if (latest is not null)
                    await SelectBookAsync(latest);
                // History is the starting menu, so its board is normally loaded here as well.
                if (IsHistory)
                    await LoadHistoryAsync();
            }
            catch (Exception ex)
            {
                // 대기 화면으로 남기지 않아요 — 빈 판에 이유를 띄우고 두어요
                AppLog.Warn("[포트폴리오] 화면 차리기 실패 — 교재·녹음 목록", ex);
                NoticeText = "책 목록을 불러오지 못했어요 — 잠시 뒤 다시 열어 보세요";
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// A null server answer does not stop loading: the notice is shown, local rows alone are
        /// merged, and the shelf counters keep their previous values.
        /// </summary>
        private async Task LoadRecordingsAsync()
        {
            var mine = await _api.GetMineAsync(_host.StudentId);
            if (mine is null)
                NoticeText = "선생님 컴퓨터에 못 물었어요 — 이 컴퓨터에 남은 녹음만 보여요";
            else
                ShowShelf(mine.UsedBytes, mine.CapBytes);
            // Missing server rows become an empty list, so ShowRecordings always receives both
            // sequences.
            IEnumerable<PortfolioRecordingRow> rows = mine?.Rows ?? new List<PortfolioRecordingRow>();
            var local = await LocalFilesAsync();
            ShowRecordings(rows, local);
        }

        /// <summary>
        /// Same fallback as LoadRecordingsAsync, but the history answer does not touch the shelf
        /// counters.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            var history = await _api.GetHistoryAsync(_host.StudentId);
            if (history is null)
                NoticeText = "선생님 컴퓨터에 못 물었어요 — 이 컴퓨터에 남은 녹음만 보여요";
            IEnumerable<PortfolioRecordingRow> rows = history?.Rows ?? new List<PortfolioRecordingRow>();
            var local = await LocalFilesAsync();
            ShowHistory(rows, local);
        }

        /// <summary>이 기기에 쌓인 녹음 이름표와 그 파일 자리</summary>
        private async Task<List<(PortfolioOutboxResult Row, string? LocalPath)>> LocalFilesAsync()
        {
            // Each local row is paired with the file path the recording store finds for its
            // student, unit and result uid. The path can be null when no file is found.
            var rows = await _dataDb.GetLocalPortfolioResultsOfAsync(_host.StudentId);
            return rows
                .Select(r => (r, _recordings.Find(r.StudentId, r.UnitId, r.ResultUid)))
                .ToList();
        }

        /// <summary>
        /// Rebuilds the lookup maps and then the story book list. Stories of inactive books are
        /// dropped with their books, and the result is sorted by level, book number, then story
        /// number.
        /// </summary>
        public void ShowBooks(IEnumerable<ReadingBook> books, IEnumerable<ReadingStory> stories)
        {
            _booksById = books.Where(b => b.IsActive == 1).ToDictionary(b => b.BookId);
            _storiesById = stories
                .Where(s => s.IsActive == 1 && _booksById.ContainsKey(s.BookId))
                .ToDictionary(s => s.StoryId);
            // A story with any recorded unit passes the level filter even when its book is at
            // another level.
            var recordedStories = _unitStory.Values.ToHashSet();
            _storyBooks.Clear();
            // 내 레벨의 동화만 — 다른 레벨이라도 녹음이 있는 이야기는 보여요
            foreach (var s in _storiesById.Values
                .Where(s => _booksById[s.BookId].IsFiction)
                .Where(s => _myLevel is null || _booksById[s.BookId].Level == _myLevel || recordedStories.Contains(s.StoryId))
                .OrderBy(s => _booksById[s.BookId].Level)
                .ThenBy(s => _booksById[s.BookId].BookNo)
                .ThenBy(s => s.StoryNo))
                _storyBooks.Add(NewBookItem(new PortfolioBookItem(s, _booksById[s.BookId])));
            // Republishes Books for the current area, so a reload also refreshes the visible list.
            ShowArea(_area);
        }

        /// <summary>
        /// Keeps the shelf for later title and cover lookups. Its cards use the same level rule as
        /// stories (at my level, no filter, or recorded) and are sorted by level, then book id.
        /// </summary>
        public void ShowNonfiction(LibraryShelfList? shelf)
        {
            _shelfList = shelf;
            _nonfictionBooks.Clear();
            // A null shelf gives an empty nonfiction list rather than an error.
            IEnumerable<LibraryBookCard> cards = shelf?.Books ?? new List<LibraryBookCard>();
            foreach (var card in cards
                .Where(c => _myLevel is null || c.Level == _myLevel || IsRecordedNonfiction(c.BookId))
                .OrderBy(c => c.Level)
                .ThenBy(c => c.BookId))
                _nonfictionBooks.Add(NewBookItem(new PortfolioBookItem(card)));
            ShowArea(_area);
        }

        public void ShowArea(string area)
        {
            // Any value other than "NONFICTION" selects "STORY".
            _area = area == "NONFICTION" ? "NONFICTION" : "STORY";
            AreaBand = new LibraryAreaBand(_area, SelectAreaAsync);
            Books.Clear();
            foreach (var b in _area == "NONFICTION" ? _nonfictionBooks : _storyBooks)
                Books.Add(b);
            // If the selected book is not in the new list, the book, its chapters and the chapter
            // selection are all cleared, so the board never shows chapters of a book that is not
            // listed.
            if (SelectedBook is { } selected && !Books.Contains(selected))
            {
                SelectedBook = null;
                Chapters.Clear();
                SelectChapter(null);
            }
            OnPropertyChanged(nameof(Area));
            OnPropertyChanged(nameof(IsNonfictionArea));
            OnPropertyChanged(nameof(HasBooks));
            OnPropertyChanged(nameof(EmptyBooksText));
        }

        /// <summary>
        /// Sets the recorded count before the item is shown. The cover download runs in the
        /// background and assigns Cover when it arrives, so the book appears at once without its
        /// picture.
        /// </summary>
        private PortfolioBookItem NewBookItem(PortfolioBookItem item)
        {
            item.RecordedCount = RecordedOf(item);
            if (!string.IsNullOrWhiteSpace(item.CoverUrl) && _cdn is not null)
                _ = LoadCoverAsync(item.CoverUrl, p => item.Cover = p);
            return item;
        }

        /// <summary>History 판에서 처음 들어오는 달 — 최신 메뉴를 고르는 대로 판을 받아요</summary>
        private async Task SelectMenuAsync(string key)
        {
            // Playback is stopped on every menu switch. Mine needs no download, because the
            // recordings were already loaded.
            StopPlayback();
            ShowMenu(key);
            if (key == MenuMine) return;
            IsBusy = true;
            try
            {
                // History reloads from the server each time it is chosen, so a recording saved
                // meanwhile appears.
                if (key == MenuHistory)
                {
                    await LoadHistoryAsync();
                    return;
                }
                var res = await _api.GetContestAsync(_host.StudentId);
                if (res is null)
                {
                    NoticeText = "선생님 컴퓨터에 못 물었어요 — Contest 판은 잠시 뒤 다시 열어요";
                    // On failure an empty contest with month 0 is shown, so ContestYm falls back
                    // to the current month and the empty text still names a month.
                    ShowContest(0, Array.Empty<PortfolioRecordingRow>());
                    return;
                }
                ShowContest(res.Ym, res.Rows, res.AwardYm, res.Awards);
            }
            catch (Exception ex)
            {
                AppLog.Warn(key == MenuHistory ? "[포트폴리오] History 판 받기 실패 — 창구" : "[포트폴리오] Contest 판 받기 실패 — 창구", ex);
            }
            finally { IsBusy = false; }
        }

        private Task SelectAreaAsync(string area)
        {
            // Playback is stopped before the book list changes under it.
            StopPlayback();
            ShowArea(area);
            // ShowArea has already cleared a selection that is not in the new list, so switching
            // areas usually opens the first book there. A selection that is still listed is kept.
            var first = SelectedBook is not null ? null : Books.FirstOrDefault();
            return first is null ? Task.CompletedTask : SelectBookAsync(first);
        }

        /// <summary>⑤ 이 책의 챕터들</summary>
        private async Task SelectBookAsync(PortfolioBookItem book)
        {
            // Stopping first prevents a previous chapter's audio from playing over a newly opened
            // book.
            StopPlayback();
            // 논픽션은 책 한 권이라 챕터 목록을 받지 않아요
            if (book.IsNonfiction)
            {
                // Called without units, so ShowChapters builds the single item from the book's
                // Card.
                ShowChapters(book);
                return;
            }
            IsBusy = true;
            try
            {
                // Units are read from the content database by story id, and ShowChapters filters
                // and orders them.
                var units = await _contentDb.GetReadingUnitsByStoryAsync(book.StoryId);
                ShowChapters(book, units);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[포트폴리오] 챕터 목록 받기 실패 — story={book.StoryId}", ex);
                NoticeText = "챕터 목록을 불러오지 못했어요";
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Flags each chapter item so only the chosen one is marked selected (none when null), then
        /// assigns SelectedChapter, whose setter refreshes hints and commands.
        /// </summary>
        private void SelectChapter(PortfolioChapterItem? chapter)
        {
            StopPlayback();
            foreach (var c in Chapters) c.IsSelected = ReferenceEquals(c, chapter);
            SelectedChapter = chapter;
        }

        /// <summary>고른 챕터들의 본문(문장 + 음원 + 시간표)을 챕터 순서대로 받아요</summary>
        private async Task<List<PortfolioChapterText>> LoadTextsAsync(IReadOnlyList<PortfolioChapterItem> chapters)
        {
            // The returned list follows the order of the given chapters. Chapters with nothing to
            // read are left out, so it can be shorter than the input.
            var texts = new List<PortfolioChapterText>();
            foreach (var c in chapters)
            {
                // Story chapters carry a Unit. Other chapters are nonfiction, and their UnitId is
                // used as the book id for the package download.
                if (c.Unit is { } unit)
                {
                    var sentences = await _contentDb.GetReadingSentencesByUnitAsync(c.UnitId);
                    if (sentences.Count == 0) continue;   // 문장이 없으면 연습·녹음할 것이 없어요
                    var lines = sentences.OrderBy(x => x.QueNo)
                        .Select(x => new PortfolioLine(x.QueNo, x.EngText, x.AudioStart, x.AudioEnd))
                        .ToList();
                    // The audio can be null when loading failed. The chapter is still added, so
                    // its text can be shown.
                    texts.Add(new PortfolioChapterText(c, lines, await LoadAudioAsync(unit.AudioUrl, c.UnitId)));
                    continue;
                }
                // Uses the cached package when one exists. A null package or one without sentences
                // skips the chapter silently.
                var package = await GetPackageAsync(c.UnitId);
                if (package is not null && package.Sentences.Count > 0)
                {
                    var lines = package.Sentences.OrderBy(x => x.SentenceNo)
                        .Select(x => new PortfolioLine(x.SentenceNo, x.EngText, x.AudioStart, x.AudioEnd))
                        .ToList();
                    texts.Add(new PortfolioChapterText(c, lines, await LoadAudioAsync(package.Book.AudioUrl, c.UnitId)));
                }
            }
            return texts;
        }

        /// <summary>
        /// Only successful packages are cached. A null result or an exception is retried on the
        /// next request.
        /// </summary>
        private async Task<LibraryBookPackage?> GetPackageAsync(int bookId)
        {
            if (_packages.TryGetValue(bookId, out var cached)) return cached;
            try
            {
                var package = await _shelf.GetBookAsync(bookId);
                if (package is not null) _packages[bookId] = package;
                return package;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[포트폴리오] 논픽션 책 받기 실패 — book={bookId}", ex);
                return null;
            }
        }

        /// <summary>첫 챕터의 그림 — 없으면 책 표지.</summary>
        private Task<ImageSource?> LoadFirstPictureAsync(PortfolioBookItem book, PortfolioChapterItem first)
            => LoadPictureAsync(first.Unit?.ImageUrl ?? book.CoverUrl, decodeWidth: 0);

        /// <summary>챕터 한 줄 — 한 챕터면 «Chapter n», 모아 들으면 «Chapter a – b · n챕터»</summary>
        private static string ChapterLineOf(IReadOnlyList<PortfolioChapterText> texts)
            => texts.Count == 1 ? texts[0].Title : $"Chapter {texts[0].Chapter.ChapterNo} – {texts[^1].Chapter.ChapterNo} · {texts.Count}챕터";

        /// <summary>
        /// Nonfiction books carry the extra EXPLORER tag in their level line.
        /// </summary>
        private static string LevelTextOf(PortfolioBookItem book)
            => book.IsNonfiction ? $"PORTFOLIO · EXPLORER · LEVEL {book.Level}" : $"PORTFOLIO · LEVEL {book.Level}";

        /// <summary>④ 연습하기 — 성우가 읽는 목소리에(문장 한 줄씩, 낭독구간) 짝 맞춰 따라 읽어요. 체크한 챕터면 그 챕터들이 이어서.</summary>
        private async Task PracticeAsync()
        {
            // Without a selected book or a target chapter there is nothing to open, and the
            // command quietly does nothing.
            if (SelectedBook is not { } book) return;
            var chapters = TargetChapters();
            if (chapters is null || chapters.Count == 0) return;
            StopPlayback();
            IsBusy = true;
            try
            {
                var texts = await LoadTextsAsync(chapters);
                if (texts.Count == 0)
                {
                    NoticeText = "이 챕터에는 아직 문장이 없어요";
                    return;
                }
                // The picture is taken from the first target chapter, even when that chapter was
                // dropped from texts for lacking sentences.
                var picture = await LoadFirstPictureAsync(book, chapters[0]);
                // The practice screen plays only the voiced segment of each line through the
                // shared player. It receives StopPlayer and BackToBoardAsync, so it can silence
                // audio and return to the board.
                var practice = new PortfolioPracticeViewModel(texts, book.Title, ChapterLineOf(texts), LevelTextOf(book),
                    book.CoverFill, picture,
                    (audio, start, end, ct) => _player.PlaySegmentAsync(audio, start, end, ct),
                    StopPlayer, () => BackToBoardAsync());
                // Showing the practice screen is only a Phase swap. The board's collections and
                // selection stay as they were, so returning restores the same view.
                Phase = practice;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[포트폴리오] 연습하기 열기 실패 — unit={chapters[0].UnitId}", ex);
                NoticeText = "연습 판을 열지 못했어요";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>④ 녹음하기 — 성우 목소리 없이 혼자 읽어 한 번에 녹음. 체크한 챕터면 그 챕터들이 이어서.</summary>
        private async Task RecordAsync()
        {
            // Guards and loading mirror PracticeAsync, but the screen built here records instead
            // of playing segments.
            if (SelectedBook is not { } book) return;
            var chapters = TargetChapters();
            if (chapters is null || chapters.Count == 0) return;
            StopPlayback();
            IsBusy = true;
            try
            {
                var texts = await LoadTextsAsync(chapters);
                if (texts.Count == 0)
                {
                    NoticeText = "이 챕터에는 아직 문장이 없어요";
                    return;
                }
                var picture = await LoadFirstPictureAsync(book, chapters[0]);
                // One record part per loaded chapter, with line numbers and English text only. The
                // recording screen gets no voice audio.
                var parts = texts.Select(t => new PortfolioRecordPart(t.Title,
                    t.Lines.Select(l => new PortfolioRecordLine(l.No, l.Eng)).ToList())).ToList();
                // The flag passed is true when any target chapter already has a recording. The
                // save callback receives the chapters in texts order, which SaveRecordingsAsync
                // pairs with the recorded pieces.
                var record = new PortfolioRecordViewModel(
                    parts, book.Title, LevelTextOf(book), book.CoverFill, picture,
                    texts.Any(t => t.Chapter.HasRecording),
                    _recorder, _player, _sounds,
                    pieces => SaveRecordingsAsync(book, texts.Select(t => t.Chapter).ToList(), pieces),
                    () => BackToBoardAsync());
                Phase = record;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[포트폴리오] 녹음하기 열기 실패 — unit={chapters[0].UnitId}", ex);
                NoticeText = "녹음 판을 열지 못했어요";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>⑥ 저장하기 — 챕터마다 이 기기에 파일로 두고 보낼 칸을 쌓아요</summary>
        private async Task SaveRecordingsAsync(PortfolioBookItem book, IReadOnlyList<PortfolioChapterItem> chapters,
            IReadOnlyList<PortfolioRecordPiece> pieces)
        {
            // 용량이 꽉 찼는데 또 녹음하면 — 쌓지 않고 되돌려 보내요
            if (_shelfUsed + pieces.Sum(p => PortfolioPolicy.EstimateBytes(p.Seconds)) > _shelfCap)
            {
                // Estimated sizes of all pieces are added to the current use before anything is
                // written. For example, used 90 plus an estimate of 15 against a cap of 100 gives
                // 105, so nothing is saved and the board returns with a notice.
                await BackToBoardAsync();
                NoticeText = "책장이 가득 찼어요 — 지울 녹음을 고른 뒤 다시 저장해요";
                return;
            }
            // Zip stops at the shorter list, so extra pieces or chapters are ignored. Each piece
            // first gets a local result row, then a file named by student, unit and the returned
            // uid. A failed file write is only logged, and its row remains.
            foreach (var (chapter, piece) in chapters.Zip(pieces))
            {
                var resultUid = await _dataDb.SavePortfolioResultAsync(_host.StudentId, book.BookId,
                    book.StoryId, chapter.UnitId, chapter.ChapterNo, book.Level, piece.Seconds, AppClock.Now);
                if (_recordings.Save(_host.StudentId, chapter.UnitId, resultUid, piece.Wav) is null)
                    AppLog.Warn($"[포트폴리오] 녹음 파일 저장 실패 — unit={chapter.UnitId} uid={resultUid}", null);
            }
            // 묶어 녹음 뒤에는 체크 칸을 비워요 — 다음엔 한 챕터부터 새로
            _sounds.Play(SoundEffect.RecordComplete);
            foreach (var p in Chapters) p.IsChecked = false;
            await BackToBoardAsync();
            // This interim notice is shown while the sync runs, and the final notice below
            // replaces it.
            NoticeText = pieces.Count > 1 ? $"{pieces.Count}챕터를 저장했어요 · 선생님 컴퓨터로 보내는 중" : "저장했어요 · 선생님 컴퓨터로 보내는 중";
            // 저장하자마자 한 번 보내 봐요 — 안 되면 다음 순찰이 이어받아요
            try { await _host.SyncNowAsync(); }
            catch (Exception ex) { AppLog.Warn("[포트폴리오] 지금 보내기 실패 — 다음 순찰에", ex); }
            // 목록을 다시 받아 아직 보내는 중인 챕터가 있는지 봐요
            await ReloadRecordingsAsync();
            // After the reload, the final wording depends on whether any saved chapter's state is
            // still flagged as sending.
            NoticeText = SavedNoticeOf(pieces.Count, chapters.Any(c => _byUnit.TryGetValue(c.UnitId, out var s) && s.IsSending));
        }

        /// <summary>저장 안내 — 다 보냈으면 «보냈어요», 아직 이면 «보내는 중».</summary>
        public static string SavedNoticeOf(int count, bool stillSending)
        {
            // For example, a count of 3 with stillSending false gives the three-chapter phrase
            // followed by the sent suffix.
            var sent = count > 1 ? $"{count}챕터를 저장했어요" : "저장했어요";
            if (!stillSending) return sent + " · 선생님 컴퓨터에 보냈어요";
            return sent + " · 선생님 컴퓨터로 보내는 중";
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed refresh after a save, share or delete never
        /// hides the notice already set.
        /// </summary>
        private async Task ReloadRecordingsAsync()
        {
            try { await LoadRecordingsAsync(); }
            catch (Exception ex) { AppLog.Warn("[포트폴리오] 녹음 목록 다시 받기 실패 — 창구", ex); }
        }

        /// <summary>
        /// Stops whichever child screen is showing and the player, then shows the board again. It
        /// completes synchronously.
        /// </summary>
        private async Task BackToBoardAsync()
        {
            (Phase as PortfolioPracticeViewModel)?.Stop();
            (Phase as PortfolioRecordViewModel)?.Stop();
            StopPlayer();
            Phase = this;
            await Task.CompletedTask;
        }

        /// <summary>⑤ 들어보기 — 이 기기 > 창구 순. 보낸 녹음은 파일이 지워져도 창구에서 받아 들려요</summary>
        private async Task ToggleListenAsync()
        {
            // The same command both starts and stops playback, depending on IsPlaying.
            if (IsPlaying) { StopPlayback(); return; }
            var state = SelectedChapter?.State;
            if (state is null) return;
            byte[]? bytes = null;
            try
            {
                // The local file is preferred. Otherwise the server copy is fetched by
                // ServerResultId. If neither yields bytes, or reading throws, the notice below is
                // shown.
                if (state.LocalPath is not null && File.Exists(state.LocalPath))
                    bytes = await File.ReadAllBytesAsync(state.LocalPath);
                else if (state.ServerResultId is { } sid)
                    bytes = await _api.GetMyAudioAsync(_host.StudentId, sid);
            }
            catch (Exception ex) { AppLog.Warn("[포트폴리오] 내 녹음 읽기 실패 — 파일·창구", ex); }
            if (bytes is null)
            {
                NoticeText = "녹음 소리를 아직 받지 못했어요";
                return;
            }
            await PlayAsync(bytes);
        }

        private async Task ToggleSharedAsync(PortfolioSharedItem item)
        {
            // Clicking the item that is already playing stops it. Clicking another item stops the
            // current one first.
            if (item.IsPlaying) { StopPlayback(); return; }
            StopPlayback();
            var bytes = await SharedAudioAsync(item.ResultId);
            if (bytes is null) return;
            item.IsPlaying = true;
            await PlayAsync(bytes);
            // PlayAsync returns when playback ends or is cancelled, so the flag is cleared in both
            // cases.
            item.IsPlaying = false;
        }

        /// <summary>History 녹음 — 같은 한 플레이어로 듣기·멈추기</summary>
        private async Task ToggleHistoryAsync(PortfolioHistoryItem item)
        {
            // Follows the same order as ToggleListenAsync: the device file first, then the server.
            if (item.IsPlaying) { StopPlayback(); return; }
            StopPlayback();
            // 이 기기에 남은 파일이 있으면 그것 — 없으면 창구에서 받아요
            byte[]? bytes = null;
            try
            {
                if (item.LocalPath is not null && File.Exists(item.LocalPath))
                    bytes = await File.ReadAllBytesAsync(item.LocalPath);
                else if (item.ResultId > 0)
                    bytes = await _api.GetMyAudioAsync(_host.StudentId, item.ResultId);
            }
            catch (Exception ex) { AppLog.Warn($"[포트폴리오] History 녹음 읽기 실패 — id={item.ResultId}", ex); }
            if (bytes is null)
            {
                NoticeText = "이 녹음 소리를 아직 받지 못했어요";
                return;
            }
            item.IsPlaying = true;
            await PlayAsync(bytes);
            item.IsPlaying = false;
        }

        /// <summary>상장 언덕도 듣기·멈추기 — 같은 창구 주소, 같은 한 플레이어</summary>
        private async Task ToggleAwardAsync(PortfolioAwardItem item)
        {
            // Award entries use the same shared-audio source and the same single player as contest
            // entries.
            if (item.IsPlaying) { StopPlayback(); return; }
            StopPlayback();
            var bytes = await SharedAudioAsync(item.ResultId);
            if (bytes is null) return;
            item.IsPlaying = true;
            await PlayAsync(bytes);
            item.IsPlaying = false;
        }

        /// <summary>
        /// Any failure is reduced to a null result plus a notice, so callers only need to check for
        /// null.
        /// </summary>
        private async Task<byte[]?> SharedAudioAsync(long resultId)
        {
            byte[]? bytes = null;
            try { bytes = await _api.GetSharedAudioAsync(resultId); }
            catch (Exception ex) { AppLog.Warn($"[포트폴리오] 참가작 녹음 받기 실패 — id={resultId}", ex); }
            if (bytes is null) NoticeText = "이 녹음은 지금 들을 수 없어요";
            return bytes;
        }

        /// <summary>⑨ 박수 — 한 사람이 낸 녹음엔 한 번만, 다시 누르면 거둬들여요</summary>
        private async Task ClapAsync(PortfolioSharedItem item)
        {
            // ClapCommand has no CanExecute, so the busy and CanClap checks are made here. The
            // call toggles between sending and withdrawing a clap.
            if (!item.CanClap || IsBusy) return;
            var on = !item.IsClappedByMe;
            IsBusy = true;
            try
            {
                if (!await _api.SetClapAsync(_host.StudentId, item.ResultId, on))
                {
                    NoticeText = "박수를 보내지 못했어요 — 선생님 컴퓨터에 못 물었어요";
                    return;
                }
                // The local flag changes only after the server confirmed, so a failed call leaves
                // the button as it was.
                item.IsClappedByMe = on;
                NoticeText = on ? item.StudentName + " 친구에게 박수를 보냈어요" : "박수를 거두었어요";
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// A fresh token source is made for each playback, and cancelling it through StopPlayback
        /// counts as a normal end.
        /// </summary>
        private async Task PlayAsync(byte[] bytes)
        {
            _playCts = new CancellationTokenSource();
            IsPlaying = true;
            try { await _player.PlayAsync(bytes, _playCts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Warn("[포트폴리오] 녹음 재생 실패 — 재생기", ex); }
            IsPlaying = false;
        }

        /// <summary>
        /// Clears every playing flag on the board, history and contest items alike, so only one
        /// thing ever appears to play.
        /// </summary>
        private void StopPlayback()
        {
            _playCts?.Cancel();
            StopPlayer();
            IsPlaying = false;
            foreach (var item in SharedItems) item.IsPlaying = false;
            foreach (var item in AwardItems) item.IsPlaying = false;
            foreach (var item in _history) item.IsPlaying = false;
        }

        /// <summary>
        /// Player errors are logged, so stopping never throws into the callers.
        /// </summary>
        private void StopPlayer()
        {
            try { _player?.Stop(); }
            catch (Exception ex) { AppLog.Warn("[포트폴리오] 재생 멈춤 실패 — 재생기", ex); }
        }

        /// <summary>③ Contest 참가 — 이번 달 판에 올리거나, 지난달 것을 다시 내거나, 이번 달 판에서 내려요.</summary>
        private async Task ShareToggleAsync()
        {
            // Needs a server result id, so a recording that has not reached the server cannot be
            // shared. Share is true when the recording is unshared or was shared in an earlier
            // month (resubmit), and false only when it is shared this month (withdraw).
            if (SelectedChapter?.State is not { ServerResultId: { } rid } state) return;
            var share = !state.IsShared || !state.IsSharedThisMonth;
            IsBusy = true;
            try
            {
                if (!await _api.SetSharedAsync(_host.StudentId, rid, share))
                {
                    NoticeText = "Contest 참가를 바꾸지 못했어요 — 선생님 컴퓨터에 못 물었어요";
                    return;
                }
                NoticeText = share
                    ? ContestTitle + " 에 냈어요 — 친구들이 Contest 판에서 들을 수 있어요"
                    : "Contest 에서 내렸어요";
                // Reloading refreshes the share month and flags that drive ChapterHint and the
                // share button.
                await ReloadRecordingsAsync();
            }
            finally { IsBusy = false; }
        }

        /// <summary>⑤ 지우기 — 창구에 보낸 녹음이면 창구부터, 그다음 이 기기 파일·이름표를 지워요.</summary>
        private async Task DeleteAsync()
        {
            var chapter = SelectedChapter;
            var state = chapter?.State;
            // The prompt is closed before anything else, even when there turns out to be nothing
            // to delete.
            IsConfirmingDelete = false;
            if (chapter is null || state is null) return;
            StopPlayback();
            IsBusy = true;
            try
            {
                // 서버(창구)에 보낸 녹음이면 창구부터 — 답이 없으면 지운 척을 하지 않아요.
                if (state.ServerResultId is { } rid && !await _api.DeleteAsync(_host.StudentId, rid))
                {
                    NoticeText = "지우지 못했어요 — 선생님 컴퓨터에 못 물었어요";
                    return;
                }
                // 이 기기 파일과 이름표도 지워요
                if (state.LocalPath is not null)
                    _recordings.Delete(state.LocalPath);
                if (state.LocalResultId is { } lid)
                    await _dataDb.DeletePortfolioResultAsync(lid);
                NoticeText = $"«{chapter.Title}» 녹음을 지웠어요";
                await ReloadRecordingsAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[포트폴리오] 녹음 지우기 실패 — unit={chapter.UnitId}", ex);
                NoticeText = "지우지 못했어요 — 잠시 뒤 다시 해 보세요";
            }
            finally { IsBusy = false; }
        }

        // ── 자료(그림·음원) ──

        /// <summary>CDN 에 싣는 자료는 묶음 쪽에 주소나 서명이라, 여기를 거쳐 바로 쓸 차림으로 받아요.</summary>
        private async Task<string> SignedUrlAsync(string url)
        {
            // An empty path gives an empty string, and callers treat empty as "no resource".
            // Absolute URIs are returned unchanged, and other paths are signed by the CDN service.
            if (string.IsNullOrWhiteSpace(url)) return "";
            if (Uri.TryCreate(url, UriKind.Absolute, out _)) return url;   // 이미 읽히는 주소
            try { return await _cdn.GetSignedUrlAsync(url); }
            catch (Exception ex)
            {
                AppLog.Warn("[포트폴리오] 자료 주소 서명 실패 — " + url, ex);
                return "";
            }
        }

        /// <summary>
        /// Downloads the audio into the cache, then returns the cached bytes for the signed URL.
        /// Failure yields null, and the chapter is then added without audio.
        /// </summary>
        private async Task<byte[]?> LoadAudioAsync(string path, int unitId)
        {
            var url = await SignedUrlAsync(path);
            if (url.Length == 0) return null;
            try
            {
                await _audioCache.PreloadAsync(url);
                return _audioCache.GetCachedBytes(url);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[포트폴리오] 챕터 음원 받기 실패 — unit={unitId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Failures, including an empty signed URL, become null, so a missing picture never stops a
        /// screen from opening.
        /// </summary>
        private async Task<ImageSource?> LoadPictureAsync(string url, int decodeWidth = 0)
        {
            var signed = await SignedUrlAsync(url);
            if (signed.Length == 0) return null;
            try
            {
                var bytes = await Http.GetByteArrayAsync(signed);
                var image = new BitmapImage();
                image.BeginInit();
                // Loading on EndInit and freezing means the bitmap no longer needs the stream and
                // can be shared across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;   // 카드 표지는 줄여서 올려요
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                AppLog.Warn("[포트폴리오] 그림 받기 실패 — " + url, ex);
                return null;
            }
        }

        /// <summary>같은 자료는 한 번만 받아요 — 여러 카드가 한꺼번에 그림을 요구해도 주소 하나당 받기 하나</summary>
        private Task<ImageSource?> CoverOf(string url)
        {
            // The task is cached rather than the image, so simultaneous requests for one URL share
            // one download. A null result stays cached as well.
            if (!_covers.TryGetValue(url, out var task))
                _covers[url] = task = LoadPictureAsync(url, decodeWidth: 420);
            return task;
        }

        /// <summary>표지가 올 때까지 기다렸다가 붙여요 — 없으면 그대로 두어요</summary>
        private async Task LoadCoverAsync(string url, Action<ImageSource?> put)
        {
            // A null image leaves the target unchanged, keeping whatever cover it already had.
            var image = await CoverOf(url);
            if (image is not null) put(image);
        }

        /// <summary>표지 주소를 찾아 그림이 오면 그 줄에 붙여요 — 논픽션은 책장 목록, 동화는 이야기에서.</summary>
        private T WithCover<T>(T row, int bookId, int storyId) where T : PortfolioCoverRow
        {
            // Story rows find their cover through the story. Nonfiction rows, identified by
            // PortfolioPolicy.IsNonfiction on the story id, find it through the shelf card with
            // the same book id. The row is returned at once, and the cover is attached later.
            var url = !PortfolioPolicy.IsNonfiction(storyId)
                ? (_storiesById.TryGetValue(storyId, out var story) ? story.CoverUrl : null)
                : _shelfList?.Books.FirstOrDefault(c => c.BookId == bookId)?.ImageUrl;
            if (!string.IsNullOrWhiteSpace(url) && _cdn is not null)
                _ = LoadCoverAsync(url, p => row.Cover = p);
            return row;
        }

        /// <summary>이 책에 녹음이 있는 챕터 수 — 논픽션은 한 권이라 0 또는 1.</summary>
        private int RecordedOf(PortfolioBookItem b)
        {
            // Counts units whose recorded story id matches the book's story. Nonfiction books
            // count 0 or 1.
            if (!b.IsNonfiction)
                return _unitStory.Count(kv => kv.Value == b.StoryId);
            return IsRecordedNonfiction(b.BookId) ? 1 : 0;
        }
        private bool IsRecordedNonfiction(int bookId)
            => _unitStory.TryGetValue(bookId, out var s) && PortfolioPolicy.IsNonfiction(s);

        /// <summary>History + 아직 보내지 않은 이 기기의 새 녹음 — 최신이 맨 위.</summary>
        public void ShowHistory(
            IEnumerable<PortfolioRecordingRow> server,
            IEnumerable<(PortfolioOutboxResult Row, string? LocalPath)>? local = null)
        {
            // Server rows come first. Local rows whose ResultUid is already on the server are
            // skipped, so a sent recording appears once.
            _history.Clear();
            var serverList = server.ToList();
            foreach (var r in serverList)
            {
                var (title, chapter) = TitleOf(r.BookId, r.StoryId, r.ChapterNo);
                _history.Add(WithCover(new PortfolioHistoryItem(r, title, chapter, null, false), r.BookId, r.StoryId));
            }
            foreach (var (row, path) in local ?? [])
            {
                if (serverList.Any(r => r.ResultUid == row.ResultUid)) continue;
                // A local-only recording is wrapped in a server-shaped row, so history items share
                // one type. It carries its file path and the local flag set to true.
                var fake = new PortfolioRecordingRow
                {
                    ResultUid = row.ResultUid, StudentId = row.StudentId, BookId = row.BookId,
                    StoryId = row.StoryId, UnitId = row.UnitId, ChapterNo = row.ChapterNo,
                    Level = row.Level, DurationSec = row.DurationSec, RecordedAt = row.RecordedAt,
                };
                var (t, ch) = TitleOf(fake.BookId, fake.StoryId, fake.ChapterNo);
                _history.Add(WithCover(new PortfolioHistoryItem(fake, t, ch, path, true),
                    fake.BookId, fake.StoryId));
            }
            // Sorted newest first. GroupBy keeps that order inside each group, so the first item
            // of each unit is its newest take and the only one marked IsLatest.
            _history.Sort((a, b) => b.RecordedAt.CompareTo(a.RecordedAt));
            foreach (var g in _history.GroupBy(h => h.UnitId))
            {
                var latest = g.First();
                foreach (var item in g) item.IsLatest = ReferenceEquals(item, latest);
            }

            // 권을 가리지 않고 월별로 묶어요 — 가장 최근 달이 맨 위, 같은 달 안은 최신이 맨 위
            HistoryMonths.Clear();
            // Months come out newest first, because grouping follows the sorted list.
            foreach (var month in _history.GroupBy(h => PortfolioPolicy.YmOf(h.RecordedAt)))
                HistoryMonths.Add(new PortfolioHistoryMonth(month.Key, month.ToList()));

            // ⑥ History 비교판 — 같은 챕터를 두 번 이상 녹음한 기록만 처음·지금으로 짝지어요
            HistoryPairs.Clear();
            // Only units with at least two takes form a pair: Last is the oldest take and First
            // the newest. For example, takes in March, April and May give the pair March vs May
            // with a count of 3.
            foreach (var g in _history.GroupBy(h => h.UnitId).Where(g => g.Count() >= 2))
                HistoryPairs.Add(new PortfolioHistoryPair(g.Last(), g.First(), g.Count()));
            HistorySummaryText = SummaryOf(_history);
            OnPropertyChanged(nameof(HasHistory));
            OnPropertyChanged(nameof(HasPairs));
            OnPropertyChanged(nameof(HistoryCount));
        }

        /// <summary>History 판 머리 — 첫 기록·총 시간·레벨(처음→지금)·받은 박수와 상장. 빈 목록이면 빈 글이에요.</summary>
        private static string SummaryOf(List<PortfolioHistoryItem> items)
        {
            // Relies on the list being sorted newest first, as ShowHistory leaves it: the last
            // item is the first recording and the first item is the latest.
            if (items.Count == 0) return "";
            // 목록은 최신이 맨 위 — 첫 기록은 마지막 칸, 지금은 첫 칸이에요
            var first = items[^1];
            var latest = items[0];
            var parts = new List<string>();
            parts.Add($"첫 녹음 {first.RecordedAt:yyyy년 M월 d일}");
            parts.Add($"모두 {items.Count}개");
            // Durations are summed over every history entry and formatted by
            // PortfolioPolicy.DurationText.
            parts.Add("총 " + PortfolioPolicy.DurationText(items.Sum(i => i.Row.DurationSec)));
            // 첫 기록보다 레벨이 바뀌었으면 «처음 → 지금»으로 같이 보여요
            parts.Add(first.Row.Level != latest.Row.Level
                ? $"레벨 {first.Row.Level} → {latest.Row.Level}"
                : $"레벨 {latest.Row.Level}");
            // 받은 박수와 상은 있을 때만 적어요
            var claps = items.Sum(i => i.ClapCount);
            // Claps and awards are added only when non-zero, so a new student's summary stays
            // short.
            if (claps > 0) parts.Add($"받은 박수 {claps}");
            var awards = items.Count(i => i.HasAward);
            if (awards > 0) parts.Add($"상 {awards}");
            return string.Join(" · ", parts);
        }

        public void ShowRecordings(IEnumerable<PortfolioRecordingRow> server,
            IEnumerable<(PortfolioOutboxResult Row, string? LocalPath)> local)
        {
            // A new dictionary replaces the old one. Chapter states are reassigned at the end of
            // this method.
            _byUnit = new Dictionary<int, PortfolioRecordState>();
            _unitStory.Clear();
            foreach (var r in server)
            {
                // SharedAt is parsed only for shared rows, and an unparsable date stays null. A
                // shared row with no date counts as shared this month.
                DateTime? sharedAt = r.IsShared && DateTime.TryParse(r.SharedAt, out var sa) ? sa : null;
                _byUnit[r.UnitId] = new PortfolioRecordState
                {
                    ServerResultId = r.ResultId,
                    ResultUid = r.ResultUid,
                    DurationSec = r.DurationSec,
                    RecordedAt = DateTime.TryParse(r.RecordedAt, out var ra) ? ra : DateTime.MinValue,
                    IsShared = r.IsShared,
                    ServerHasAudio = r.HasAudio,
                    SharedAt = sharedAt,
                    // 이번 Contest 판의 달에 낸 녹음인지
                    IsSharedThisMonth = r.IsShared && (sharedAt is null || PortfolioPolicy.YmOf(sharedAt.Value) == ContestYm),
                    ClapCount = Math.Max(0, r.ClapCount),
                };
                // Server rows give the story id for each unit, and later local rows can override
                // it.
                _unitStory[r.UnitId] = Math.Max(0, r.StoryId);
            }
            foreach (var (row, localPath) in local)
            {
                // A local row whose uid differs from the server's, or whose unit has no server
                // row, replaces the state unless it was already sent and a server row exists. A
                // local row with the same uid keeps the server state and adds its file path and
                // local id.
                if (!_byUnit.TryGetValue(row.UnitId, out var server2) || server2.ResultUid != row.ResultUid)
                {
                    if (row.IsSent == 1 && server2 is not null) continue;   // 이미 보낸 녹음이면 서버 칸을 그대로 둬요
                    _byUnit[row.UnitId] = new PortfolioRecordState
                    {
                        ResultUid = row.ResultUid,
                        DurationSec = row.DurationSec,
                        RecordedAt = DateTime.TryParse(row.RecordedAt, out var ra) ? ra : AppClock.Now,
                        LocalPath = localPath,
                        LocalResultId = row.ResultId,
                    };
                    _unitStory[row.UnitId] = Math.Max(0, row.StoryId);
                    continue;
                }
                _byUnit[row.UnitId] = new PortfolioRecordState
                {
                    ServerResultId = server2.ServerResultId,
                    ResultUid = server2.ResultUid,
                    DurationSec = server2.DurationSec,
                    RecordedAt = server2.RecordedAt,
                    IsShared = server2.IsShared,
                    SharedAt = server2.SharedAt,
                    IsSharedThisMonth = server2.IsSharedThisMonth,
                    ClapCount = server2.ClapCount,
                    ServerHasAudio = server2.ServerHasAudio,
                    LocalPath = localPath,
                    LocalResultId = row.ResultId,
                };
            }
            // 책마다 녹음이 있는 챕터 수를 다시 세어 둬요
            foreach (var b in _storyBooks.Concat(_nonfictionBooks)) b.RecordedCount = RecordedOf(b);
            // Chapters with no entry get a null State, which disables listening, sharing and
            // deleting for them.
            foreach (var c in Chapters) c.State = _byUnit.GetValueOrDefault(c.UnitId);
            OnPropertyChanged(nameof(RecordingCount));
            OnPropertyChanged(nameof(RecordingCountText));
            OnPropertyChanged(nameof(SharedCount));
            OnPropertyChanged(nameof(SharedCountText));
            OnPropertyChanged(nameof(ClapTotal));
            OnPropertyChanged(nameof(ClapTotalText));
            OnPropertyChanged(nameof(HeadSubText));   // ⑤ 책이 가진 녹음 수
            OnPropertyChanged(nameof(ChapterHint));
            RefreshCommands();
        }

        /// <summary>창구가 잰 이곳의 달 — 뒤틀린 기기 시각으로 달이 갈리지 않아요</summary>
        public void ShowClock(DateTime now)
        {
            // Updating the current month also re-raises every contest and award text, since
            // ContestYm may fall back to it.
            _nowYm = PortfolioPolicy.YmOf(now);
            OnContestChanged();
        }

        /// <summary>
        /// Marks the book selected, detaches handlers from the old chapter items before clearing
        /// them, then builds one item for a nonfiction card, or active units ordered by StoryUnitNo
        /// (falling back to UnitNo).
        /// </summary>
        public void ShowChapters(PortfolioBookItem book, IEnumerable<ReadingUnit>? units = null)
        {
            foreach (var b in Books) b.IsSelected = ReferenceEquals(b, book);
            SelectedBook = book;
            foreach (var c in Chapters) c.PropertyChanged -= OnChapterChanged;
            Chapters.Clear();
            IEnumerable<PortfolioChapterItem> items = book.Card is { } card
                ? new[] { new PortfolioChapterItem(card) }            // 논픽션은 한 칸 — 고를 챕터가 없어요
                : (units ?? [])
                    .Where(u => u.IsActive == 1)
                    .OrderBy(u => u.StoryUnitNo ?? u.UnitNo)
                    .Select(u => new PortfolioChapterItem(u));
            foreach (var c in items)
            {
                c.State = _byUnit.GetValueOrDefault(c.UnitId);
                // The handler makes a checkbox change refresh CheckedCount, hints and commands.
                c.PropertyChanged += OnChapterChanged;
                Chapters.Add(c);
            }
            // Opens on the first chapter that has a recording, or else on the first chapter.
            // OnCheckedChanged then resets the bundle texts for the new list.
            SelectChapter(Chapters.FirstOrDefault(c => c.HasRecording) ?? Chapters.FirstOrDefault());
            OnCheckedChanged();
        }

        /// <summary>챕터 칸을 체크하는 대로 연습·녹음 대상이 늘거나 줄어요</summary>
        private void OnChapterChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes matter here. Other chapter property changes are ignored.
            if (e.PropertyName == nameof(PortfolioChapterItem.IsChecked)) OnCheckedChanged();
        }

        private void OnCheckedChanged()
        {
            OnPropertyChanged(nameof(CheckedCount));
            OnPropertyChanged(nameof(IsBundle));
            OnPropertyChanged(nameof(RecordText));
            OnPropertyChanged(nameof(ChapterHint));
            RefreshCommands();
        }

        /// <summary>챕터 번호로 체크 칸을 골라요 — 체크할 수 있는 칸만</summary>
        public void ShowChecked(params int[] chapterNos)
        {
            // Checks exactly the listed chapter numbers among checkable chapters and unchecks all
            // others.
            foreach (var c in Chapters) c.IsChecked = c.CanCheck && chapterNos.Contains(c.ChapterNo);
        }

        public void ShowContest(int ym, IEnumerable<PortfolioRecordingRow> rows,
            int awardYm = 0, IEnumerable<PortfolioAwardRow>? awards = null)
        {
            // A month of 0 makes ContestYm follow the current month, and an award month of 0 makes
            // AwardYm the month before the contest.
            _contestYm = ym;
            // 상장 달 — 자료가 알려 준 그 달이에요
            _awardYm = awardYm;
            SharedItems.Clear();
            foreach (var r in rows)
            {
                var (title, chapter) = TitleOf(r.BookId, r.StoryId, r.ChapterNo);
                // Each row is marked as mine when its student id matches, and gets its cover
                // attached when the download finishes.
                SharedItems.Add(WithCover(new PortfolioSharedItem(r, title, chapter, IsMe(r.StudentId)),
                    r.BookId, r.StoryId));
            }
            AwardItems.Clear();
            foreach (var a in awards ?? [])
            {
                var (title, chapter) = TitleOf(a.BookId, a.StoryId, a.ChapterNo);
                AwardItems.Add(new PortfolioAwardItem(a, title, chapter, IsMe(a.StudentId)));
            }
            OnPropertyChanged(nameof(HasShared));
            OnPropertyChanged(nameof(HasAwards));
            OnContestChanged();
        }

        /// <summary>
        /// Compares with the host's student id, or with the id set by ShowSelf when there is no
        /// host.
        /// </summary>
        private bool IsMe(int studentId) => studentId == (_host?.StudentId ?? _selfId);

        public void ShowSelf(int studentId) => _selfId = studentId;

        /// <summary>책 이름 — 논픽션은 책장 목록에서, 동화는 이야기·책에서(있으면).</summary>
        private (string Title, string Chapter) TitleOf(int bookId, int storyId, int chapterNo)
        {
            // Nonfiction titles come from the shelf card, or a padded EX code when the card is
            // missing, with a fixed whole-book chapter label. Story titles fall back from story to
            // book to a numbered label.
            if (PortfolioPolicy.IsNonfiction(storyId))
                return (_shelfList?.Books.FirstOrDefault(c => c.BookId == bookId)?.Title
                        ?? $"EX-{bookId:0000}", "The Whole Book");
            return (_storiesById.TryGetValue(storyId, out var s) ? s.Title
                   : _booksById.TryGetValue(bookId, out var b) ? b.Title
                   : $"Book {bookId}", $"Chapter {chapterNo}");
        }

        private void OnContestChanged()
        {
            // Raises every text that depends on ContestYm or AwardYm, including ChapterHint, which
            // names the contest.
            foreach (var p in new[] { nameof(ContestYm), nameof(ContestTitle), nameof(ContestSubText), nameof(ContestEmptyText)
                , nameof(AwardYm), nameof(AwardTitle), nameof(AwardEmptyText), nameof(ChapterHint) })
                OnPropertyChanged(p);
        }

        public void ShowMenu(string key)
        {
            MenuKey = key;
            // Switches on only the menu item whose key matches.
            foreach (var m in MenuItems) m.IsOn = m.Key == key;
        }

        public void ShowNotice(string text) => NoticeText = text;

        public void ShowShelf(long usedBytes, long capBytes)
        {
            // Negative use is clamped to 0, and a non-positive capacity falls back to the default
            // cap.
            _shelfUsed = Math.Max(0, usedBytes);
            _shelfCap = capBytes > 0 ? capBytes : PortfolioPolicy.ShelfCapBytes;
            OnPropertyChanged(nameof(ShelfText));
            OnPropertyChanged(nameof(IsShelfFull));
        }

        /// <summary>
        /// Opens the prompt only when the selected chapter has a recording. Otherwise the flag is
        /// cleared.
        /// </summary>
        public void ShowDeleteConfirm() => IsConfirmingDelete = SelectedChapter?.HasRecording == true;

        /// <summary>
        /// Assigning a phase other than this shows that view; the board stays hidden until Phase is
        /// this again.
        /// </summary>
        public void ShowPhase(object phase) => Phase = phase;
    }
}
