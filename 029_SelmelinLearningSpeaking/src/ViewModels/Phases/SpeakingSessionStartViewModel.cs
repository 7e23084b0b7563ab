/*
 * Builds the unit-selection screen for a speaking session: one card per requested unit plus an
 * optional classroom-English lead card. InitializeAsync must run first, because it stores the
 * content database and callbacks, creates ExitCommand, sets the header text and fills Units. For
 * each unit, it merges server inning records with the local data database to decide the card's
 * state. RefreshClassroomAsync can be called again later to rebuild only the lead card from the
 * shared daily classroom state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Controls;
using Selmelin.Learning.Speaking.Services;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Phases
{
    /// <summary>말하기 유닛 선택 VM. DB → IntroUnitItem 목록 → Kit 인트로 화면.</summary>
    public class SpeakingSessionStartViewModel : BaseViewModel
    {
        /// <summary>교실영어 카드 문구(프로젝트 스펙 - 변경 금지).</summary>
        public const string ClassroomTitle = "교실영어";
        /// <summary>공부 시작 버튼 문구(스펙 - 변경 금지).</summary>
        public const string ClassroomStartText = "오늘의 표현";

        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;
        private readonly StudentRecordApiClient _records;
        private ContentDatabaseService? _contentDb;
        private Func<Task>? _onOpenClassroom;
        private bool _withClassroom;
        private IReadOnlyList<IntroUnitItem> _units = Array.Empty<IntroUnitItem>();

        private IntroLeadItem? _lead;
        public IReadOnlyList<IntroUnitItem> Units
        {
            get => _units;
            private set => SetProperty(ref _units, value);
        }

        /// <summary>교실영어 lead 카드(활성일 때만).</summary>
        public IntroLeadItem? Lead
        {
            get => _lead;
            private set => SetProperty(ref _lead, value);
        }
        private string _headerUnitText = "";

        /// <summary>공용 헤더 텍스트(학년 · 유닛).</summary>
        public string HeaderUnitText
        {
            get => _headerUnitText;
            private set => SetProperty(ref _headerUnitText, value);
        }

        /// <summary>
        /// Stays null until InitializeAsync runs, so the view must not use it earlier.
        /// </summary>
        public RelayCommand ExitCommand { get; private set; } = null!;

        public SpeakingSessionStartViewModel(DataDatabaseService dataDb, SessionService session, StudentRecordApiClient records)
        {
            _dataDb = dataDb;
            _session = session;
            _records = records;
        }

        /// <summary>유닛 목록과 교실영어 lead를 준비한다.</summary>
        public async Task InitializeAsync(IReadOnlyList<int> unitNos, int level, ContentDatabaseService contentDb, Func<int, Task> onStart, Func<Task> onExit, Func<Task>? onOpenClassroom)
        {
            _contentDb = contentDb;
            _onOpenClassroom = onOpenClassroom;
            ExitCommand = new RelayCommand(onExit);

            var sid = _session.CurrentStudent.StudentId;
            // 헤더(공용 컨트롤): 학년 + 유닛
            HeaderUnitText = Selmelin.Learning.Kit.Controls.StudentHeaderText.CourseUnits(
                Selmelin.Learning.Kit.Controls.StudentHeaderText.Grade(level),
                unitNos);
            // '복습의 날' 경계(화면 한정): 콘텐츠 최대 유닛 초과이면 별칭
            int total = await contentDb.GetSpeakingTotalUnitsByLevelAsync(level);
            // 학생 전체 유닛 이닝을 한 번에 조회.
            Dictionary<long, int>? inningMap =
                await _records.GetUnitInningsAsync(sid, "SPEAKING");
            var items = new List<IntroUnitItem>();
            foreach (var unitNo in unitNos)
            {
                var unit = await contentDb.GetSpeakingUnitByCourseNoAsync(level, unitNo);
                var u = unitNo;
                // With 10 units in total, unit 12 without a content record is labelled 복습의 날. A
                // unit that has a record always uses its own title.
                var dayLabel = unit?.UnitTitle ?? (total > 0 && u > total ? "복습의 날" : "");
                // 기록 서버 이닝(맵이 없으면 null, 기록이 없으면 0).
                int? innings = inningMap != null && inningMap.TryGetValue(unitNo, out var s) ? s : (inningMap != null ? 0 : null);
                // InningRule.Done combines the server inning, which may be null, with the locally
                // stored inning for the unit.
                var finished = InningRule.Done(innings, await _dataDb.GetSpeakingUnitInningAsync(sid, unitNo));
                var incomplete = await _dataDb.GetIncompleteSpeakingResultAsync(sid, unitNo);
                var unitCompleted = await _dataDb.IsSpeakingUnitCompletedTodayAsync(sid, unitNo);
                // Shared 판정.
                var state = IntroUnitRule.StateOf(finished, incomplete.HasValue && incomplete.Value.Item3 >= 1, unitCompleted);
                items.Add(new IntroUnitItem(
                    $"Unit {unitNo}",
                    dayLabel,
                    state,
                    new RelayCommand(() => onStart(unitNo)),
                    incomplete?.Item3 ?? 0));
            }
            // Units is assigned once after the loop, so the view receives one complete list
            // instead of one change per unit.
            Units = items;

            // 교실영어 lead: 콜백이 있고 학생 설정이 꺼져 있지 않을 때만.
            _withClassroom = onOpenClassroom != null
                && (_session.CurrentStudent?.ClassroomEnglishEnabled ?? 1) != 0;
            // RefreshClassroomAsync 안에서 가드(_contentDb == null 가드). lead 카드 데이터 준비.
            await RefreshClassroomAsync();
        }

        /// <summary>교실영어 lead 새로고침. 데이터만 채움.</summary>
        public async Task RefreshClassroomAsync()
        {
            // This guard also covers calls made before InitializeAsync, since _withClassroom is
            // false until then. In that case the lead card is removed.
            if (!_withClassroom || _contentDb == null || _onOpenClassroom == null)
            {
                Lead = null;
                return;
            }
            var sid = _session.CurrentStudent.StudentId;
            // 학생 화면과 같은 공유 판정으로 읽는다.
            var state = await Selmelin.Learning.Speaking.Services.ClassroomToday.ReadAsync(
                _dataDb, _contentDb, sid, 14, 5);
            // The progress text reads, for example, 3 / 5, and is empty when the shared state
            // reports no total.
            Lead = new IntroLeadItem(
                ClassroomTitle,
                state.Total > 0 ? $"{state.Count} / {state.Total}" : "",
                state.IsDone,
                ClassroomStartText,
                new RelayCommand(_onOpenClassroom));
        }
    }
}
