/*
 * Sends locally stored learning results from the local data database to the server, and flags a
 * result as sent only after the server confirms it. SyncAllPendingAsync is the entry point. A
 * one-slot semaphore lets only one pass run at a time. Each pass first has the host's result loop
 * sync with a device sweep, then posts pending listening results itself. The private per-category
 * methods share one shape: load pending rows, load each row's child logs, build an anonymous
 * payload, POST it, and call the matching Mark...SentAsync only when the HTTP status succeeds and
 * the JSON body reports success=true. A row that fails at any step is left unmarked and stays a
 * candidate for the next pending query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.AppHost.Services.Learning;

namespace Selmelin.WPF.Academy.Services.Network
{
    /// <summary>
    /// data.db → 서버 동기화 전담.
    ///
    /// 설계 원칙:
    /// - 순수 데이터 전송만 담당
    /// - 서버 응답 성공 시 data.db에서 해당 결과를 MarkSent로 마킹
    /// - 마킹 전 row는 "pending" 상태로 볼 것 → 별도 UPDATE 쿼리로 상태 전환
    /// </summary>
    public class ResultSyncService
    {
        /// <summary>
        /// Local store that supplies pending result rows and their child logs, and records which
        /// results the server accepted through the Mark...SentAsync calls.
        /// </summary>
        private readonly DataDatabaseService _dataDb;
        /// <summary>
        /// Posts each payload and returns the raw HttpResponseMessage, which each sync method
        /// checks and then disposes through its using declaration.
        /// </summary>
        private readonly IApiService _api;
        private readonly LogService _log;
        /// <summary>
        /// Host-side loop that SyncAllPendingAsync runs before the listening pass. Its Limit
        /// constant is also the batch size passed to most pending queries in this class.
        /// </summary>
        private readonly ResultLoop _loop;

        /// <summary>
        /// An initial and maximum count of 1 turns this into a busy flag. At most one
        /// SyncAllPendingAsync pass holds it, and a caller that finds it taken gives up instead of
        /// waiting in a queue.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// Only stores the collaborators. No database or network work happens until a sync method
        /// is called.
        /// </summary>
        public ResultSyncService(DataDatabaseService dataDb, IApiService api, LogService log, ResultLoop loop)
        {
            _dataDb = dataDb;
            _api = api;
            _log = log;
            _loop = loop;
        }

        #region 공통 진입점

        /// <summary>
        /// Runs one full sync pass, unless another pass already holds the gate. In that case it
        /// returns at once with nothing sent, and the caller cannot tell the two outcomes apart.
        /// </summary>
        public async Task SyncAllPendingAsync()
        {
            // WaitAsync(0) tests the gate without blocking. It returns false immediately when the
            // slot is taken, so overlapping triggers collapse into the pass already running
            // instead of stacking up duplicate posts of the same pending rows.
            if (!await _gate.WaitAsync(0)) return;

            try
            {
                // Categories run strictly one after another. Per-result failures are caught inside
                // each method, so one bad row never stops later categories. An exception from a
                // GetPending... query still escapes the method and skips the categories after it.
                // Word, grammar, syntax, reading, speaking, writing and level-test results go through
                // the modules' outboxes in the host's result loop; listening has no module yet.
                await _loop.SyncNowAsync(deviceSweep: true);
                // Listening results are queried without a batch size. Every row this pending query
                // returns is posted in this pass, one request per result.
                await SyncPendingListeningResultsInternalAsync();
            }
            finally
            {
                // Releasing in finally frees the slot even when the result loop or the listening
                // query throws. Without it every later call would find the gate taken and silently
                // skip syncing.
                _gate.Release();
            }
        }

        /// <summary>
        /// Runs two passes one second apart, so rows the first pass left pending (for example after
        /// a transient HTTP failure) get a second attempt without waiting for the next trigger.
        /// </summary>
        public async Task SyncWithImmediateRetryAsync()
        {
            await SyncAllPendingAsync();
            // The gate is free during this delay, so another caller can start its own pass in
            // between. If that pass is still running when the second call arrives, the second call
            // returns without syncing anything.
            await Task.Delay(1000);
            await SyncAllPendingAsync();
        }

        #endregion

        #region 단어/문법/구문 (기존)

        /// <summary>
        /// Sends pending word results, each with its answer logs and its word status rows, one POST
        /// per result. A result is marked sent only after the server confirms it.
        /// </summary>
        private async Task SyncPendingWordResultsInternalAsync()
        {
            // ResultLoop.Limit is passed as the batch size, so one call handles at most that many
            // rows. Rows beyond it remain pending for a later call.
            var pendingResults = await _dataDb.GetPendingWordResultsAsync(ResultLoop.Limit);
            // An empty batch returns before any log query or network request.
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                // The try wraps a single result. A database, serialization or network exception
                // for this row is logged with its ResultId, and the loop continues with the next
                // row, leaving this one unmarked.
                try
                {
                    var logs = await _dataDb.GetWordLogsByResultIdAsync(r.ResultId);
                    var statuses = await _dataDb.GetWordStatusesByResultIdAsync(r.ResultId);

                    // The nullable flags are flattened to integers below. IsCorrect and IsNewWord
                    // become 1 only when true, so a null value is sent as 0, the same as false.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        level = r.Level,
                        unitNo = r.UnitNo,
                        totalCount = r.TotalCount,
                        correctCount = r.CorrectCount,
                        scoreFinal = r.ScoreFinal,
                        scoreFirst = r.ScoreFirst,
                        sessionType = r.SessionType,
                        completedAt = r.CompletedAt,
                        inning = r.Inning,
                        logs = logs.Select(l => new
                        {
                            studentId = l.StudentId,
                            wordId = l.WordId,
                            questionType = l.QuestionType,
                            correctAnswer = l.CorrectAnswer,
                            studentAnswer = l.StudentAnswer,
                            isCorrect = l.IsCorrect == true ? 1 : 0,
                            score = l.Score,
                            isNewWord = l.IsNewWord == true ? 1 : 0,
                            examStep = l.ExamStep,
                            answeredAt = l.AnsweredAt
                        }).ToList(),
                        statuses = statuses.Select(s => new
                        {
                            studentId = s.StudentId,
                            wordId = s.WordId,
                            masteryLevel = s.MasteryLevel,
                            nextReviewDate = s.NextReviewDate,
                            wrongCount = s.WrongCount,
                            correctStreak = s.CorrectStreak,
                            firstSeenDate = s.FirstSeenDate,
                            lastSeenDate = s.LastSeenDate,
                            totalExposedCount = s.TotalExposedCount,
                            inErrorPool = s.InErrorPool,
                            errorWeight = s.ErrorWeight,
                            testMastery = s.TestMastery,
                            finalExposed = s.FinalExposed
                        }).ToList()
                    };

                    // A non-success status code is logged together with the response body. The row
                    // is skipped without marking, so it stays pending and the server's reason is
                    // kept in the log.
                    using var resp = await _api.PostRawAsync("/api/wordresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-단어] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    // If the body is not valid JSON, Deserialize throws a JsonException. If the
                    // root is not an object, TryGetProperty throws. Both cases end in the catch
                    // below with the row still pending.
                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    // An HTTP success alone is not enough: the body must carry a success property
                    // that is true. A missing property or false is logged as an error, and a
                    // non-boolean value makes GetBoolean throw into the catch.
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // Marking comes only after confirmation. It passes the row's three step
                        // pass flags and completion state as loaded before the POST, together with
                        // the id.
                        await _dataDb.MarkWordResultSentAsync(r.ResultId, r.Step1_1Passed, r.Step1_2Passed, r.Step1_3Passed, r.IsCompleted);
                        _log.Info($"[전송 완료-단어] ResultId={r.ResultId} (logs={logs.Count}, statuses={statuses.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-단어] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    // The exception object is passed to the logger, so the stack trace is kept
                    // alongside the ResultId.
                    _log.Error($"[전송 실패-단어] ResultId={r.ResultId}", ex);
                }
            }
        }

        /// <summary>
        /// Sends pending grammar results with their answer logs and tag masteries. It follows the
        /// same fetch, post, confirm and mark order as the word method, and the same failure
        /// handling per row.
        /// </summary>
        private async Task SyncPendingGrammarResultsInternalAsync()
        {
            // Uses ResultLoop.Limit as the batch size, like the word query.
            var pendingResults = await _dataDb.GetPendingGrammarResultsAsync(ResultLoop.Limit);
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                try
                {
                    var logs = await _dataDb.GetGrammarLogsByResultIdAsync(r.ResultId);
                    var masteries = await _dataDb.GetGrammarMasteriesByResultIdAsync(r.ResultId);

                    // Each log's studentId is taken from the parent result r, not from the log
                    // row. Every log in one payload therefore carries the result's student.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        unitNo = r.UnitNo,
                        scoreFirst = r.ScoreFirst,
                        scoreFinal = r.ScoreFinal,
                        totalCount = r.TotalCount,
                        correctCount = r.CorrectCount,
                        completedAt = r.CompletedAt,
                        logs = logs.Select(l => new
                        {
                            studentId = r.StudentId,
                            grammarId = l.GrammarId,
                            examStep = l.ExamStep,
                            isCorrect = l.IsCorrect == true ? 1 : 0,
                            studentAnswer = l.StudentAnswer,
                            answeredAt = l.AnsweredAt
                        }).ToList(),
                        masteries = masteries.Select(m => new
                        {
                            studentId = m.StudentId,
                            tagCode = m.TagCode,
                            mastery = m.Mastery,
                            nextReviewUnit = m.NextReviewUnit,
                            lastReviewedUnit = m.LastReviewedUnit
                        }).ToList()
                    };

                    // Failed status codes are logged and the row is skipped unmarked, the same as
                    // in the word method.
                    using var resp = await _api.PostRawAsync("/api/grammarresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-문법] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // The mark call receives LastStepNo and IsCompleted from the row as
                        // loaded, alongside the id.
                        await _dataDb.MarkGrammarResultSentAsync(r.ResultId, r.LastStepNo, r.IsCompleted);
                        _log.Info($"[전송 완료-문법] ResultId={r.ResultId} (logs={logs.Count}, masteries={masteries.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-문법] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[전송 실패-문법] ResultId={r.ResultId}", ex);
                }
            }
        }

        /// <summary>
        /// Sends pending syntax results. Unlike word and grammar, each log carries its own chunk
        /// list, so the payload is nested three levels deep: result, logs, chunks.
        /// </summary>
        private async Task SyncPendingSyntaxResultsInternalAsync()
        {
            var pendingResults = await _dataDb.GetPendingSyntaxResultsAsync(ResultLoop.Limit);
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                try
                {
                    var logs = await _dataDb.GetSyntaxLogsByResultIdAsync(r.ResultId);
                    var masteries = await _dataDb.GetSyntaxMasteriesByResultIdAsync(r.ResultId);

                    // The log list is built in a loop rather than a Select because the chunks must
                    // be awaited once per log, which a synchronous projection cannot do.
                    var logDtos = new List<object>();
                    // totalChunks only feeds the success log line. For example, three logs with 4,
                    // 0 and 2 chunks are logged as chunks=6.
                    int totalChunks = 0;

                    foreach (var l in logs)
                    {
                        // Runs one query per log. A result with 20 logs therefore costs 20 chunk
                        // queries, plus the log and mastery queries, before its POST.
                        var chunks = await _dataDb.GetSyntaxLogChunksByLogIdAsync(l.LogId);
                        totalChunks += chunks.Count;

                        // In each chunk, isCorrect is filled from SyntaxCorrect, while the
                        // Korean-side correctness and score go out as korCorrect and korScore. A
                        // log with no chunks is sent with an empty list.
                        logDtos.Add(new
                        {
                            studentId = l.StudentId,
                            sentenceId = l.SentenceId,
                            listType = l.ListType,
                            stepType = l.StepType,
                            tagCode = l.TagCode,
                            isCorrect = l.IsCorrect,
                            syntaxScore = l.SyntaxScore,
                            korScore = l.KorScore,
                            sentenceScore = l.SentenceScore,
                            answeredAt = l.AnsweredAt,
                            chunks = chunks.Select(c => new
                            {
                                chunkIdx = c.ChunkIdx,
                                chunkCode = c.ChunkCode,
                                studentChunkWords = c.StudentChunkWords,
                                isCorrect = c.SyntaxCorrect,
                                studentKorInput = c.StudentKorInput,
                                korCorrect = c.KorCorrect,
                                korScore = c.KorScore,
                                gradeStep = c.GradeStep,
                                answeredAt = c.AnsweredAt
                            }).ToList()
                        });
                    }

                    // Masteries are projected the same way as in the grammar payload, with the
                    // same five fields.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        unitNo = r.UnitNo,
                        scoreFirst = r.ScoreFirst,
                        scoreReview = r.ScoreReview,
                        scoreFinal = r.ScoreFinal,
                        totalCount = r.TotalCount,
                        correctCount = r.CorrectCount,
                        completedAt = r.CompletedAt,
                        logs = logDtos,
                        masteries = masteries.Select(m => new
                        {
                            studentId = m.StudentId,
                            tagCode = m.TagCode,
                            mastery = m.Mastery,
                            nextReviewUnit = m.NextReviewUnit,
                            lastReviewedUnit = m.LastReviewedUnit
                        }).ToList()
                    };

                    using var resp = await _api.PostRawAsync("/api/syntaxresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-구문] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    // The same success=true check applies. Only a confirmed row reaches the mark
                    // call, which takes LastStepNo and IsCompleted.
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        await _dataDb.MarkSyntaxResultSentAsync(r.ResultId, r.LastStepNo, r.IsCompleted);
                        _log.Info($"[전송 완료-구문] ResultId={r.ResultId} (logs={logs.Count}, chunks={totalChunks}, masteries={masteries.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-구문] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[전송 실패-구문] ResultId={r.ResultId}", ex);
                }
            }
        }

        #endregion

        #region 리딩

        /// <summary>
        /// Sends pending reading results with per-log chunks, fetched the same way as in the syntax
        /// method but with no mastery rows. One POST is sent per result.
        /// </summary>
        private async Task SyncPendingReadingResultsInternalAsync()
        {
            var pendingResults = await _dataDb.GetPendingReadingResultsAsync(ResultLoop.Limit);
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                try
                {
                    var logs = await _dataDb.GetReadingLogsByResultIdAsync(r.ResultId);

                    var logDtos = new List<object>();
                    int totalChunks = 0;

                    foreach (var l in logs)
                    {
                        // One chunk query per log. The count is kept only for the success log
                        // line.
                        var chunks = await _dataDb.GetReadingLogChunksByLogIdAsync(l.LogId);
                        totalChunks += chunks.Count;

                        logDtos.Add(new
                        {
                            studentId = l.StudentId,
                            stepType = l.StepType,
                            itemId = l.ItemId,
                            studentInput = l.StudentInput,
                            isCorrect = l.IsCorrect,
                            score = l.Score,
                            answeredAt = l.AnsweredAt,
                            chunks = chunks.Select(c => new
                            {
                                chunkIdx = c.ChunkIdx,
                                chunkCode = c.ChunkCode,
                                studentChunkWords = c.StudentChunkWords,
                                isCorrect = c.SyntaxCorrect,
                                studentKorInput = c.StudentKorInput,
                                korCorrect = c.KorCorrect,
                                korScore = c.KorScore,
                                gradeStep = c.GradeStep,
                                answeredAt = c.AnsweredAt
                            }).ToList()
                        });
                    }

                    // The server's courseId field is filled from the row's BookId, and the scores
                    // of the separate steps are sent as-is, together with the passed flag of step
                    // 2.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        courseId = r.BookId,
                        unitNo = r.UnitNo,
                        step1Score = r.Step1Score,
                        step2Passed = r.Step2Passed,
                        step3Score = r.Step3Score,
                        step4Score = r.Step4Score,
                        step5Score = r.Step5Score,
                        step6Score = r.Step6Score,
                        scoreFinal = r.ScoreFinal,
                        completedAt = r.CompletedAt,
                        logs = logDtos
                    };

                    using var resp = await _api.PostRawAsync("/api/readingresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-리딩] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // IsCompleted is numeric on this row type. Only exactly 1 counts as
                        // completed, so 0, or any other value such as 2, is passed to the mark
                        // call as false.
                        await _dataDb.MarkReadingResultSentAsync(r.ResultId, r.IsCompleted == 1);
                        _log.Info($"[전송 완료-리딩] ResultId={r.ResultId} (logs={logs.Count}, chunks={totalChunks})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-리딩] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[전송 실패-리딩] ResultId={r.ResultId}", ex);
                }
            }
        }

        #endregion

        #region 말하기

        /// <summary>
        /// Sends pending speaking results and their recognition logs. A confirmed row is then
        /// marked sent using only its id.
        /// </summary>
        private async Task SyncPendingSpeakingResultsInternalAsync()
        {
            var pendingResults = await _dataDb.GetPendingSpeakingResultsAsync(ResultLoop.Limit);
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                try
                {
                    var logs = await _dataDb.GetSpeakingLogsByResultIdAsync(r.ResultId);

                    // IsTestMode becomes 0 when null or false. A log's IsCorrect keeps three
                    // states (true as 1, false as 0, null stays null), unlike the word and
                    // listening logs, where null collapses to 0.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        unitNo = r.UnitNo,
                        level = r.Level,
                        isTestMode = r.IsTestMode == true ? 1 : 0,
                        step1Count = r.Step1Count,
                        step2Count = r.Step2Count,
                        step3Total = r.Step3Total,
                        step3Correct = r.Step3Correct,
                        scoreFinal = r.ScoreFinal,
                        masteryUpCount = r.MasteryUpCount,
                        startedAt = r.StartedAt,
                        completedAt = r.CompletedAt,
                        logs = logs.Select(l => new
                        {
                            sentenceId = l.SentenceId,
                            step = l.Step,
                            recognizedText = l.RecognizedText,
                            matchRate = l.MatchRate,
                            isCorrect = l.IsCorrect.HasValue ? (l.IsCorrect.Value ? 1 : 0) : (int?)null,
                            masteryBefore = l.MasteryBefore,
                            masteryAfter = l.MasteryAfter,
                            answeredAt = l.AnsweredAt
                        }).ToList()
                    };

                    // Non-success status codes are handled as in the other categories: logged with
                    // the body, the row skipped and left pending.
                    using var resp = await _api.PostRawAsync("/api/speakingresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-말하기] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // Unlike the word and writing mark calls, this one gets no step flags or
                        // completion state, only the result id.
                        await _dataDb.MarkSpeakingResultSentAsync(r.ResultId);
                        _log.Info($"[전송 완료-말하기] ResultId={r.ResultId} (logs={logs.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-말하기] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[전송 실패-말하기] ResultId={r.ResultId}", ex);
                }
            }
        }

        #endregion

        #region 영작

        /// <summary>
        /// Sends pending writing results with two separate log lists, one for written answers and
        /// one for spoken answers. Both are loaded for the same result id before the single POST.
        /// </summary>
        private async Task SyncPendingWritingResultsInternalAsync()
        {
            var pendingResults = await _dataDb.GetPendingWritingResultsAsync(ResultLoop.Limit);
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                try
                {
                    // Both log sets are read before any network work. A failure in either query
                    // sends the row to the catch without posting anything.
                    var writeLogs = await _dataDb.GetWritingLogsForSyncAsync(r.ResultId);
                    var speakLogs = await _dataDb.GetWritingLogSpeakingsForSyncAsync(r.ResultId);

                    // Write and speak scores and counts are kept as separate fields, so the server
                    // receives first and final scores for each mode and the three step pass flags.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        unitNo = r.UnitNo,
                        step1Passed = r.Step1Passed,
                        step2Passed = r.Step2Passed,
                        step3Passed = r.Step3Passed,
                        writeScoreFirst = r.WriteScoreFirst,
                        writeScoreFinal = r.WriteScoreFinal,
                        writeTotalCount = r.WriteTotalCount,
                        writeCorrectCount = r.WriteCorrectCount,
                        speakScoreFirst = r.SpeakScoreFirst,
                        speakScoreFinal = r.SpeakScoreFinal,
                        speakTotalCount = r.SpeakTotalCount,
                        speakCorrectCount = r.SpeakCorrectCount,
                        startedAt = r.StartedAt,
                        completedAt = r.CompletedAt,
                        writeLogs = writeLogs.Select(l => new
                        {
                            studentId = l.StudentId,
                            sentenceId = l.SentenceId,
                            examStep = l.ExamStep,
                            isCorrect = l.IsCorrect,
                            score = l.Score,
                            gradingSource = l.GradingSource,
                            studentAnswer = l.StudentAnswer,
                            answeredAt = l.AnsweredAt
                        }).ToList(),
                        speakLogs = speakLogs.Select(l => new
                        {
                            studentId = l.StudentId,
                            sentenceId = l.SentenceId,
                            examStep = l.ExamStep,
                            isCorrect = l.IsCorrect,
                            score = l.Score,
                            recognizedText = l.RecognizedText,
                            matchRate = l.MatchRate,
                            answeredAt = l.AnsweredAt
                        }).ToList()
                    };

                    using var resp = await _api.PostRawAsync("/api/writingresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-영작] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // The three step pass flags and IsCompleted of the loaded row go to the
                        // mark call along with the id, as in the word method.
                        await _dataDb.MarkWritingResultSentAsync(r.ResultId, r.Step1Passed, r.Step2Passed, r.Step3Passed, r.IsCompleted);
                        _log.Info($"[전송 완료-영작] ResultId={r.ResultId} (writeLogs={writeLogs.Count}, speakLogs={speakLogs.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-영작] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[전송 실패-영작] ResultId={r.ResultId}", ex);
                }
            }
        }

        #endregion

        #region 듣기

        /// <summary>
        /// Sends pending listening results with their test-answer logs and dictation logs. This is
        /// the category SyncAllPendingAsync posts directly after the result loop.
        /// </summary>
        private async Task SyncPendingListeningResultsInternalAsync()
        {
            // Called without a batch size, unlike the queries that take ResultLoop.Limit. The
            // batch is whatever this query returns, and one POST is sent per row.
            var pendingResults = await _dataDb.GetPendingListeningResultsAsync();
            if (pendingResults.Count == 0) return;

            foreach (var r in pendingResults)
            {
                try
                {
                    var testLogs = await _dataDb.GetListeningLogsByResultIdAsync(r.ResultId);
                    var dictationLogs = await _dataDb.GetListeningDictationLogsByResultIdAsync(r.ResultId);

                    // For both log types, a null IsCorrect is sent as 0, the same as false. The
                    // dictation logs also carry the attempt count and the raw student input.
                    var payload = new
                    {
                        studentId = r.StudentId,
                        unitNo = r.UnitNo,
                        step1Passed = r.Step1Passed,
                        step2Passed = r.Step2Passed,
                        step3Passed = r.Step3Passed,
                        scoreFirst = r.ScoreFirst,
                        scoreFinal = r.ScoreFinal,
                        totalCount = r.TotalCount,
                        correctCount = r.CorrectCount,
                        startedAt = r.StartedAt,
                        completedAt = r.CompletedAt,
                        testLogs = testLogs.Select(l => new
                        {
                            studentId = l.StudentId,
                            listId = l.ListId,
                            queNo = l.QueNo,
                            examStep = l.ExamStep,
                            studentAnswer = l.StudentAnswer,
                            isCorrect = l.IsCorrect == true ? 1 : 0,
                            answeredAt = l.AnsweredAt
                        }).ToList(),
                        dictationLogs = dictationLogs.Select(l => new
                        {
                            studentId = l.StudentId,
                            sentenceId = l.SentenceId,
                            attemptCount = l.AttemptCount,
                            isCorrect = l.IsCorrect == true ? 1 : 0,
                            studentInput = l.StudentInput,
                            answeredAt = l.AnsweredAt
                        }).ToList()
                    };

                    // A non-success status leaves the row pending, so the second pass of
                    // SyncWithImmediateRetryAsync retries it about a second later.
                    using var resp = await _api.PostRawAsync("/api/listeningresult", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-듣기] ResultId={r.ResultId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // Only the id is passed here. The step pass flags sent in the payload are
                        // not handed to the mark call.
                        await _dataDb.MarkListeningResultSentAsync(r.ResultId);
                        _log.Info($"[전송 완료-듣기] ResultId={r.ResultId} (testLogs={testLogs.Count}, dictationLogs={dictationLogs.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-듣기] ResultId={r.ResultId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"[전송 실패-듣기] ResultId={r.ResultId}", ex);
                }
            }
        }

        #endregion

        #region 레벨테스트 (학원 전용 게스트)

        /// <summary>
        /// 레벨테스트 제출본 전송.
        /// 성공 시 로컬 submission 상태 → sent.
        /// </summary>
        private async Task SyncPendingLevelTestSubmissionsInternalAsync()
        {
            // Submissions are keyed by SubmissionId rather than ResultId, and are fetched without
            // a batch size.
            var pending = await _dataDb.GetPendingLevelTestSubmissionsAsync();
            if (pending.Count == 0) return;

            foreach (var r in pending)
            {
                try
                {
                    // Logs are looked up by the local integer SubmissionId, while the server
                    // receives the generated SubmissionCode through codeOverride.
                    var logs = await _dataDb.GetLevelTestLogsBySubmissionIdAsync(r.SubmissionId);

                    // 로컬 PK(SubmissionId)는 정수이므로 "codeOverride"에 로컬에서 생성한 제출 코드를 전달.
                    var payload = new
                    {
                        academyCode = r.AcademyCode,
                        codeOverride = r.SubmissionCode,   // 로컬에서 생성해 UI에 보여준 코드
                        studentName = r.StudentName,
                        grade = r.Grade,
                        studyPeriod = r.StudyPeriod,
                        selfLevel = r.SelfLevel,
                        startLevel = r.StartLevel,
                        wordFinalLevel = r.WordFinalLevel,
                        grammarFinalLevel = r.GrammarFinalLevel,
                        readingFinalLevel = r.ReadingFinalLevel,
                        startedAt = r.StartedAt,
                        completedAt = r.CompletedAt,
                        logs = logs.Select(l => new
                        {
                            phase = l.Phase,
                            level = l.Level,
                            batchNo = l.BatchNo,
                            questionId = l.QuestionId,
                            studentAnswer = l.StudentAnswer,
                            isCorrect = l.IsCorrect,
                            timeSpentSec = l.TimeSpentSec,
                            answeredAt = l.AnsweredAt,
                        }).ToList(),
                    };

                    // Level test submissions go to their own endpoint, but the response is judged
                    // exactly like the result categories: status code first, then success=true in
                    // the body.
                    using var resp = await _api.PostRawAsync("/api/level-test/submit", payload);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        _log.Error($"[전송 실패-레벨테스트] SubmissionId={r.SubmissionId} HTTP {(int)resp.StatusCode} body={txt}");
                        continue;
                    }

                    var respText = await resp.Content.ReadAsStringAsync();
                    var element = JsonSerializer.Deserialize<JsonElement>(respText);
                    if (element.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        // Reached only after success=true. On any failure above, the submission
                        // stays unmarked and is offered again on a later call with the same
                        // SubmissionCode.
                        await _dataDb.MarkLevelTestSubmissionSentAsync(r.SubmissionId);
                        _log.Info($"[전송 완료-레벨테스트] SubmissionId={r.SubmissionId} (logs={logs.Count})");
                    }
                    else
                    {
                        _log.Error($"[전송 실패-레벨테스트] SubmissionId={r.SubmissionId} success=false body={respText}");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged by SubmissionId, since level test rows have no ResultId.
                    _log.Error($"[전송 실패-레벨테스트] SubmissionId={r.SubmissionId}", ex);
                }
            }
        }

        #endregion
    }
}
