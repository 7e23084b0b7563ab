/*
 * Loads the report shown after a writing test. InitializeAsync reads the result record for the
 * first-attempt score and the correct/total counts, then fetches the per-sentence log rows. It
 * joins each log row with the unit's LineNo 1 sentences from the content database by SentenceId,
 * filling Rows in log order. NextCommand only forwards to OnNextRequested.
 */
using Selmelin.WPF.Common.Enums;
using Selmelin.WPF.Common.Helpers;
using Selmelin.WPF.Common.Models.Content.Writing;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;

#region [5단계: 결과 보고서]

public class WritingStep5_ResultViewModel : BaseViewModel
{
    private readonly DataDatabaseService _dataDb;
    private readonly ContentDatabaseService _contentDb;

    private WritingUnit? _unit;

    public Action? OnNextRequested { get; set; }

    public WritingStep5_ResultViewModel(DataDatabaseService dataDb, ContentDatabaseService contentDb)
    {
        _dataDb = dataDb ?? throw new ArgumentNullException(nameof(dataDb));
        _contentDb = contentDb ?? throw new ArgumentNullException(nameof(contentDb));
        // The command completes at once and just invokes the callback, if one is set.
        NextCommand = new RelayCommand(() =>
        {
            OnNextRequested?.Invoke();
            return Task.CompletedTask;
        }, null);
    }

    /// <summary>성적표 DataGrid 바인딩용.</summary>
    public ObservableCollection<WritingTestResultRow> Rows { get; } = new();

    /// <summary>화면 진입 시 1회 호출. 결과 행 목록을 DB에서 받아와 채운다.</summary>
    public async Task InitializeAsync(long resultId, WritingUnit unit)
    {
        _unit = unit ?? throw new ArgumentNullException(nameof(unit));

        try
        {
            // 결과(INSTRUCTOR_WRITING_RESULTS 1건)에서 첫 시도 점수와 정답 수/전체 수를 읽는다.
            var result = await _dataDb.GetWritingResultByIdAsync(resultId);
            // A missing result record stops loading, leaving Rows empty and the score and count
            // properties unchanged.
            if (result == null) return;
            WriteScoreFirst = result.WriteScoreFirst ?? 0;
            CorrectCountText = $"{result.WriteCorrectCount} / {result.WriteTotalCount}";

            var logs = await _dataDb.GetWritingLogsByResultIdAsync(resultId);

            // 문장 메타데이터는 Content DB에서 LineNo==1만 재구성
            var sentences = (await _contentDb.GetWritingSentencesByUnitAsync(_unit.UnitId, "STUDY"))
                .Where(s => s.LineNo == 1)
                .ToDictionary(s => s.SentenceId);

            int rowNo = 1;
            foreach (var log in logs)
            {
                // A log row with no matching sentence still gets a report row, with empty Korean
                // and English text.
                sentences.TryGetValue(log.SentenceId, out var sen);
                // The log score is divided by 20 and rounded half away from zero, so 50 becomes 3
                // and 85 becomes 4.
                Rows.Add(new WritingTestResultRow
                {
                    RowNo = rowNo++,
                    IsCorrect = log.IsCorrect == 1,
                    KorText = sen?.KorText ?? "",
                    EngText = (sen?.EngText ?? "").Replace("[", "").Replace("]", ""),    // [...] 복수정답 표기 제거
                    StudentAnswer = string.IsNullOrWhiteSpace(log.StudentAnswer) ? "(미입력)" : log.StudentAnswer,
                    Score = (int)Math.Round(log.Score / 20.0, MidpointRounding.AwayFromZero),
                    GradingSource = log.GradingSource
                });
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only as warnings, and rows added before the failure stay in the
            // grid.
            Selmelin.WPF.Common.Services.System.AppLog.Warn("[ERROR] WritingStep5 InitializeAsync 실패", ex);
        }
    }

    public string UnitTitle => _unit?.UnitTitle ?? "";

    /// <summary>학생의 이 과제 첫 시도 점수. 없으면 0.</summary>
    public int WriteScoreFirst
    {
        get => _writeScoreFirst;
        private set => SetProperty(ref _writeScoreFirst, value);
    }
    private int _writeScoreFirst;

    /// <summary>"18 / 20" 형식. 정답 수 / 전체 문항 수.</summary>
    public string CorrectCountText
    {
        get => _correctCountText;
        private set => SetProperty(ref _correctCountText, value);
    }
    private string _correctCountText = "";

    /// <summary>다음 단계 이동 요청 버튼.</summary>
    public RelayCommand NextCommand { get; }
}

#endregion
