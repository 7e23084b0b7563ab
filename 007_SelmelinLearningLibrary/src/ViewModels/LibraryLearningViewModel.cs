/*
 * Runs the library learning screens by setting CurrentPhaseViewModel to a shelf, book,
 * story-chapter or mock-test phase view model, and gives each one callbacks that return control
 * here. Three flows share the class: nonfiction books opened from a shelf, story books split into
 * chapters, and mock-test days. The mock-test days also serve the Reading2 mode that
 * InitializeReading2Async turns on. Content comes from the content database and the shelf client,
 * and pictures and audio come through signed CDN paths. Step results go into the local data
 * database, and then a host sync is started without waiting for it. Book and chapter progress
 * share _bookRecord, _bookResultId and _bookOpenedAt, and mock days share _mockDay, _mockRecord
 * and _mockResultId, so each open method resets these before it shows its first screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Shared.Academy;
using Selmelin.Shared.Logging;
using Selmelin.Shared.Scoring;
using Selmelin.Learning.Library.Services;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.Learning.Library.ViewModels.Phases.Mock;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.Learning.Kit.Network;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels
{
    public class LibraryLearningViewModel : BaseViewModel
    {
        /// <summary>
        /// One HttpClient shared by every instance. Only LoadImageAsync uses it, to download
        /// picture bytes after the CDN path has been signed.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly ILearningHost _host;
        private readonly LibraryShelfClient _client;
        private readonly ICdnService _cdn;
        private readonly IAudioPlayer _player;
        private readonly IAudioCache _audioCache;
        private readonly IAudioRecorder _recorder;
        private readonly IReadingListenScorer _scorer;
        private readonly IVadDetector _vad;
        private readonly ISoundEffectPlayer _sounds;
        private readonly ContentDatabaseService _content;
        private readonly DataDatabaseService _dataDb;
        private readonly LibraryAreaMemory _areas;
        private readonly StudentRecordApiClient _unitRecords;
        private readonly LibraryMockResultStore _store;
        private readonly IGptClient _englishGrader;
        /// <summary>
        /// Starts as an empty record set so a shelf can be built before LoadRecordsAsync runs. Each
        /// load replaces it, and OpenChapterAsync adds new chapter records to its Books list.
        /// </summary>
        private LibraryStudentRecords _records = new LibraryStudentRecords();
        private LibraryShelfList _shelf;
        private LibraryBookPackage _book;
        /// <summary>
        /// Bytes of the whole audio file for the open book or chapter. It is null when there is no
        /// audio path or the load failed. Sentence playback plays a segment of it using each
        /// sentence's AudioStart and AudioEnd.
        /// </summary>
        private byte[] _bookAudio;
        private ImageSource _bookPicture;
        /// <summary>
        /// Progress record for the open book or chapter. The book and story flows both use it, and
        /// RecordStepAsync updates it in place.
        /// </summary>
        private LibraryBookRecord _bookRecord;
        /// <summary>
        /// Local result row for _bookRecord. Zero means no row exists yet, and EnsureBookRowAsync
        /// opens one on the first recorded step and caches the id here.
        /// </summary>
        private long _bookResultId;
        /// <summary>
        /// Set when a book or chapter opens. RecordStepAsync subtracts it from the current time to
        /// get the seconds passed to CompleteLibraryBookAsync.
        /// </summary>
        private DateTime _bookOpenedAt;
        // --- 리딩2 — 비워 두면 평소 라이브러리, InitializeReading2Async 가 채우면 리딩2 흐름 ---
        private bool _r2Mode;
        /// <summary>
        /// Reading2 level taken from the student's roadmap position. It is 0 when the student has
        /// no READING2 entry, and the level check then rejects that value.
        /// </summary>
        private int _r2Level;
        private int _r2Pace = 1;
        /// <summary>
        /// Unit (day) numbers the student should study in Reading2, built as a consecutive range in
        /// InitializeReading2Async. The intro lists these days in order, and the host slot reports
        /// a day's position in this list.
        /// </summary>
        private List<int> _r2Days = new List<int>();
        /// <summary>
        /// Inning number returned by the host ticket for the open Reading2 day. It is passed to the
        /// day view, and outside Reading2 the day view receives 1.
        /// </summary>
        private int _r2Inning = 1;
        private IReadOnlyList<MocktestShelfDay> _r2Shelf = System.Array.Empty<MocktestShelfDay>();
        private List<ReadingBook> _storyBooks = new List<ReadingBook>();
        private List<ReadingStory> _stories = new List<ReadingStory>();
        private ReadingBook _storyBook;
        private ReadingStory _story;
        private ImageSource _storyCover;
        private ReadingUnit _chapter;
        private List<ReadingUnit> _chapters = new List<ReadingUnit>();
        private List<ReadingSentence> _chapterSentences = new List<ReadingSentence>();
        private List<ReadingWordItem> _chapterWords = new List<ReadingWordItem>();
        private List<ReadingQuiz> _chapterQuizzes;
        /// <summary>
        /// Which chapter steps are available, indexed by the step numbers StartChapterStepAsync
        /// uses. NextChapterStep, the NextText labels and chapter completion in RecordStepAsync all
        /// read it.
        /// </summary>
        private bool[] _chapterOpen = System.Array.Empty<bool>();
        private ImageSource _chapterPicture;
        /// <summary>표지 그림을 받을 때의 디코딩 폭(픽셀).</summary>
        private const int CoverDecodeWidth = 416;
        /// <summary>페이지 그림을 받을 때의 디코딩 폭(픽셀).</summary>
        private const int PageDecodeWidth = 1080;
        /// <summary>화면 전체에 까는 큰 그림의 디코딩 폭(픽셀).</summary>
        private const int BackdropDecodeWidth = 1920;
        /// <summary>
        /// Level of the mock shelf on screen. OpenMockDayAsync loads days from it and the long
        /// sample copies it.
        /// </summary>
        private int _mockLevel;
        /// <summary>
        /// Student's reading level. Null means unknown, and the shelves then apply no level limit.
        /// </summary>
        private int? _myLevel;
        /// <summary>
        /// Set before the level query runs, so LoadMyLevelAsync queries at most once per instance,
        /// even when that query fails.
        /// </summary>
        private bool _myLevelLoaded;
        private MocktestDayPackage _mockDay;
        private MocktestDayRecord _mockRecord;
        private long _mockResultId;
        private DateTime _mockDayOpenedAt;
        /// <summary>
        /// Marks the development long-sample day. While it is set, EnsureMockRowAsync returns 0, so
        /// nothing about that day is saved.
        /// </summary>
        private bool _mockSample;
        private List<MocktestDayRecord> _mockRecords = new List<MocktestDayRecord>();
        /// <summary>
        /// Passage audio keyed by PassageId for the open mock day. It is cleared each time a day
        /// opens because the ids belong to that day.
        /// </summary>
        private readonly Dictionary<long, byte[]> _mockAudio = new Dictionary<long, byte[]>();

        public LibraryLearningViewModel(
            ILearningHost host,
            LibraryShelfClient client,
            ICdnService cdn,
            IAudioPlayer player,
            IAudioCache audioCache,
            IAudioRecorder recorder,
            IReadingListenScorer scorer,
            IVadDetector vad,
            ISoundEffectPlayer sounds,
            ContentDatabaseService content,
            DataDatabaseService dataDb,
            LibraryAreaMemory areas,
            StudentRecordApiClient records,
            LibraryMockResultStore store,
            IGptClient englishGrader)
        {
            _englishGrader = englishGrader;
            _unitRecords = records;
            _store = store;
            _content = content;
            _dataDb = dataDb;
            _areas = areas;
            _host = host;
            _client = client;
            _cdn = cdn;
            _player = player;
            _audioCache = audioCache;
            _recorder = recorder;
            _scorer = scorer;
            _vad = vad;
            _sounds = sounds;
        }

        private BaseViewModel _currentPhaseViewModel;

        /// <summary>
        /// SetProperty raises the change that lets the view swap screens. StopAudio,
        /// ShowBigPictureAsync and the late-picture checks compare against this value to find out
        /// which screen is still showing.
        /// </summary>
        public BaseViewModel CurrentPhaseViewModel
        {
            get => _currentPhaseViewModel;
            set => SetProperty(ref _currentPhaseViewModel, value);
        }

        /// <summary>
        /// The library screens are browsing, not learning, so the learning flag is cleared. The
        /// area remembered for this student decides which shelf opens first.
        /// </summary>
        public async Task InitializeAsync()
        {
            _host.SetLearning(false);
            _host.SetHeaderContext("Library", null);
            await ShowAreaAsync(_areas.AreaOf(_host.StudentId));
        }

        /// <summary>
        /// 리딩2 — 학생의 리딩2 레벨과 학습할 회차 범위를 읽고 INTRO를 연다. 레벨이 모의고사 범위 밖이면 대시보드로.
        /// </summary>
        public async Task InitializeReading2Async()
        {
            // Set before any await, so SetMockPhase, ShowMockDay, MockGoAsync and
            // EnsureMockRowAsync take their Reading2 branches. Nothing in this class sets it back.
            _r2Mode = true;
            _host.SetLearning(false);
            var sid = _host.StudentId;
            // Without a student id there is no roadmap or record to read, so the screen goes
            // straight back to the dashboard.
            if (sid <= 0) { AppLog.Warn("[Reading2] 학생 번호 없음 — 대시보드로"); ExitToDashboard(); return; }
            var loc = (await _dataDb.GetUserLocsForDashboardAsync(sid))
                .FirstOrDefault(l => l.ModuleName == "READING2");
            // Converts the student's current roadmap number into a level. With no READING2 entry
            // the level is 0, and the availability check below decides whether that is allowed.
            _r2Level = loc != null ? RoadmapRuler.LevelOf("READING2", loc.CurrentRoadmapNo) : 0;
            if (!LearningPolicy.IsLevelAvailable("READING2", _r2Level))
            {
                AppLog.Warn($"[Reading2] 레벨 {_r2Level} 은 전국모의고사 급 범위({LearningPolicy.LevelRangeOf("READING2").Item1}~{LearningPolicy.LevelRangeOf("READING2").Item2}) 밖 — 선생님 앱에서 리딩2 레벨을 정해야 한다 · 대시보드로");
                ExitToDashboard();
                return;
            }
            _r2Pace = await _dataDb.GetUserLocPaceAsync(sid, "READING2");
            (var unitFrom, var unitTo) = await _dataDb.GetUnitRangeToStudyAsync(sid, "READING2");
            // Builds the list of days from the unit range, for example from 4 and to 6 gives [4,
            // 5, 6]. If to is below from, Math.Max keeps one day, so from 4 and to 2 gives just
            // [4].
            _r2Days = Enumerable.Range(unitFrom, Math.Max(1, unitTo - unitFrom + 1)).ToList();
            // The result store is tied to this level before any day starts through the host.
            _store.Level = _r2Level;
            // If the shelf fails to load, the list is empty and every intro day shows the
            // placeholder caption instead of its type titles and passage count.
            try { _r2Shelf = await _content.GetMocktestShelfAsync(_r2Level); }
            catch (Exception ex) { AppLog.Warn($"[Reading2] 모의고사 회 목록 받기 실패 — 레벨 {_r2Level}", ex); _r2Shelf = System.Array.Empty<MocktestShelfDay>(); }
            await ShowReading2IntroAsync();
        }

        /// <summary>리딩2 INTRO — 회차별 진행 상태를 모아 보인다. 돌아가기는 대시보드.</summary>
        private async Task ShowReading2IntroAsync()
        {
            // Called on first entry and again after a day ends or is refused. Audio is stopped and
            // the host is told the current step was left before the intro replaces the screen.
            StopAudio();
            _host.StepLeft();
            _host.SetLearning(false);
            _host.SetHeaderContext("READING 2", null);
            var sid = _host.StudentId;
            // The server's records for this level are kept in _mockRecords, and
            // StartReading2DayAsync uses them to resume an unfinished day and to reuse a finished
            // test.
            var serverMyRecs = await _client.GetMockRecordsAsync(sid, _r2Level);
            _mockRecords = serverMyRecs ?? new List<MocktestDayRecord>();
            var units = new List<MockIntroUnit>();
            // Each day's state needs four awaited queries (incomplete local result, highest local
            // inning, server unit record, and whether it was done today), and they run one after
            // another.
            foreach (var day in _r2Days)
            {
                var incomplete = await _dataDb.GetIncompleteMocktestResultAsync(sid, _r2Level, day);
                var localTop = await _dataDb.GetMocktestMaxInningAsync(sid, _r2Level, day);
                var (has, rec) = await _unitRecords.GetUnitAsync(sid, "READING2", _r2Level, day);
                var serverTop = has ? (int?)rec.LastInning : null;
                // Combines the server's last inning with the local highest inning.
                // IntroUnitRule.StateOf then turns that, together with the incomplete and
                // done-today flags, into the state shown on the card.
                var top = InningRule.Done(serverTop, localTop);
                var todayDone = await _dataDb.HasTodayMocktestResultAsync(sid, _r2Level, day);
                var state = IntroUnitRule.StateOf(top, incomplete.HasValue, todayDone);
                var shelfDay = _r2Shelf.FirstOrDefault(d => d.DayNo == day);
                // Chooses the caption: no shelf entry gives the placeholder, an entry without type
                // titles shows only the passage count, and otherwise the titles and the count are
                // joined with a dot.
                var caption = shelfDay == null ? "교재 준비 중" : string.IsNullOrWhiteSpace(shelfDay.TypeTitles) ? $"지문 {shelfDay.PassageCount}개" : $"{shelfDay.TypeTitles} · 지문 {shelfDay.PassageCount}개";
                // The third item of the incomplete result is passed to the card, and 0 when there
                // is no unfinished result.
                units.Add(new MockIntroUnit(day, caption, state, incomplete?.Item3 ?? 0));
            }
            CurrentPhaseViewModel = new LibraryMockIntroViewModel(
                units,
                day => StartReading2DayAsync(day),
                ExitToDashboard) { HeaderText = StudentHeaderText.CourseUnits($"Level {_r2Level}", _r2Days) };
        }

        /// <summary>리딩2 하루치 — 회차 표를 받아 모의고사 하루를 연다. 회차 상한에 닿았으면 INTRO로 돌아간다.</summary>
        private async Task StartReading2DayAsync(int dayNo)
        {
            // A real Reading2 day must save its rows, so the development sample flag is cleared
            // before anything else.
            _mockSample = false;
            MocktestDayPackage day;
            try { day = await _content.GetMocktestDayAsync(_r2Level, dayNo); }
            catch (Exception ex) { AppLog.Warn($"[Reading2] 모의고사 하루치 받기 실패 — 레벨 {_r2Level} 제 {dayNo} 회", ex); day = null; }
            // A failed or empty download keeps the intro on screen and returns before a host slot
            // is requested.
            if (day == null || day.Passages.Count == 0) { AppLog.Warn($"[Reading2] 모의고사 하루치가 비었음 — 레벨 {_r2Level} 제 {dayNo} 회 · INTRO 에 머문다(교재 판이 옛 것이거나 그 회가 아직 없음)"); return; }
            var serverRec = _mockRecords.FirstOrDefault(r => r.DayNo == dayNo);
            _store.Level = _r2Level;
            // The resume id is set only when the server holds an unfinished record with a uid for
            // this day. Otherwise it is cleared so a uid from an earlier day is not reused.
            _store.ResumeUid = serverRec != null && !serverRec.IsCompleted && !string.IsNullOrEmpty(serverRec.ResultUid) ? serverRec.ResultUid : null;
            // BundleIndex is the day's position in _r2Days. IndexOf returns -1 for a day not in
            // the list, and Math.Max turns that into 0.
            var ticket = await _host.StartAsync(_store, new LearningSlot { Module = "READING2", Level = _r2Level, UnitNo = dayNo, BundleIndex = Math.Max(0, _r2Days.IndexOf(dayNo)), BundleCount = _r2Days.Count });
            // A null ticket means the host refused to start the slot, so the intro is rebuilt and
            // this day is not opened.
            if (ticket == null) { AppLog.Warn($"[Reading2] 회차 상한({3}) 도달 — 레벨 {_r2Level} 제 {dayNo} 회 재학습 차단"); await ShowReading2IntroAsync(); return; }
            _mockResultId = ticket.ResultId;
            _r2Inning = ticket.Inning;
            // A positive result id means the host opened a local row, so that row's record is
            // loaded. Otherwise a fresh record for this level and day is used.
            var rec = ticket.ResultId > 0 ? await _dataDb.GetMocktestRecordAsync(ticket.ResultId) : null;
            rec ??= new MocktestDayRecord { LevelNo = _r2Level, DayNo = dayNo };
            // 로컬 기록이 비어 있고 서버의 같은 회차 기록이 진행 중이면 그것으로 채운다.
            if (!rec.TestDone && rec.Steps.Count == 0 && serverRec is { IsCompleted: false } && serverRec.ResultUid == rec.ResultUid)
            { rec.TestScore = serverRec.TestScore; rec.TestTotal = serverRec.TestTotal; rec.TestCorrect = serverRec.TestCorrect; rec.TestSec = serverRec.TestSec; rec.Questions = serverRec.Questions.ToList(); rec.Steps = serverRec.Steps.ToList(); }
            // From the second inning on, an untaken test is filled from an earlier finished one:
            // the server record if its test is done, otherwise the local test source.
            if (!rec.TestDone && ticket.Inning > 1)
            {
                // 두 번째 회차부터는 앞서 푼 시험 결과를 이어 쓴다.
                var base1 = serverRec is { TestDone: true } ? serverRec : await _dataDb.FindMocktestTestSourceAsync(_host.StudentId, _r2Level, dayNo);
                if (base1 is { TestDone: true })
                {
                    rec.TestScore = base1.TestScore; rec.TestTotal = base1.TestTotal; rec.TestCorrect = base1.TestCorrect; rec.TestSec = base1.TestSec;
                    // New question objects are built, so the open record does not share question
                    // instances with the source record.
                    rec.Questions = base1.Questions.Select(q => new MocktestQuestionRecord { QuestionId = q.QuestionId, PassageId = q.PassageId, MyAnswer = q.MyAnswer, IsCorrect = q.IsCorrect, SolveSec = q.SolveSec }).ToList();
                    // Marks the test step as passed for this inning, so progress starts at least
                    // at step 1.
                    rec.LastStepNo = Math.Max(rec.LastStepNo, 1);
                    // The copied test is written only when a local row exists. Each log line gets
                    // the same timestamp, and the host is then told that step 1 is done.
                    if (ticket.ResultId > 0)
                    {
                        var now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                        await _dataDb.SaveMocktestTestAsync(ticket.ResultId, _host.StudentId, base1.TestScore!.Value, base1.TestTotal, base1.TestCorrect, base1.TestSec,
                            rec.Questions.Select(q => new MocktestLogLine { QuestionId = q.QuestionId, PassageId = q.PassageId, MyAnswer = q.MyAnswer, IsCorrect = q.IsCorrect, SolveSec = q.SolveSec, AnsweredAt = now }).ToList());
                        await _host.StepDoneAsync(1);
                    }
                }
                else
                    AppLog.Warn($"[Reading2] {ticket.Inning}회차인데 1회차 시험 기록이 없음 — 레벨 {_r2Level} 제 {dayNo} 회 · 시험부터 다시");
            }
            // These fields must be set before ShowMockDay, which builds the day screen from
            // _mockDay and _mockRecord.
            _mockDay = day; _mockRecord = rec; _mockDayOpenedAt = DateTime.Now;
            _mockAudio.Clear();
            _host.SetLearning(true);
            _host.SetHeaderContext("READING 2", $"Level {_r2Level} · 제 {dayNo} 회");
            ShowMockDay();
        }

        /// <summary>화면을 바꾼다 — 리딩2면 호스트에 떠난 단계와 새로 보인 단계를 알린다.</summary>
        private void SetMockPhase(BaseViewModel vm, string stepCode)
        {
            // The host sees the old step left before the new view model appears and then the new
            // step shown. Outside Reading2 the host is not told about step changes.
            if (_r2Mode) _host.StepLeft();
            CurrentPhaseViewModel = vm;
            if (_r2Mode) _host.StepShown(stepCode);
        }

        /// <summary>회차 화면에서 돌아갈 곳 — 리딩2는 INTRO, 그 밖은 모의고사 책장.</summary>
        private Task BackFromMockDayAsync()
            => _r2Mode ? ShowReading2IntroAsync() : BackToMockShelfAsync();

        /// <summary>회차의 진행 칸 수 — 시험 1 + 기록된 단계 수.</summary>
        private static int MockStepNoOf(MocktestDayRecord rec) => (rec.TestDone ? 1 : 0) + rec.Steps.Count;

        /// <summary>영역을 기억하고 그 책장을 연다.</summary>
        private Task ShowAreaAsync(string area)
        {
            // The area is remembered before the switch, so the next InitializeAsync reopens it.
            // Any area name other than MOCK or STORY opens the nonfiction shelf.
            _areas.Remember(_host.StudentId, area);
            return area switch
            {
                "MOCK" => ShowMockShelfAsync(_areas.MockLevelOf(_host.StudentId)),
                "STORY" => ShowStoryShelfAsync(),
                _ => ShowShelfAsync(),
            };
        }

        /// <summary>동화책 책장 — 책·이야기 목록과 학생 기록을 받아 보인다.</summary>
        private async Task ShowStoryShelfAsync()
        {
            // Clearing _book and _bookAudio ensures that RecordStepAsync cannot write to a
            // nonfiction book while the story flow is active.
            StopAudio();
            _book = null;
            _bookAudio = null;
            await LoadMyLevelAsync();
            List<ReadingBook> books = null;
            List<ReadingStory> stories = null;
            // If either request fails, both lists become null. The shelf view then receives nulls,
            // while the fields below fall back to empty lists.
            try
            {
                books = await _content.GetReadingBooksAsync();
                stories = await _content.GetReadingStoriesAllAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Library] 동화책 책장 교재(책 · 이야기) 받기 실패 — 안내 한 줄로", ex);
                books = null;
                stories = null;
            }
            await LoadRecordsAsync();
            _storyBooks = books ?? new List<ReadingBook>();
            _stories = stories ?? new List<ReadingStory>();
            // Clearing the story and chapter makes late picture callbacks from the previous story
            // fail their identity checks, so they do not touch the new screens.
            _story = null;
            _chapter = null;
            CurrentPhaseViewModel = new LibraryStoryShelfViewModel(books, stories,
                ExitToDashboard,
                path => LoadImageAsync(path),
                _myLevel,
                OpenStoryAsync,
                _records)
            { AreaBand = AreaBandFor("STORY") };

        }

        /// <summary>책장의 영역 띠.</summary>
        private LibraryAreaBand AreaBandFor(string area)
            => new LibraryAreaBand(area, ShowAreaAsync);

        /// <summary>이야기책 하나를 열어 목차로 간다 — 챕터 목록을 받아 둔다. 열 수 없으면 false(책장에 머문다).</summary>
        private async Task<bool> OpenStoryAsync(int storyId, Task opening)
        {
            // Looks the story and its book up in the lists cached by ShowStoryShelfAsync.
            // Returning false leaves the shelf on screen.
            var story = _stories.FirstOrDefault(s => s.StoryId == storyId);
            var book = story == null ? null : _storyBooks.FirstOrDefault(b => b.BookId == story.BookId);
            if (story == null || book == null) { AppLog.Warn($"[Library] 이야기 {storyId} 가 책장 자료에 없음 — 책장에 머문다"); return false; }
            List<ReadingUnit> chapters;
            try { chapters = await _content.GetReadingUnitsByStoryAsync(storyId); }
            catch (Exception ex)
            {
                AppLog.Warn($"[Library] 이야기 {storyId} 챕터 받기 실패 — 책장에 머문다", ex);
                return false;
            }
            if (chapters.Count == 0) { AppLog.Warn($"[Library] 이야기 {storyId} 에 챕터가 없음 — 책장에 머문다"); return false; }
            // The cover download starts before waiting on the caller's opening task, so the two
            // run at the same time.
            var cover = string.IsNullOrWhiteSpace(story.CoverUrl) ? Task.FromResult<ImageSource>(null) : LoadImageAsync(story.CoverUrl, PageDecodeWidth);
            await opening;
            _story = story;
            _storyBook = book;
            _chapters = chapters;
            _book = null; _bookAudio = null; _chapter = null;
            // The cover is used now only if it has already finished. Otherwise the check below
            // fills it in after the contents screen appears.
            _storyCover = cover.IsCompletedSuccessfully ? cover.Result : null;
            _host.SetLearning(true);
            _host.SetHeaderContext("Library", story.Title);
            ShowStoryContents();
            // 표지가 늦으면 도착했을 때 같은 목차 화면에 넣는다.
            if (_storyCover == null && await cover is { } late && _story == story)
            {
                _storyCover = late;
                if (CurrentPhaseViewModel is LibraryStoryContentsViewModel v) v.Picture = late;
            }
            return true;
        }

        /// <summary>이야기 목차 화면.</summary>
        private void ShowStoryContents()
            => CurrentPhaseViewModel = new LibraryStoryContentsViewModel(_story, _storyBook, _chapters, _records,
                OpenChapterAsync,
                BackToStoryShelf) { Picture = _storyCover };

        /// <summary>
        /// An async void handler cannot pass exceptions to a caller, so every failure on the way
        /// back to the shelf is caught and logged here.
        /// </summary>
        private async void BackToStoryShelf()
        {
            try { StopAudio(); _host.SetLearning(false); _host.SetHeaderContext("Library", null); await ShowStoryShelfAsync(); }
            catch (Exception ex) { AppLog.Warn("[Library] 동화책 책장으로 돌아가기 실패", ex); }
        }

        /// <summary>챕터를 연다 — 문장·단어·퀴즈·음원을 받아 두고 챕터 첫 페이지로 간다.</summary>
        private async Task OpenChapterAsync(ReadingUnit unit)
        {
            // The story and book are captured before any await, so the header is built for the
            // story that was open when the chapter was chosen.
            var story = _story;
            var book = _storyBook;
            List<ReadingSentence> sentences;
            List<ReadingWordItem> words;
            try
            {
                // Both requests start before either is awaited, so sentences and words load at the
                // same time. A failure in either keeps the contents screen.
                var sentencesTask = _content.GetReadingSentencesByUnitAsync(unit.UnitId);
                var wordsTask = _content.GetReadingWordsByUnitAsync(unit.UnitId);
                sentences = await sentencesTask;
                words = await wordsTask;
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[Library] 챕터 {unit.UnitId} 교재(문장 · 단어) 받기 실패 — 목차에 머문다", ex);
                return;
            }
            List<ReadingQuiz> quizzes = null;
            // A quiz failure is not fatal. Quizzes stay null, and LibraryChapterSteps.OpenOf
            // decides the open steps from what did load.
            try { quizzes = await _content.GetReadingQuizzesByUnitAsync(unit.UnitId); }
            catch (Exception ex) { AppLog.Warn($"[Library] 챕터 {unit.UnitId} 퀴즈 받기 실패 — 퀴즈 활동 닫음", ex); }
            // Audio and picture start together. Only the audio is awaited, because read-along
            // needs it, and the picture may arrive after the first page is shown.
            var audioTask = LoadBookAudioAsync(unit.AudioUrl);
            var picture = string.IsNullOrWhiteSpace(unit.ImageUrl) ? Task.FromResult<ImageSource>(null) : LoadImageAsync(unit.ImageUrl, PageDecodeWidth);
            _bookAudio = await audioTask;
            _chapter = unit;
            _chapterSentences = sentences;
            _chapterWords = words;
            _chapterQuizzes = quizzes;
            _chapterOpen = LibraryChapterSteps.OpenOf(sentences, words, quizzes);
            _chapterPicture = picture.IsCompletedSuccessfully ? picture.Result : null;
            // Chapters are recorded under their UnitId in the same Books list as nonfiction books.
            // A new chapter record gets revision 1 and is added to the list at once, so shelf and
            // contents screens can show it.
            var rec = _records.Of(unit.UnitId);
            if (rec == null) { rec = new LibraryBookRecord { BookId = unit.UnitId, BookRev = 1, BookLevel = book.Level }; _records.Books.Add(rec); }
            _bookRecord = rec;
            // A new chapter session opens a new result row on its first recorded step, through
            // EnsureBookRowAsync.
            _bookResultId = 0;
            _bookOpenedAt = DateTime.Now;
            _host.SetHeaderContext("Library", story.Title + " · " + LibraryChapterMaterial.StoryChapterLabel(unit));
            ShowChapterPage();
            // 그림이 늦으면 도착했을 때 넣는다 — 화면을 갈아엎지 않는다.
            if (_chapterPicture == null && await picture is { } late && _chapter == unit)
            {
                _chapterPicture = late;
                if (CurrentPhaseViewModel is LibraryChapterStartViewModel v) v.Picture = late;
            }
        }

        /// <summary>챕터 첫 페이지 — 첫 문장(QueNo 순)을 함께 보인다.</summary>
        private void ShowChapterPage()
        {
            // The first page shows the lowest-QueNo sentence, or none if the chapter has no
            // sentences. When the chapter has no picture yet, the story cover is used.
            CurrentPhaseViewModel = new LibraryChapterStartViewModel(_story, _storyBook, _chapter, _chapters.Count, _chapterOpen, _bookRecord,
                StartChapterStepAsync,
                BackToStoryContents,
                _chapterSentences.OrderBy(s => s.QueNo).FirstOrDefault())
            { Picture = _chapterPicture ?? _storyCover };
        }

        /// <summary>챕터 단계에서 첫 페이지로 — 음원을 끈다.</summary>
        private void BackToChapterPage()
        {
            StopAudio();
            ShowChapterPage();
        }

        /// <summary>챕터를 닫고 목차로.</summary>
        private void BackToStoryContents()
        {
            StopAudio();
            _chapter = null;
            _bookAudio = null;
            _host.SetHeaderContext("Library", _story?.Title);
            ShowStoryContents();
        }

        /// <summary>챕터 단계를 연다(0 낱말 · 1 본문 읽기 · 2 해석해 보기 · 3 소리내어 읽기 · 4 퀴즈).</summary>
        private Task StartChapterStepAsync(int step)
        {
            // An unknown step number returns a finished task and leaves the current screen as it
            // is.
            return step switch
            {
                0 => ShowChapterWordsAsync(),
                1 => ShowChapterReadAsync(),
                2 => ShowChapterTranslateAsync(),
                3 => ShowChapterReadAlongAsync(),
                4 => ShowChapterQuizAsync(),
                _ => Task.CompletedTask,
            };
        }

        /// <summary>단계를 떠날 때 — 다음 열린 단계를 열고, 없으면 목차로.</summary>
        private Func<Task> NextChapterStep(int step) => () =>
        {
            StopAudio();
            var next = LibraryChapterSteps.NextOpenAfter(_chapterOpen, step);
            if (next < 0)
            {
                BackToStoryContents();
                return Task.CompletedTask;
            }
            return StartChapterStepAsync(next);
        };

        /// <summary>
        /// Reads _storyBook, so it and the two properties below are valid only while a story is
        /// open.
        /// </summary>
        private string ChapterLevelText => $"{"Selmelin Tales".ToUpperInvariant()} · LEVEL {_storyBook.Level}";
        private Brush ChapterCoverFill => LibraryCoverColors.Cover("FICTION", _storyBook.Level);

        /// <summary>챕터 이름 줄.</summary>
        private string ChapterLine => LibraryChapterMaterial.StoryChapterLabel(_chapter);

        /// <summary>챕터 낱말 단계.</summary>
        private async Task ShowChapterWordsAsync()
        {
            // The unit is captured so the full-size picture below is loaded for the chapter that
            // was open when the step started.
            var unit = _chapter;
            var vm = new LibraryWordsViewModel(LibraryChapterMaterial.WordSpots(_chapterWords, _chapterSentences),
                _story.Title, ChapterLevelText, ChapterLine, ChapterCoverFill,
                (word, ct) => PlayWordAsync(word, ct),
                _vad,
                _sounds,
                NextChapterStep(0),
                BackToChapterPage)
            {
                Picture = _chapterPicture,
                NextText = LibraryChapterSteps.NextText(_chapterOpen, 0),
                AreaName = "동화책",
            };
            // Scored is set after construction because the lambda needs vm for LogLines. Begin
            // runs after the view model becomes the current phase.
            vm.Scored = s => RecordStepAsync("WORD", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            // The page-width picture is shown first. A wider backdrop replaces it only if this
            // step is still on screen when the download finishes.
            await ShowBigPictureAsync(unit.ImageUrl, vm, p => vm.Picture = p);
        }

        /// <summary>챕터 본문 읽기(PDF) — 다음으로 넘어가면 읽음을 기록한다.</summary>
        private async Task ShowChapterReadAsync()
        {
            var unit = _chapter;
            var view = unit;
            var sentences = _chapterSentences;
            // Signing failures produce empty strings rather than exceptions, so the PDF view is
            // still built even without its file or audio.
            var pdfUrl = await SignedUrlAsync(unit.PdfUrl);
            var audioUrl = await SignedUrlAsync(unit.AudioUrl);
            var vm = new LibraryPdfReadViewModel(view, sentences, pdfUrl, audioUrl, BackToChapterPage);
            var next = NextChapterStep(1);
            // Reading records the READ step with no score and then moves to the next open step.
            vm.OnNextRequested = async () => { await RecordStepAsync("READ", null); await next(); };
            await vm.InitializeAsync();
            // The view model is set as the current phase only after InitializeAsync finishes, so
            // the contents page stays visible while the PDF view prepares.
            CurrentPhaseViewModel = vm;
        }

        /// <summary>챕터 해석해 보기 단계.</summary>
        private Task ShowChapterTranslateAsync()
        {
            // The chapter translation sheet is graded by the shelf client. No picture is set on
            // this step.
            var vm = new LibraryTranslateViewModel(_story.Title, _story.TitleKor, ChapterLine,
                LibraryChapterMaterial.TranslateSentences(_chapterSentences),
                _client.GradeReadingTranslationAsync,
                _sounds,
                NextChapterStep(2),
                BackToChapterPage)
            {
                NextText = LibraryChapterSteps.NextText(_chapterOpen, 2),
                AreaName = "동화책",
            };
            vm.Scored = s => RecordStepAsync("TRANSLATE", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            return Task.CompletedTask;
        }

        /// <summary>챕터 소리내어 읽기 — 문장마다 책 음원을 듣고 따라 읽으면 채점한다.</summary>
        private async Task ShowChapterReadAlongAsync()
        {
            var unit = _chapter;
            // The audio flag tells the view whether sentence playback can make sound.
            // PlaySentenceAsync is silent without book audio.
            var vm = new LibraryReadAlongViewModel(LibraryChapterMaterial.ReadAlongLines(_chapterSentences),
                _story.Title, ChapterLevelText, ChapterLine, ChapterCoverFill,
                _bookAudio != null,
                (sentence, ct) => PlaySentenceAsync(sentence, ct),
                () => StopPlayer(),
                _recorder,
                _scorer,
                _sounds,
                NextChapterStep(3),
                BackToChapterPage)
            {
                Picture = _chapterPicture,
                NextText = LibraryChapterSteps.NextText(_chapterOpen, 3),
                AreaName = "동화책",
            };
            vm.Scored = s => RecordStepAsync("READALONG", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            await ShowBigPictureAsync(unit.ImageUrl, vm, p => vm.Picture = p);
        }

        /// <summary>챕터 퀴즈 — 빈칸은 AI 채점(실패하면 글자 비교)으로 맞힌다.</summary>
        private async Task ShowChapterQuizAsync()
        {
            var unit = _chapter;
            // Null quizzes, from a failed download, become an empty list, so the quiz view is
            // still built.
            var vm = new LibraryQuizViewModel((_chapterQuizzes ?? new List<ReadingQuiz>()).Select(LibraryChapterMaterial.QuizOf),
                _story.Title, ChapterLevelText, ChapterLine, ChapterCoverFill,
                _sounds,
                NextChapterStep(4),
                BackToChapterPage,
                GradeQuizBlankAsync)
            {
                Picture = _chapterPicture,
                NextText = LibraryChapterSteps.NextText(_chapterOpen, 4),
                AreaName = "동화책",
            };
            vm.Scored = s => RecordStepAsync("QUIZ", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            await ShowBigPictureAsync(unit.ImageUrl, vm, p => vm.Picture = p);
        }

        /// <summary>퀴즈 빈칸 채점 — AI 채점, 실패/중단 시 글자 비교(대소문자·앞뒤 공백 무시)로 폴백.</summary>
        private async Task<bool> GradeQuizBlankAsync(string answer, string typed)
        {
            // Uses the English grader's verdict only when its status is Ok. Any other status, or
            // an exception, falls back to a text comparison.
            try
            {
                var r = await _englishGrader.GradeEnglishWordAsync(null, answer, typed, default);
                if (r.Status == GptResultStatus.Ok) return r.IsCorrect;
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Library] 퀴즈 빈칸 채점 묻기 실패 — 글자 비교로", ex);
            }
            // The fallback ignores case and surrounding spaces, for example answer " Apple " and
            // typed "apple" compare as equal.
            return string.Equals(answer.Trim(), typed.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>큰 그림을 받아, 그 화면이 아직 떠 있으면 <paramref name="set"/>로 넣는다. 주소가 없거나 받기 실패면 그대로 둔다.</summary>
        private async Task ShowBigPictureAsync(string imageUrl, BaseViewModel vm, Action<ImageSource> set)
        {
            // The picture is dropped if the user has moved to another screen before the download
            // finishes, and nothing changes when there is no URL or the load returns null.
            if (!string.IsNullOrWhiteSpace(imageUrl) && await LoadImageAsync(imageUrl, BackdropDecodeWidth) is { } p
                && CurrentPhaseViewModel == vm) set(p);
        }

        /// <summary>저장소 경로 → 서명된 주소(이미 절대 주소면 그대로, 실패하면 빈 문자열).</summary>
        private async Task<string> SignedUrlAsync(string url)
        {
            // An empty path gives an empty string. An absolute URL is returned unchanged, and only
            // a storage path is sent to the CDN for signing.
            if (string.IsNullOrWhiteSpace(url)) return "";
            if (System.Uri.TryCreate(url, System.UriKind.Absolute, out _)) return url;
            try { return await _cdn.GetSignedUrlAsync(url); }
            catch (Exception ex) { AppLog.Warn("[Library] 자료 주소 서명 실패 — " + url, ex); return ""; }
        }

        /// <summary>
        /// _shelf is kept because ShelfHeadingOf and the book steps look up shelves and branches in
        /// it. Nothing here catches exceptions, so callers such as BackToShelf must.
        /// </summary>
        private async Task ShowShelfAsync()
        {
            StopAudio();
            _book = null;
            _bookAudio = null;
            _shelf = await _client.GetShelfAsync();
            await LoadMyLevelAsync();
            await LoadRecordsAsync();
            CurrentPhaseViewModel = new LibraryShelfViewModel(_shelf, OpenBookAsync, ExitToDashboard, path => LoadImageAsync(path), _myLevel, _records) { AreaBand = AreaBandFor("NONFICTION") };
        }

        /// <summary>학생의 리딩 레벨 — 모르면(기록 없음·DB 실패) null(제한 없음).</summary>
        private async Task LoadMyLevelAsync()
        {
            // The flag is set before the await, so a failed query still counts as loaded and the
            // level stays null for the life of this instance.
            if (_myLevelLoaded || _host.StudentId <= 0) return;
            _myLevelLoaded = true;
            try
            {
                var loc = await _dataDb.GetModuleLevelResetAsync(_host.StudentId, "READING");
                // Item1 of the level-reset tuple is the level. A missing row leaves _myLevel null,
                // and the shelves then show all levels.
                _myLevel = loc?.Item1;
            }
            catch (Exception ex) { AppLog.Warn("[Library] 내 레벨(리딩) 읽기 실패 — 레벨 제한 없이", ex); }
        }

        /// <summary>학생의 라이브러리 기록 — 서버 기록에 이 화면에서 적은 책 기록을 덧씌운다.</summary>
        private async Task LoadRecordsAsync()
        {
            // Without a student, records start empty. A failed download also falls back to empty
            // records rather than stopping the shelf.
            if (_host.StudentId <= 0) { _records = new LibraryStudentRecords(); return; }
            try
            {
                var r = await _client.GetLibraryRecordsAsync(_host.StudentId);
                _records = r ?? new LibraryStudentRecords();
            }
            catch (Exception ex) { AppLog.Warn("[Library] 내 기록 받기 실패 — 이 셸이 든 것만", ex); _records = new LibraryStudentRecords(); }
            // The record worked on in this view model replaces the server's copy with the same
            // BookId, because the fire-and-forget sync may not have sent its latest steps yet. A
            // completed book is also removed from the assigned list.
            var mine = _bookRecord;
            if (mine != null)
            {
                _records.Books.RemoveAll(b => b.BookId == mine.BookId);
                _records.Books.Add(mine);
                if (mine.IsCompleted) _records.AssignedBookIds.Remove(mine.BookId);
            }
        }

        private Task<ImageSource> LoadImageAsync(string path) => LoadImageAsync(path, CoverDecodeWidth);

        /// <summary>
        /// OnLoad caching reads the whole stream during EndInit. DecodePixelWidth decodes at that
        /// width, and setting only the width keeps the aspect ratio. Freeze makes the image usable
        /// from other threads. Any failure is logged and null is returned, which the callers treat
        /// as no picture.
        /// </summary>
        private async Task<ImageSource> LoadImageAsync(string path, int decodeWidth)
        {
            try
            {
                var url = await _cdn.GetSignedUrlAsync(path);
                var data = await Http.GetByteArrayAsync(url);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = decodeWidth;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex) { AppLog.Warn("[Library] 책 그림 받기 실패 — 칸 이름으로 (" + path + ")", ex); return null; }
        }

        /// <summary>
        /// The phase is cleared before the host navigates. Failures are caught here because an
        /// async void method has no caller to receive them.
        /// </summary>
        private async void ExitToDashboard()
        {
            try { StopAudio(); CurrentPhaseViewModel = null; await _host.GoDashboardAsync(); }
            catch (Exception ex) { AppLog.Warn("[Library] 대시보드로 나가기 실패", ex); }
        }

        /// <summary>
        /// Opens a nonfiction book. Returning false keeps the shelf on screen when the book cannot
        /// be fetched.
        /// </summary>
        private async Task<bool> OpenBookAsync(int bookId, Task opening)
        {
            var book = await _client.GetBookAsync(bookId);
            if (book == null) { AppLog.Warn($"[Library] 책 {bookId} 을 못 받음 — 책장에 머문다"); return false; }
            var audio = LoadBookAudioAsync(book.Book.AudioUrl);
            var picture = string.IsNullOrWhiteSpace(book.Book.ImageUrl) ? Task.FromResult<ImageSource>(null) : LoadImageAsync(book.Book.ImageUrl, PageDecodeWidth);
            // Waits for the audio and the caller's opening task together. The picture is not
            // awaited here and may be filled in later.
            await Task.WhenAll(audio, opening);
            _book = book;
            _chapter = null;
            _bookAudio = audio.Result;
            _bookPicture = picture.IsCompletedSuccessfully ? picture.Result : null;
            // Reuses the student's record for this book, or makes a new one. Unlike chapters, a
            // new book record is not added to _records here; LoadRecordsAsync merges it in through
            // _bookRecord later.
            _bookRecord = _records.Of(bookId) ?? new LibraryBookRecord { BookId = bookId, BookRev = book.Book.Rev, BookLevel = book.Book.Level };
            _bookResultId = 0;
            _bookOpenedAt = DateTime.Now;
            _host.SetLearning(true);
            _host.SetHeaderContext("Library", book.Book.Title);
            ShowBookPage();
            // 그림이 늦으면 도착했을 때 넣는다 — 화면을 갈아엎지 않는다.
            if (_bookPicture == null && await picture is { } p && _book == book)
            {
                _bookPicture = p;
                if (CurrentPhaseViewModel is LibraryBookStartViewModel v) v.Picture = p;
            }
            return true;
        }

        /// <summary>책 첫 페이지.</summary>
        private void ShowBookPage()
        {
            // The shelf lookup can miss, for example when _shelf is null, and ShelfHeadingOf then
            // returns an empty heading.
            var shelf = _shelf?.Shelves.FirstOrDefault(s => s.ShelfId == _book.Book.ShelfId);
            CurrentPhaseViewModel = new LibraryBookStartViewModel(_book, ShelfHeadingOf(shelf),
                () => ShowReadAsync(), () => ShowReadAlongAsync(), () => ShowWordsAsync(), () => ShowTranslateAsync(), () => ShowQuizAsync(),
                BackToShelf,
                _bookRecord) { Picture = _bookPicture };
        }

        /// <summary>단계 기록 — 더 높은(같으면 새) 점수일 때만 로그를 바꾸고, 최고 점수와 시도 횟수를 남긴다. 모두 했으면 완료로 적는다.</summary>
        private async Task RecordStepAsync(string stepCode, int? score, IReadOnlyList<LibraryLogRecord> logs = null)
        {
            // Example: first try scored 80 creates the step with best 80 and 1 try. A later 70
            // keeps the old logs and best 80, with 2 tries. A later 80 replaces the logs because
            // ties count as new. READ sends a null score, so its BestScore stays null.
            var rec = _bookRecord;
            // Does nothing unless a book or a chapter is open and a record exists.
            if (rec == null || (_book == null && _chapter == null)) return;
            var step = rec.StepOf(stepCode);
            if (step == null)
            {
                step = new LibraryStepRecord { StepCode = stepCode, BestScore = score, Tries = 1 };
                rec.Steps.Add(step);
                if (logs != null && logs.Count > 0) step.Logs = logs.ToList();
            }
            else
            {
                if (logs != null && logs.Count > 0 && (!step.BestScore.HasValue || score.GetValueOrDefault() >= step.BestScore.Value)) step.Logs = logs.ToList();
                if (score.HasValue) step.BestScore = Math.Max(step.BestScore ?? 0, score.Value);
                step.Tries++;
            }
            // LastStepNo never decreases, and it is raised to the number of recorded steps.
            rec.LastStepNo = Math.Max(rec.LastStepNo, rec.Steps.Count);
            // Nonfiction books use the book's own completion rule. Chapters compare the open flags
            // with which step codes the record reports as done.
            var allDone = _book != null ? LibraryBookStartViewModel.IsBookDone(_book, rec) : LibraryChapterSteps.IsAllDone(_chapterOpen, LibraryChapterSteps.Codes.Select(rec.IsDone).ToArray());
            if (allDone) rec.IsCompleted = true;
            // Without a student the changes stay in memory only, and no row, save or sync happens.
            if (_host.StudentId <= 0) return;
            // Chapters are saved under their UnitId, with revision 1 and the story book's level.
            var bookId = _book?.Book.BookId ?? _chapter.UnitId;
            var bookRev = _book?.Book.Rev ?? 1;
            var bookLevel = _book?.Book.Level ?? _storyBook.Level;
            try
            {
                var resultId = await EnsureBookRowAsync(bookId, bookRev, bookLevel, rec);
                await _dataDb.SaveLibraryStepAsync(resultId, _host.StudentId, bookId, stepCode, score, logs);
                // Completion stores the seconds since the book or chapter was opened. A database
                // failure is only logged and leaves the in-memory record as updated.
                if (allDone) await _dataDb.CompleteLibraryBookAsync(resultId, (int)(DateTime.Now - _bookOpenedAt).TotalSeconds);
                SyncBookSoon();
            }
            catch (Exception ex) { AppLog.Warn($"[Library] 책 기록 적기 실패 — 화면은 그대로 (book={bookId} step={stepCode})", ex); }
        }

        /// <summary>이 책의 결과 행 번호 — 없으면 첫 단계에서 연다.</summary>
        private async Task<long> EnsureBookRowAsync(int bookId, int rev, int level, LibraryBookRecord rec)
        {
            // The first call opens a row and caches its id; later calls return the cached id. The
            // record's ResultUid is passed, or null when it is empty.
            if (_bookResultId > 0) return _bookResultId;
            var id = await _dataDb.OpenLibraryBookAsync(_host.StudentId, bookId, rev, level, string.IsNullOrEmpty(rec.ResultUid) ? null : rec.ResultUid);
            _bookResultId = id;
            return _bookResultId;
        }

        /// <summary>
        /// Fire-and-forget: callers do not wait for the sync, and a failure is logged so the next
        /// sync round can send the record.
        /// </summary>
        private async void SyncBookSoon()
        {
            try { await _host.SyncNowAsync(); }
            catch (Exception ex) { AppLog.Warn("[Library] 책 기록 보내기 실패 — 다음 바퀴에", ex); }
        }

        /// <summary>책의 줄 이름(분관 › 선반).</summary>
        private string ShelfHeadingOf(LibraryShelf shelf)
        {
            // Builds "branch › shelf". A null shelf gives an empty string, and a missing branch
            // leaves the branch part empty in front of the separator.
            var branch = shelf == null ? null : _shelf.Branches.FirstOrDefault(b => b.BranchId == shelf.BranchId);
            return shelf == null ? "" : branch?.BranchName + " › " + shelf.ShelfName;
        }

        private async Task<byte[]> LoadBookAudioAsync(string path)
        {
            // Signs the path, preloads it into the audio cache and returns the cached bytes. An
            // empty path or any failure gives null, and playback then stays silent.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var url = await _cdn.GetSignedUrlAsync(path);
                await _audioCache.PreloadAsync(url);
                return _audioCache.GetCachedBytes(url);
            }
            catch (Exception ex) { AppLog.Warn("[Library] 책 음원 받기 실패 — 소리 없이 진행 (" + path + ")", ex); return null; }
        }

        /// <summary>책장으로 돌아간다 — 책장과 기록을 새로 받는다.</summary>
        private async void BackToShelf()
        {
            // Reloads the shelf, level and records, so progress from this book shows on the shelf.
            try { _host.SetLearning(false); _host.SetHeaderContext("Library", null); await ShowShelfAsync(); }
            catch (Exception ex) { AppLog.Warn("[Library] 책장으로 돌아가기 실패", ex); }
        }

        /// <summary>책 읽기 — 다음으로 넘어가면 읽음을 기록하고 다음 열린 단계로 간다.</summary>
        private async Task ShowReadAsync()
        {
            var book = _book;
            // Reading is step 0, so leaving it asks for the first open step after 0.
            var next = NextAfter(0);
            var vm = new LibraryReadViewModel(book, ShelfHeadingOf(_shelf?.Shelves.FirstOrDefault(s => s.ShelfId == book.Book.ShelfId)),
                _bookAudio != null,
                (line, ct) => PlayLineAsync(line, ct),
                () => StopPlayer(),
                async () => { await RecordStepAsync("READ", null); await next(); },
                BackToBookPage)
            { Picture = _bookPicture };
            CurrentPhaseViewModel = vm;
            // A wider backdrop picture is loaded and applied only while this read view is still
            // the current phase. The same pattern ends the other book steps below.
            if (!string.IsNullOrWhiteSpace(book.Book.ImageUrl) && await LoadImageAsync(book.Book.ImageUrl, BackdropDecodeWidth) is { } img && CurrentPhaseViewModel == vm) vm.Picture = img;
        }

        /// <summary>책 소리내어 읽기 — 문장마다 듣고 따라 읽으면 채점한다.</summary>
        private async Task ShowReadAlongAsync()
        {
            var book = _book;
            var vm = new LibraryReadAlongViewModel(book, ShelfHeadingOf(_shelf?.Shelves.FirstOrDefault(s => s.ShelfId == book.Book.ShelfId)),
                _bookAudio != null,
                (sentence, ct) => PlaySentenceAsync(sentence, ct),
                () => StopPlayer(),
                _recorder,
                _scorer,
                _sounds,
                NextAfter(1),
                BackToBookPage)
            { Picture = _bookPicture, NextText = LibraryBookStartViewModel.NextText(book, 1) };
            // Scored is attached after construction because the lambda reads vm's log lines. Begin
            // runs after the view becomes current.
            vm.Scored = s => RecordStepAsync("READALONG", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            if (!string.IsNullOrWhiteSpace(book.Book.ImageUrl) && await LoadImageAsync(book.Book.ImageUrl, BackdropDecodeWidth) is { } img && CurrentPhaseViewModel == vm) vm.Picture = img;
        }

        /// <summary>책 낱말 단계.</summary>
        private async Task ShowWordsAsync()
        {
            var book = _book;
            var vm = new LibraryWordsViewModel(book, ShelfHeadingOf(_shelf?.Shelves.FirstOrDefault(s => s.ShelfId == book.Book.ShelfId)),
                (word, ct) => PlayWordAsync(word, ct),
                _vad,
                _sounds,
                NextAfter(2),
                BackToBookPage)
            { Picture = _bookPicture, NextText = LibraryBookStartViewModel.NextText(book, 2) };
            vm.Scored = s => RecordStepAsync("WORD", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            if (!string.IsNullOrWhiteSpace(book.Book.ImageUrl) && await LoadImageAsync(book.Book.ImageUrl, BackdropDecodeWidth) is { } img && CurrentPhaseViewModel == vm) vm.Picture = img;
        }

        /// <summary>책 해석해 보기 단계.</summary>
        private Task ShowTranslateAsync()
        {
            var book = _book;
            // Book translation is graded by GradeTranslationAsync, while chapters use
            // GradeReadingTranslationAsync. No picture is set on this step.
            var vm = new LibraryTranslateViewModel(book,
                ShelfHeadingOf(_shelf?.Shelves.FirstOrDefault(s => s.ShelfId == book.Book.ShelfId)),
                _client.GradeTranslationAsync,
                _sounds,
                NextAfter(3),
                BackToBookPage)
            { NextText = LibraryBookStartViewModel.NextText(book, 3) };
            vm.Scored = s => RecordStepAsync("TRANSLATE", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            return Task.CompletedTask;
        }

        /// <summary>책 퀴즈 단계.</summary>
        private async Task ShowQuizAsync()
        {
            var book = _book;
            var vm = new LibraryQuizViewModel(book,
                ShelfHeadingOf(_shelf?.Shelves.FirstOrDefault(s => s.ShelfId == book.Book.ShelfId)),
                _sounds,
                NextAfter(4),
                BackToBookPage)
            { Picture = _bookPicture, NextText = LibraryBookStartViewModel.NextText(book, 4) };
            vm.Scored = s => RecordStepAsync("QUIZ", s, vm.LogLines());
            CurrentPhaseViewModel = vm;
            vm.Begin();
            if (!string.IsNullOrWhiteSpace(book.Book.ImageUrl) && await LoadImageAsync(book.Book.ImageUrl, BackdropDecodeWidth) is { } img && CurrentPhaseViewModel == vm) vm.Picture = img;
        }

        /// <summary>책 단계를 떠날 때 — 음원을 끄고 다음 열린 단계로(1 소리내어 읽기 · 2 낱말 · 3 해석 · 4 퀴즈), 없으면 책 첫 페이지로.</summary>
        private Func<Task> NextAfter(int step) => () =>
        {
            StopAudio();
            // Maps the next open step to its screen. A result of 0, or any value other than 1 to
            // 4, shows the book's first page instead.
            return LibraryBookStartViewModel.NextOpenStep(_book, step) switch
            {
                1 => ShowReadAlongAsync(),
                2 => ShowWordsAsync(),
                3 => ShowTranslateAsync(),
                4 => ShowQuizAsync(),
                _ => ShowBookPageAsync(),
            };
        };

        /// <summary>
        /// Wraps the synchronous ShowBookPage so it can be returned from the NextAfter switch as a
        /// Task.
        /// </summary>
        private Task ShowBookPageAsync() { ShowBookPage(); return Task.CompletedTask; }

        /// <summary>단계 화면에서 — 음원을 끈 뒤 책 첫 페이지로.</summary>
        private void BackToBookPage()
        {
            StopAudio();
            ShowBookPage();
        }

        /// <summary>모의고사 책장 — 학생 레벨(모르면 기억해 둔 레벨)의 회 목록과 기록을 보인다.</summary>
        private async Task ShowMockShelfAsync(int level)
        {
            StopAudio();
            _host.SetLearning(false);
            _host.SetHeaderContext("Library", null);
            await LoadMyLevelAsync();
            // Level choice example: a known student level wins. Otherwise a requested level that
            // is not a key of MockDayPassages becomes the smallest key, so with keys 3, 4 and 5 a
            // request for 9 opens level 3.
            if (_myLevel is { } lv) level = lv;
            else if (!LearningPolicy.MockDayPassages.ContainsKey(level)) level = LearningPolicy.MockDayPassages.Keys.Min();
            // A change of level drops the open day's record, so it is not merged into another
            // level's list.
            if (_mockLevel != level) _mockRecord = null;
            _mockLevel = level;
            _areas.RememberMockLevel(_host.StudentId, level);
            List<MocktestShelfDay> days;
            try { days = await _content.GetMocktestShelfAsync(level); }
            catch (Exception ex) { AppLog.Warn($"[Library] 모의고사 책장 받기 실패 — 레벨 {level}", ex); days = new List<MocktestShelfDay>(); }
            // Server records are fetched only for a real student, and a null reply becomes an
            // empty list.
            _mockRecords = _host.StudentId > 0 ? await _client.GetMockRecordsAsync(_host.StudentId, level) ?? new List<MocktestDayRecord>() : new List<MocktestDayRecord>();
            // The sample's day-0 record must not be merged into the shelf, so it is discarded
            // here.
            if (_mockSample) { _mockSample = false; _mockRecord = null; }
            // 이 기기에서 진행한 회차 기록은 서버 목록의 같은 회차 대신 쓴다.
            if (_mockRecord is { } mine && mine.LevelNo == level)
            {
                // The day worked on in this view model replaces the server's entry for the same
                // day, since the sync may not have sent it yet.
                _mockRecords.RemoveAll(r => r.DayNo == mine.DayNo);
                _mockRecords.Add(mine);
            }
            // The long-sample entry is offered only when LibraryModule.MockLongSample is on;
            // otherwise null is passed.
            CurrentPhaseViewModel = new LibraryMockShelfViewModel(level, days, _mockRecords, AreaBandFor("MOCK"), ShowMockShelfAsync, OpenMockDayAsync, ExitToDashboard,
                LibraryModule.MockLongSample ? OpenMockLongSampleAsync : null, _myLevel);
        }

        /// <summary>개발용 긴 지문 견본 회를 연다(기록 없음).</summary>
        private async Task OpenMockLongSampleAsync()
        {
            // The sample gets the current shelf level and day 0. _mockSample makes
            // EnsureMockRowAsync return 0, so none of its steps are saved.
            MocktestDayPackage day;
            try { day = await _content.GetMocktestLongSampleAsync(); }
            catch (Exception ex) { AppLog.Warn("[Library] 모의고사 견본(긴 지문) 받기 실패 — 책장에 머문다", ex); return; }
            if (day.Passages.Count == 0) return;
            day.LevelNo = _mockLevel;
            _mockSample = true;
            _mockDay = day;
            _mockRecord = new MocktestDayRecord { LevelNo = _mockLevel, DayNo = 0 };
            _mockResultId = 0;
            _mockDayOpenedAt = DateTime.Now;
            _mockAudio.Clear();
            _host.SetLearning(true);
            _host.SetHeaderContext("Library", "모의고사 견본 · 긴 지문(개발용 · 기록 없음)");
            ShowMockDay();
        }

        /// <summary>모의고사 회차를 연다 — 이미 적힌 기록이 있으면 그것을 이어 쓴다.</summary>
        private async Task OpenMockDayAsync(int dayNo)
        {
            // Leaving the sample flag set would block every save for this day, so it is cleared
            // first.
            _mockSample = false;
            MocktestDayPackage day;
            try { day = await _content.GetMocktestDayAsync(_mockLevel, dayNo); }
            catch (Exception ex) { AppLog.Warn($"[Library] 모의고사 하루치 받기 실패 — 레벨 {_mockLevel} 제 {dayNo} 회", ex); day = null; }
            if (day == null || day.Passages.Count == 0) { AppLog.Warn($"[Library] 모의고사 하루치가 비었음 — 레벨 {_mockLevel} 제 {dayNo} 회 · 책장에 머문다"); return; }
            _mockDay = day;
            // Reuses the day's record from the shelf list, which includes the record from this
            // view model, so progress continues. The result row is reopened lazily through
            // EnsureMockRowAsync.
            var rec = _mockRecords.FirstOrDefault(r => r.DayNo == dayNo);
            _mockRecord = rec ?? new MocktestDayRecord { LevelNo = _mockLevel, DayNo = dayNo };
            _mockResultId = 0;
            _mockDayOpenedAt = DateTime.Now;
            _mockAudio.Clear();
            _host.SetLearning(true);
            _host.SetHeaderContext("Library", $"모의고사 레벨 {_mockLevel} · 제 {dayNo} 회");
            ShowMockDay();
        }

        /// <summary>
        /// Reading2 days also get a points callback for the host row and the ticket's inning.
        /// Library days get no callback and inning 1.
        /// </summary>
        private void ShowMockDay()
        {
            StopAudio();
            SetMockPhase(new LibraryMockDayViewModel(_mockDay, _mockRecord,
                MockGoAsync,
                () => _ = BackFromMockDayAsync(),
                OpenMockStepAsync,
                _r2Mode ? (() => _host.GoPointsAsync(_mockResultId)) : null,
                _r2Mode ? _r2Inning : 1), "day");
        }

        private Task OpenMockStepAsync(int index, string stepCode)
        {
            StopAudio();
            return ShowMockStepAsync(index, stepCode);
        }

        /// <summary>지문의 단계를 연다 — 읽기/해석하기/낱말.</summary>
        private Task ShowMockStepAsync(int index, string stepCode)
        {
            // Any step code other than READ or TRANSLATE opens the words step.
            switch (stepCode)
            {
                case "READ":
                    return ShowMockReadAsync(index);
                case "TRANSLATE":
                    ShowMockTranslate(index);
                    return Task.CompletedTask;
                default:
                    ShowMockWords(index);
                    return Task.CompletedTask;
            }
        }

        /// <summary>시험을 안 풀었으면 시험, 아니면 다음 활동으로, 다 했으면 책장(리딩2는 대시보드).</summary>
        private Task MockGoAsync()
        {
            // A missing record or an untaken test opens the exam first. Finishing the exam goes to
            // SubmitMockTestAsync, and backing out returns to the day screen.
            if (_mockRecord?.TestDone != true)
            {
                StopAudio();
                SetMockPhase(new LibraryMockExamViewModel(_mockDay, outcome => SubmitMockTestAsync(outcome), () => ShowMockDay(), true), "exam");
                return Task.CompletedTask;
            }
            // With the test done, the next unfinished passage activity opens. When none remain,
            // the library returns to the mock shelf and Reading2 goes to the dashboard.
            if (LibraryMockDayViewModel.NextActivity(_mockDay, _mockRecord) is { } na) return NextMockActivityAsync();
            if (!_r2Mode) return BackToMockShelfAsync();
            ExitToDashboard();
            return Task.CompletedTask;
        }

        /// <summary>다음 활동으로, 없으면 회차 화면으로.</summary>
        private Task NextMockActivityAsync()
        {
            StopAudio();
            // NextActivity gives a passage index and step code, or null when every activity is
            // done, and then the day screen is shown.
            if (LibraryMockDayViewModel.NextActivity(_mockDay, _mockRecord) is { } next)
                return ShowMockStepAsync(next.Item1, next.Item2);
            ShowMockDay();
            return Task.CompletedTask;
        }

        /// <summary>지문 낱말 단계.</summary>
        private void ShowMockWords(int index)
        {
            var day = _mockDay;
            var p = day.Passages[index];
            // vm is declared before construction so the score lambda can capture it. The lambda
            // runs only after vm has been assigned.
            LibraryMockWordsViewModel vm = null;
            vm = new LibraryMockWordsViewModel(p, day.LevelNo, day.DayNo, _sounds,
                score => SaveMockScoreAsync(p.PassageId, "WORD", score, vm.LogLines()),
                () => NextMockActivityAsync(),
                () => ShowMockDay(), "다음 학습", null,
                (url, ct) => PlayUrlAsync(url, "모의고사 낱말", ct));
            SetMockPhase(vm, "word");
        }

        /// <summary>지문 해석하기 단계.</summary>
        private void ShowMockTranslate(int index)
        {
            var day = _mockDay;
            var p = day.Passages[index];
            LibraryMockTranslateViewModel vm = null;
            vm = new LibraryMockTranslateViewModel(p, day.LevelNo, day.DayNo, _mockRecord, _client.GradeMockTranslationAsync, _sounds,
                score => SaveMockScoreAsync(p.PassageId, "TRANSLATE", score, vm.Sheet.LogLines()),
                () => NextMockActivityAsync(),
                () => ShowMockDay(), "다음 학습");
            SetMockPhase(vm, "translate");
            // The sheet starts after the view is set as the current phase, which also runs the
            // Reading2 step notifications first.
            vm.Sheet.Begin();
        }

        /// <summary>
        /// The in-memory step is updated before any database work, so the day screen shows progress
        /// even for the sample or with no student. Example: best 60 and a new 75 gives best 75 with
        /// one more try.
        /// </summary>
        private async Task SaveMockScoreAsync(long passageId, string stepCode, int score, IReadOnlyList<LibraryLogRecord> logs = null)
        {
            var rec = _mockRecord;
            var step = rec.Steps.FirstOrDefault(s => s.PassageId == passageId && s.StepCode == stepCode);
            if (step == null) rec.Steps.Add(new MocktestStepRecord { PassageId = passageId, StepCode = stepCode, BestScore = score, Tries = 1 });
            else { step.BestScore = Math.Max(step.BestScore ?? 0, score); step.Tries++; }
            var id = await EnsureMockRowAsync();
            // A zero id means the sample or no student, so nothing is saved, reported or synced.
            if (id <= 0) return;
            await _dataDb.SaveMocktestStepAsync(id, _host.StudentId, passageId, stepCode, score, null, null, logs);
            // Reports the progress count, for example a finished test plus three steps gives 4.
            if (_r2Mode) await _host.StepDoneAsync(MockStepNoOf(rec));
            SyncMockSoon();
        }

        /// <summary>모의고사 책장으로.</summary>
        private async Task BackToMockShelfAsync()
        {
            try { await ShowMockShelfAsync(_mockLevel); }
            catch (Exception ex) { AppLog.Warn("[Library] 모의고사 책장으로 돌아가기 실패", ex); }
        }

        /// <summary>시험 결과를 회차 기록과 DB에 적고 결과 화면을 보인다.</summary>
        private async Task SubmitMockTestAsync(MockExamOutcome outcome)
        {
            // The record is filled before saving, so the day screen shows the test as done even if
            // the database write fails.
            var rec = _mockRecord;
            rec.TestScore = outcome.Score;
            rec.TestTotal = outcome.Total;
            rec.TestCorrect = outcome.Correct;
            rec.TestSec = outcome.TestSec;
            rec.LastStepNo = Math.Max(rec.LastStepNo, 1);
            rec.Questions = outcome.Lines.Select(l => new MocktestQuestionRecord { QuestionId = l.Question.QuestionId, PassageId = l.PassageId, MyAnswer = l.MyAnswer, IsCorrect = l.IsCorrect, SolveSec = l.SolveSec }).ToList();
            try
            {
                var id = await EnsureMockRowAsync();
                if (id > 0)
                {
                    // All log lines share one timestamp taken when the test is submitted.
                    var now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    await _dataDb.SaveMocktestTestAsync(id, _host.StudentId, outcome.Score, outcome.Total, outcome.Correct, outcome.TestSec,
                        outcome.Lines.Select(l => new MocktestLogLine { QuestionId = l.Question.QuestionId, PassageId = l.PassageId, MyAnswer = l.MyAnswer, IsCorrect = l.IsCorrect, SolveSec = l.SolveSec, AnsweredAt = now }).ToList());
                    if (_r2Mode) await _host.StepDoneAsync(MockStepNoOf(rec));
                    SyncMockSoon();
                }
            }
            catch (Exception ex) { AppLog.Warn("[Library] 모의고사 시험 기록 실패 — 채점 화면은 그대로", ex); }
            // The result screen is shown whether or not the save succeeded. From there the user
            // can go to the next activity or back to the day.
            SetMockPhase(new LibraryMockResultViewModel(outcome, () => NextMockActivityAsync(), () => ShowMockDay()), "result");
        }

        /// <summary>지문 소리 내어 읽기 — 지문 음원(있으면)과 그 지문을 푼 시간을 넘긴다.</summary>
        private async Task ShowMockReadAsync(int index)
        {
            var day = _mockDay;
            var p = day.Passages[index];
            // Adds up the solve seconds of this passage's questions. A total of 0, for example
            // before any test, is passed as null.
            var testSec = _mockRecord.Questions.Where(q => q.PassageId == p.PassageId).Sum(q => q.SolveSec);
            // Audio is loaded once per passage for the day. A failed load stores null, and
            // TryGetValue then finds that null, so the load is not retried until another day
            // opens.
            if (!_mockAudio.TryGetValue(p.PassageId, out var bytes)) _mockAudio[p.PassageId] = bytes = await LoadBookAudioAsync(p.AudioUrl);
            Func<MocktestSentence, CancellationToken, Task> playSentence = null;
            Func<CancellationToken, Task> playAll = null;
            if (bytes != null)
            {
                // A sentence plays only when it has both a start and an end time, and without
                // passage audio both playback callbacks stay null.
                playSentence = (s, ct) => s.AudioStart is { } from && s.AudioEnd is { } to ? _player.PlaySegmentAsync(bytes, from, to, ct) : Task.CompletedTask;
                playAll = ct => _player.PlayAsync(bytes, ct);
            }
            SetMockPhase(new LibraryMockReadViewModel(p, day.LevelNo, day.DayNo, testSec <= 0 ? null : testSec,
                playSentence,
                playAll,
                StopPlayer,
                (sec, wpm) => SaveMockReadAsync(p.PassageId, sec, wpm),
                () => NextMockActivityAsync(),
                () => ShowMockDay(), true), "read");
        }

        /// <summary>
        /// Keeps the fastest read and the best speed. Example: a stored 90 s at 120 wpm and a new
        /// 80 s at 110 wpm give 80 s and 120 wpm.
        /// </summary>
        private async Task SaveMockReadAsync(long passageId, int sec, int wpm)
        {
            var rec = _mockRecord;
            var step = rec.Steps.FirstOrDefault(s => s.PassageId == passageId && s.StepCode == "READ");
            if (step == null) rec.Steps.Add(new MocktestStepRecord { PassageId = passageId, StepCode = "READ", ReadSec = sec, Wpm = wpm, Tries = 1 });
            else { step.ReadSec = Math.Min(step.ReadSec ?? sec, sec); step.Wpm = Math.Max(step.Wpm ?? 0, wpm); step.Tries++; }
            // The day is complete once every passage has a READ step. firstDone is true only on
            // the save that first completes it.
            bool allDone = _mockDay.Passages.All(p => LibraryMockDayViewModel.HasRead(rec, p.PassageId));
            bool firstDone = allDone && !rec.IsCompleted;
            if (allDone) rec.IsCompleted = true;
            var id = await EnsureMockRowAsync();
            if (id <= 0) return;
            await _dataDb.SaveMocktestStepAsync(id, _host.StudentId, passageId, "READ", null, sec, wpm, null);
            // Reading2 reports the step count. The first completion hands the combined score and
            // test counts to the host; other saves only start a sync.
            if (_r2Mode)
            {
                await _host.StepDoneAsync(MockStepNoOf(rec));
                // 하루가 처음 다 닫히면 결과를 호스트에 넘겨 마친다.
                if (firstDone)
                    await _host.CompleteAsync(new ResultBody
                    {
                        Score = MocktestScore.Of(rec.Steps.Select(s => (s.StepCode, s.BestScore)), rec.TestScore),
                        CorrectCount = rec.TestCorrect,
                        SentenceCount = rec.TestTotal,
                    });
                else
                    SyncMockSoon();
                return;
            }
            // Outside Reading2, the day row is completed with the seconds since the day was opened
            // each time all passages are found read.
            if (allDone) await _dataDb.CompleteMocktestDayAsync(id, (int)(DateTime.Now - _mockDayOpenedAt).TotalSeconds);
            SyncMockSoon();
        }

        /// <summary>모의고사 결과 행 번호 — 없으면 연다(견본이거나 학생이 없으면 0).</summary>
        private async Task<long> EnsureMockRowAsync()
        {
            // Order matters: no student or the sample gives 0, a cached id is reused, Reading2
            // takes the host's row, and the library opens one by level, day and the record's
            // ResultUid.
            if (_host.StudentId <= 0 || _mockSample) return 0;
            if (_mockResultId > 0) return _mockResultId;
            var rec = _mockRecord;
            if (_r2Mode) { var id0 = await _host.EnsureRowAsync(); _mockResultId = id0; return _mockResultId; }
            var id = await _dataDb.OpenMocktestDayAsync(_host.StudentId, rec.LevelNo, rec.DayNo, string.IsNullOrEmpty(rec.ResultUid) ? null : rec.ResultUid);
            _mockResultId = id;
            return _mockResultId;
        }

        /// <summary>
        /// Fire-and-forget like SyncBookSoon. A failure is only logged, and the sync is left to the
        /// host's next round.
        /// </summary>
        private async void SyncMockSoon()
        {
            try { await _host.SyncNowAsync(); }
            catch (Exception ex) { AppLog.Warn("[Library] 모의고사 기록 보내기 실패 — 다음 바퀴에", ex); }
        }

        /// <summary>줄의 문장 소리.</summary>
        private Task PlayLineAsync(LibrarySentenceLine line, CancellationToken ct) => PlaySentenceAsync(line.Source, ct);

        /// <summary>책 음원의 그 문장 구간 — 음원이나 시작/끝 시간이 없으면 아무 것도 안 난다.</summary>
        private Task PlaySentenceAsync(LibrarySentence sentence, CancellationToken ct)
            => _bookAudio != null && sentence.AudioStart is { } start && sentence.AudioEnd is { } end
                ? _player.PlaySegmentAsync(_bookAudio, start, end, ct)
                : Task.CompletedTask;

        /// <summary>낱말 소리 — 음원 주소가 비면 아무 것도 안 난다.</summary>
        private Task PlayWordAsync(LibraryWord word, CancellationToken ct)
        {
            // A word without an audio path logs a no-audio line and finishes without sound.
            if (string.IsNullOrWhiteSpace(word.AudioUrl))
            {
                AppLog.Warn(LogPolicy.NoAudio($"라이브러리 단어", $"book={word.BookId} word={word.Word} 음원 주소 빈칸"));
                return Task.CompletedTask;
            }
            return PlayUrlAsync(word.AudioUrl, $"라이브러리 단어 book={word.BookId} word={word.Word}", ct);
        }

        /// <summary>음원 파일을 서명 주소로 받아 캐시를 거쳐 들려준다.</summary>
        private async Task PlayUrlAsync(string audioUrl, string what, CancellationToken ct)
        {
            // Signing and preload errors are not caught here and reach the caller. Only a missing
            // cached result is logged and skipped.
            var url = await _cdn.GetSignedUrlAsync(audioUrl);
            await _audioCache.PreloadAsync(url, ct);
            var bytes = _audioCache.GetCachedBytes(url);
            if (bytes == null)
            {
                AppLog.Warn(LogPolicy.NoAudio(what, $"{audioUrl} 받기 실패"));
                return;
            }
            await _player.PlayAsync(bytes, ct);
        }

        /// <summary>현재 화면의 소리를 끈다.</summary>
        public void StopAudio()
        {
            // Asks the current view model to stop its own audio. The read, read-along and
            // mock-read cases return without calling StopPlayer; every other case, and any other
            // phase, also stops the shared player.
            switch (CurrentPhaseViewModel)
            {
                case LibraryReadViewModel v: v.Stop(); return;
                case LibraryReadAlongViewModel v2: v2.Stop(); return;
                case LibraryQuizViewModel v3: v3.Stop(); break;
                case LibraryWordsViewModel v3w: v3w.Stop(); break;
                case LibraryTranslateViewModel v3t: v3t.Stop(); break;
                case LibraryPdfReadViewModel: break;
                case LibraryMockExamViewModel v5: v5.Stop(); break;
                case LibraryMockReadViewModel v6: v6.Stop(); return;
                case LibraryMockWordsViewModel v7: v7.Stop(); break;
                case LibraryMockTranslateViewModel v8: v8.Sheet.Stop(); break;
            }
            StopPlayer();
        }

        private void StopPlayer()
        {
            // A failing stop is logged rather than thrown, so the navigation that called it can
            // continue.
            try { _player.Stop(); }
            catch (Exception ex) { AppLog.Warn("[Library] 소리 끄기 실패", ex); }
        }

    }
}
