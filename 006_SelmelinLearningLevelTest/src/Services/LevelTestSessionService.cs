using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.LevelTest.Services
{
    /// <summary>
    /// 레벨 테스트 세션 서비스 (문항 조회 + API 채점 + 단계 결정)
    /// </summary>
    public class LevelTestSessionService
    {
        private readonly ContentDatabaseService _contentDb;
        private readonly LevelTestApiClient _apiClient;
        private readonly ILogger<LevelTestSessionService>? _logger;

        private const int MaxLevel = 10;
        private const int MinLevel = 1;
        /// <summary>묶음당 단어 수 (단일 출처).</summary>
        private const int BatchSize = 10;

        // ▸ 문법 레벨 테스트 조정 지점 (단일 출처)
        // 밴드당 문항 수.
        private const int GrammarBandSize = 20;
        // ✅ 밴드 정복 기준 — 20문항 중 18개 이상(정답률 90%) 맞히는 것. 단어는 묶음 채점이라 9/10로 따로 관리한다.
        private const int GrammarMasterCorrect = 18;
        // 오답이 3개가 되면 밴드를 다 풀지 않고도 미달로 판정한다.
        private const int GrammarFailWrong = 3;
        private const int GrammarTopBand = 4;
        /// <summary>최상위 밴드를 정복했을 때 최종 레벨을 내는 밴드.</summary>
        private const int GrammarMasteredTopBand = 5;
        /// <summary>초등 하한 밴드.</summary>
        private const int GrammarFloorBandElementary = 1;
        /// <summary>중등 이상 하한 밴드.</summary>
        private const int GrammarFloorBandMiddle = 2;
        /// <summary>중등 이상 시작 밴드 하한.</summary>
        private const int GrammarMiddleStartBand = 3;

        // ▸ 독해 레벨 테스트 조정 지점 (단일 출처)
        private const int ReadingTotalCount = 10;
        private const int ReadingSideCount = 3;
        private const int ReadingCenterCount = 4;
        private const int ReadingFullSetCount = 7;
        private const int ReadingTopBand = 4;
        private const int ReadingFloorBand = 1;
        private const int ReadingWordFarGap = 2;

        public LevelTestSessionService(
            ContentDatabaseService contentDb,
            LevelTestApiClient apiClient,
            ILogger<LevelTestSessionService>? logger = null)
        {
            _contentDb = contentDb;
            _apiClient = apiClient;
            _logger = logger;
        }

        /// <summary>
        /// 학년·학습 기간에 따른 기본 시작 레벨(1~10)을 매핑합니다.
        /// 자체 판단('상'/'하')에 따라 ±1단계 조정됩니다.
        /// </summary>
        public static int MapWordStartLevel(string grade, string studyPeriod, string selfLevel)
        {
            // ▸ 옛 10분할 값이 로컬 DB에 남아 있으면 4분할로 먼저 감싼다
            grade = SchoolGrade.LevelTestBandOf(grade);
            // ▸ 초등 1~2학년 (icebreaker 전용). 자체 판단이 '상'이어도 레벨을 올리지 않는다.
            if (grade == "초등 1~2학년")
            {
                return 1;
            }

            int level = grade switch
            {
                // ▸ 초등 3~4학년 분기표
                "초등 3~4학년" => studyPeriod switch
                {
                    "1년 이하" => 1,
                    "1년 초과 ~ 2년 이하" => 1,
                    "2년 초과 ~ 3년 이하" => 1,
                    "3년 초과 이상" => 2,
                    _ => 1
                },

                // ▸ 초등 5~6학년
                "초등 5~6학년" => studyPeriod switch
                {
                    "1년 이하" => 1,
                    "1년 초과 ~ 2년 이하" => 1,
                    "2년 초과 ~ 3년 이하" => 2,
                    "3년 초과 이상" => 3,
                    _ => 1
                },

                // ▸ 중1 / 중2 / 중3 이상
                "중1" => studyPeriod switch
                {
                    "1년 이하" => 1,
                    "1년 초과 ~ 2년 이하" => 2,
                    "2년 초과 ~ 3년 이하" => 3,
                    "3년 초과 이상" => 4,
                    _ => 1
                },
                "중2" => studyPeriod switch
                {
                    "1년 이하" => 2,
                    "1년 초과 ~ 2년 이하" => 3,
                    "2년 초과 ~ 3년 이하" => 4,
                    "3년 초과 이상" => 6,
                    _ => 1
                },
                "중3 이상" => studyPeriod switch
                {
                    "1년 이하" => 3,
                    "1년 초과 ~ 2년 이하" => 4,
                    "2년 초과 ~ 3년 이하" => 6,
                    "3년 초과 이상" => 8,
                    _ => 1
                },
                _ => 1
            };

            // ▸ 자체 판단 보정: '상'은 한 단계 올리고 '하'는 한 단계 내린다.
            int adjusted = selfLevel switch
            {
                "상" => level + 1,
                "하" => level - 1,
                _ => level
            };

            // ▸ 시작 레벨 클램프 (1~10)
            return Math.Clamp(adjusted, MinLevel, MaxLevel);
        }

        /// <summary>
        /// 지정한 레벨·배치(BatchNo)의 단어 묶음을 DB에서 가져온다.
        /// </summary>
        public async Task<List<LevelTestWordItem>> LoadWordBatchAsync(int level, int batchNo)
        {
            return await _contentDb.GetLevelTestWordsByLevelAndBatchAsync(level, batchNo);
        }

        /// <summary>
        /// 단어 정답 채점 (API 채점, 만점일 때만 정답).
        /// </summary>
        public async Task<bool> GradeWordAnswerAsync(LevelTestWordItem item, string studentAnswer)
        {
            // Answers that normalize to empty are marked wrong without an API call.
            if (AnswerNormalizer.NormalizeKorean(studentAnswer).Length == 0)
            {
                return false;
            }

            // ▸ 모든 채점을 API로 위임한다.
            //   자동 폴백 없이 API 하나만 쓰고, 통신 실패 시에는 false를 반환한다(=오답 처리).
            return await GradeViaApiAsync(item, studentAnswer);
        }

        private async Task<bool> GradeViaApiAsync(LevelTestWordItem item, string studentAnswer)
        {
            LevelTestApiClient.GradeWordResponse? result = await _apiClient.GradeWordAsync(
                item.WordId, item.Word, item.PrimaryMeaning, studentAnswer, item.AllowedMeanings);

            if (result == null)
            {
                // ▸ API 미배포/통신 실패 — 시험이 끊기지 않도록 오답으로 처리 (호출부에서 카운트)
                return false;
            }

            if (!result.Success)
            {
                return false;
            }

            // Only a full score of 100 counts; partial credit from the service is a wrong answer.
            return result.Score == 100;
        }

        /// <summary>
        /// 단어 묶음(10개) 채점 직후 다음 행동을 결정한다. (JUMP형, DB 미사용)
        /// 정답 9개 이상이면 한 레벨 위로, 6~8개면 같은 레벨에서 10개를 추가 출제하고, 5개 이하면 한 레벨 아래로 이동한다.
        /// ❗ 시험을 끝낼 수 있는 유일한 경로는 Confirm이며, 마지막 확정 레벨도 이 함수가 낸다.
        /// </summary>
        public Task<LevelTestWordBatchDecision> DecideWordBatchAsync(
            int currentLevel,
            int correctCount,
            int batchNo,
            LevelTestArrival arrival)
        {
            LevelTestWordBatchDecision decision = Decide(currentLevel, correctCount, batchNo, arrival);
            return Task.FromResult(decision);
        }

        /// <summary>단어 Jump 결정표 본체.</summary>
        private static LevelTestWordBatchDecision Decide(
            int currentLevel,
            int correctCount,
            int batchNo,
            LevelTestArrival arrival)
        {
            // The three bands 0-5, 6-8 and 9-10 split the score so exactly one of canPass,
            // unsettled and canFail holds for a 10-item batch.
            bool canPass = correctCount >= 9;      // 올라가는 기준: 9개 이상
            bool unsettled = correctCount >= 6 && correctCount <= 8;  // 6~8개 — 아직 판단할 수 없다
            bool canFail = correctCount <= 5;      // 내려가는 기준: 5개 이하
            // The second batch uses 7 instead of the 6-8 band, so a student who scored 6-8 twice
            // confirms on 7 or more and otherwise moves down.
            bool isSufficient = correctCount >= 7; // 추가 묶음 확정 기준: 7개 이상

            // Only the first batch at a level can move up or jump; on a second batch a level is
            // confirmed, falls to 1 or moves down, never up.
            if (batchNo == 1)
            {
                // ── 첫 묶음 ──
                // 천장에서 통과하면 더 올라갈 곳이 없으므로 시험이 끝난다.
                if (currentLevel == MaxLevel && canPass)
                {
                    return Confirm(MaxLevel, LevelTestConfirmReason.MaxLevelCeiling);
                }
                // 바닥에서 밀리면 더 내려갈 곳이 없으므로 1로 확정한다.
                if (currentLevel == MinLevel && canFail)
                {
                    return Confirm(MinLevel, LevelTestConfirmReason.MinLevelFloor);
                }
                // 아래에서 올라온 길인데 밀리면 올라오기 전 레벨로 확정한다.
                if (arrival == LevelTestArrival.FromLower && canFail)
                {
                    // Coming from below with a fail means the level under this one was passed, so
                    // that level is final; e.g. passed 4, failed 5 gives 4.
                    return Confirm(currentLevel - 1, LevelTestConfirmReason.ReturnedFromUpper);
                }
                // 위에서 내려와 통과했으므로, 밟고 선 레벨이 확정된다.
                if (arrival == LevelTestArrival.FromUpper && canPass)
                {
                    // Coming from above means the level above was failed, so passing here pins the
                    // result to this level.
                    return Confirm(currentLevel, LevelTestConfirmReason.PassedAfterDescent);
                }
                // 통과하면 한 레벨 위로 올라간다.
                if (canPass)
                {
                    return MoveUp(currentLevel + 1);
                }
                if (unsettled)
                {
                    // AddTen keeps the arrival direction so the second batch can still tell
                    // whether to confirm one level down or move down.
                    return AddTen(currentLevel, arrival);
                }
                return MoveDown(currentLevel - 1);
            }

            // ── 두 번째 묶음 ──
            // 추가 묶음에서 확정 기준을 통과하면 현재 레벨이 확정된다.
            if (isSufficient)
            {
                return Confirm(currentLevel, LevelTestConfirmReason.SecondBatchPass);
            }
            // 바닥에서는 확정 기준을 넘지 못해도 1로 확정한다 — 그 이하는 없다.
            if (currentLevel == MinLevel)
            {
                return Confirm(MinLevel, LevelTestConfirmReason.MinLevelSecondBatch);
            }
            // A second-batch miss after climbing confirms the level below, the same as a
            // first-batch fail after climbing.
            if (arrival == LevelTestArrival.FromLower)
            {
                return Confirm(currentLevel - 1, LevelTestConfirmReason.ReturnedFromUpper);
            }
            // Only reached when currentLevel is above 1 and the student arrived from above or at
            // the start, so the next level stays at least 1.
            return MoveDown(currentLevel - 1);
        }

        private static LevelTestWordBatchDecision MoveUp(int nextLevel)
        {
            // The arguments are next level, next batch number 1, and final level 0; climbing sets
            // FromLower so the next fail confirms the level below.
            return new LevelTestWordBatchDecision(
                LevelTestDecision.MoveUp, nextLevel, 1, 0, LevelTestArrival.FromLower);
        }

        private static LevelTestWordBatchDecision AddTen(int currentLevel, LevelTestArrival arrival)
        {
            // Batch number 2 sends the next call to Decide down the second-batch path.
            return new LevelTestWordBatchDecision(
                LevelTestDecision.AddTen, currentLevel, 2, 0, arrival);
        }

        private static LevelTestWordBatchDecision MoveDown(int nextLevel)
        {
            // Descending sets FromUpper so the next pass confirms that level instead of climbing
            // again.
            return new LevelTestWordBatchDecision(
                LevelTestDecision.MoveDown, nextLevel, 1, 0, LevelTestArrival.FromUpper);
        }

        private static LevelTestWordBatchDecision Confirm(int finalLevel, LevelTestConfirmReason reason)
        {
            // A Confirm carries NextLevel and NextBatchNo as 0 and resets arrival to Start;
            // callers read only FinalLevel.
            return new LevelTestWordBatchDecision(
                LevelTestDecision.Confirm, 0, 0, finalLevel, LevelTestArrival.Start, reason);
        }

        /// <summary>
        /// 남은 문제를 더 풀어도 묶음 결정이 바뀌지 않을 만큼 확실한지 (조기 종료 판정).
        /// 남은 문제 수는 BatchSize(10) - answeredCount이다.
        /// 1묶음: 결과가 5개 이하 / 9개 이상 / 6~8개 중 한 구간으로 확정되면 멈춘다.
        /// 2묶음: 7개 이상 도달이 확정되거나 도달이 불가능해지면 멈춘다.
        /// </summary>
        public static bool IsBatchOutcomeDetermined(int correctCount, int answeredCount, int batchNo)
        {
            // This assumes a 10-item batch; if answeredCount goes above BatchSize, remaining turns
            // negative and maxCorrect falls below correctCount.
            int remaining = BatchSize - answeredCount;
            int maxCorrect = correctCount + remaining; // 남은 문제를 전부 맞혔을 때 정답 수
            int minCorrect = correctCount;              // 남은 문제를 전부 틀렸을 때 정답 수

            // ▸ 첫 묶음은 9 이상(위로)/6~8(추가)/5 이하(아래로)의 구간 판정이다.
            if (batchNo == 1)
            {
                if (maxCorrect <= 5)
                {
                    return true; // 전부 5개 이하 — 이동
                }
                if (minCorrect >= 9)
                {
                    return true; // 전부 9개 이상 — 통과
                }
                // Example: 6 correct after 8 answered gives min 6 and max 8, so the batch ends as
                // AddTen with 2 items unasked.
                if (minCorrect >= 6 && maxCorrect <= 8)
                {
                    return true; // 전부 6~8 — 추가 출제로 고정
                }
                return false;
            }

            // ▸ 두 번째 묶음은 7 이상(확정)/그 밖(이동)의 판정이다.
            if (maxCorrect <= 6)
            {
                return true; // 전부 6개 이하 — 이동으로 고정
            }
            if (minCorrect >= 7)
            {
                return true; // 전부 7개 이상 — 확정으로 고정
            }
            return false;
        }

        /// <summary>
        /// 단어 최종 레벨과 문법 학습 기간을 문법 시작 밴드(1~4)로 매핑한다.
        /// 중등 이상은 진도 추정 밴드를 3~4로 제한한다.
        /// 문법 '없음'은 단어 밴드보다 한 밴드 낮게 시작한다.
        /// 그 밖에는 단어 밴드와 진도 밴드 중 큰 값을 쓰되 단어 밴드 +1을 넘지 않는다.
        /// </summary>
        public static int MapGrammarStartBand(int wordFinalLevel, string grade, string grammarPeriod)
        {
            // Levels pair into bands as (level+1)/2: levels 1-2 become band 1 and 9-10 become band
            // 5. Band 5 is above GrammarTopBand and is clamped by callers.
            int wordBand = (Math.Clamp(wordFinalLevel, MinLevel, MaxLevel) + 1) / 2;

            if (IsMiddleSchool(grade))
            {
                // Middle school and above skips the "없음" and word-band cap rules; the estimate is
                // only clamped to 3..4.
                return Math.Clamp(EstimateProgressBand(grade, grammarPeriod, wordBand), GrammarMiddleStartBand, GrammarTopBand);
            }

            if (string.IsNullOrEmpty(grammarPeriod) || grammarPeriod == "없음")
            {
                // GrammarFloorBandMiddle - 1 equals 1, the elementary floor. Example: word level 3
                // gives band 2, then starts at band 1.
                return Math.Clamp(wordBand - 1, GrammarFloorBandMiddle - 1, GrammarTopBand);
            }

            int progressBand = EstimateProgressBand(grade, grammarPeriod, wordBand);
            // The progress estimate can raise the start by at most one band over the word band.
            // Example: word band 2 and progress 5 give 3.
            int adjusted = Math.Min(Math.Max(wordBand, progressBand), wordBand + 1);
            return Math.Clamp(adjusted, GrammarFloorBandElementary, GrammarTopBand);
        }

        /// <summary>학년·문법 학습 기간 + 단어 밴드로 문법 진도를 추정한다.</summary>
        private static int EstimateProgressBand(string grade, string grammarPeriod, int wordBand)
        {
            if (string.IsNullOrEmpty(grammarPeriod) || grammarPeriod == "없음")
            {
                // This branch runs only for middle-school callers, because MapGrammarStartBand
                // returns earlier for "없음" otherwise.
                return Math.Max(GrammarFloorBandElementary, wordBand - 1);
            }

            // ❗ 표에 없는 학년·기간이면 wordBand로 폴백해 단어 진도에 맡긴다
            string resolvedGrade = SchoolGrade.LevelTestBandOf(grade);
            // Results can reach 5, above GrammarTopBand; both callers clamp the value to 4.
            int progress = resolvedGrade switch
            {
                "초등 1~2학년" => grammarPeriod switch
                {
                    "1년" => 1,
                    "2년" => 2,
                    "3년 이상" => 3,
                    _ => wordBand
                },
                "초등 3~4학년" => grammarPeriod switch
                {
                    "1년" => 1,
                    "2년" => 3,
                    "3년 이상" => 4,
                    _ => wordBand
                },
                "초등 5~6학년" => grammarPeriod switch
                {
                    "1년" => 2,
                    "2년" => 4,
                    "3년 이상" => 5,
                    _ => wordBand
                },
                "중1" => grammarPeriod switch
                {
                    "1년" => 2,
                    "2년" => 4,
                    "3년 이상" => 5,
                    _ => wordBand
                },
                "중2" => grammarPeriod switch
                {
                    "1년" => 4,
                    "2년" => 5,
                    "3년 이상" => 5,
                    _ => wordBand
                },
                // ▸ 중3 이상은 기간과 무관하게 5다.
                "중3 이상" => 5,
                _ => wordBand
            };

            return progress;
        }

        /// <summary>문법 경로 분기에 쓰는 중등 이상 여부를 돌려준다.</summary>
        private static bool IsMiddleSchool(string grade)
        {
            return SchoolGrade.IsMiddleOrAbove(grade);
        }

        /// <summary>이 경로의 하한 밴드 — 초등은 1, 중등 이상은 2.</summary>
        public static int GrammarFloorBand(string grade)
        {
            return IsMiddleSchool(grade) ? GrammarFloorBandMiddle : GrammarFloorBandElementary;
        }

        /// <summary>밴드의 낮은 칸 레벨(밴드 번호×2−1).</summary>
        public static int BandEntrance(int band)
        {
            return (band * 2) - 1;
        }

        /// <summary>
        /// 지정한 레벨·배치의 문법 문항을 DB에서 가져온다.
        /// </summary>
        public async Task<List<LevelTestGrammarItem>> LoadGrammarBatchAsync(int level, int batchNo)
        {
            return await _contentDb.GetLevelTestGrammarByLevelAndBatchAsync(level, batchNo);
        }

        /// <summary>
        /// 문법 문항 채점 (API 채점, 만점일 때만 정답).
        /// </summary>
        public async Task<bool> GradeGrammarAnswerAsync(LevelTestGrammarItem item, string studentAnswer)
        {
            // Grammar checks for whitespace instead of Korean normalization, and the trimmed
            // answer is what gets sent for grading.
            if (string.IsNullOrWhiteSpace(studentAnswer))
            {
                return false;
            }

            // ▸ 모든 채점을 API로 위임한다.
            //   자동 폴백 없이 API 하나만 쓰고, 통신 실패 시에는 false를 반환한다(=오답 처리).
            return await GradeGrammarViaApiAsync(item, studentAnswer.Trim());
        }

        private async Task<bool> GradeGrammarViaApiAsync(LevelTestGrammarItem item, string studentAnswer)
        {
            LevelTestApiClient.GradeGrammarResponse? result = await _apiClient.GradeGrammarAsync(
                item.GrammarId,
                item.QuestionType,
                item.Direction,
                item.QuestionText,
                item.PrimaryAnswer,
                studentAnswer,
                item.AllowedAnswers);

            if (result == null)
            {
                // ▸ API 미배포/통신 실패 — 시험이 끊기지 않도록 오답으로 처리 (호출부에서 카운트)
                return false;
            }

            if (!result.Success)
            {
                return false;
            }

            return result.Score == 100;
        }

        /// <summary>
        /// 문법 문항 채점 직후 다음 행동을 결정한다. (DB 미사용 — 상태는 전부 호출부 메모리)
        ///  - 정답 18개 이상이면 정복: 최상위 밴드면 종료, 위에서 내려온 길이면 한 밴드 위로 확정, 그 밖에는 한 밴드 위로 이동한다.
        ///  - 오답 3개 이상이거나 문항을 다 풀고도 정복하지 못하면 미달: 아래에서 올라온 길이면 현재 밴드로 확정,
        ///    하한 밴드면 하한으로 확정, 그 밖에는 한 밴드 아래로 이동한다.
        ///  - 어느 쪽도 정해지지 않았으면 다음 문항을 계속 낸다.
        /// ❗ 시험을 끝낼 수 있는 유일한 경로는 Confirm이며, 마지막 확정 레벨도 이 함수가 낸다.
        /// isSetExhausted: 출제할 문항이 한 개도 남지 않은 상태.
        /// </summary>
        public Task<LevelTestGrammarBandDecision> DecideGrammarBandAsync(
            int currentBand,
            int correctCount,
            int wrongCount,
            bool isSetExhausted,
            LevelTestArrival arrival,
            int floorBand)
        {
            LevelTestGrammarBandDecision decision = DecideBand(
                currentBand, correctCount, wrongCount, isSetExhausted, arrival, floorBand);
            return Task.FromResult(decision);
        }

        /// <summary>문법 밴드 Jump 결정표 본체.</summary>
        private static LevelTestGrammarBandDecision DecideBand(
            int currentBand,
            int correctCount,
            int wrongCount,
            bool isSetExhausted,
            LevelTestArrival arrival,
            int floorBand)
        {
            // ▸ 정복(정답 18개)과 미달(오답 3개)이 겹치면 정복을 우선한다. 문항을 다 풀었으면 항상 분류한다.
            bool canMaster = correctCount >= GrammarMasterCorrect;
            // The fail threshold of 3 wrong out of 20 means 18 can no longer be reached, since 20
            // - 3 = 17. So a fail by wrong count never conflicts with mastery within one band.
            bool canFail = wrongCount >= GrammarFailWrong;
            if (!canMaster && !canFail)
            {
                if (!isSetExhausted)
                {
                    return ContinueBand();   // 아직 어느 쪽도 확정되지 않았으니 다음 문항
                }
                // An exhausted set with fewer than 18 correct and fewer than 3 wrong, such as a
                // short set, counts as a fail, so the test cannot stall.
                canFail = true;  // 문항을 다 풀었는데 정복하지 못함 — 미달
            }

            if (canMaster)
            {
                if (currentBand >= GrammarTopBand)
                {
                    // ▸ 최상위 밴드는 더 올라갈 곳이 없으므로 정복으로 종료한다.
                    return ConfirmBand(BandEntrance(GrammarMasteredTopBand), LevelTestGrammarConfirmReason.TopBandMastered);
                }
                if (arrival == LevelTestArrival.FromUpper)
                {
                    // ▸ 위에서 내려와 정복했으면 한 밴드 위로 확정한다.
                    return ConfirmBand(BandEntrance(currentBand + 1), LevelTestGrammarConfirmReason.MasteredAfterDescent);
                }
                return MoveUpBand(currentBand + 1);
            }

            // ▸ 미달
            if (arrival == LevelTestArrival.FromLower)
            {
                // ▸ 아래에서 올라와 미달이면 현재 밴드로 확정한다.
                return ConfirmBand(BandEntrance(currentBand), LevelTestGrammarConfirmReason.FailedAfterAscent);
            }
            // floorBand comes from the caller, normally from GrammarFloorBand, so middle school
            // never goes below band 2.
            if (currentBand <= floorBand)
            {
                // ▸ 하한 밴드까지 막히면 더 내려가지 않는다.
                return ConfirmBand(BandEntrance(floorBand), LevelTestGrammarConfirmReason.FloorNotMastered);
            }
            return MoveDownBand(currentBand - 1);
        }

        private static LevelTestGrammarBandDecision ContinueBand()
        {
            // The arguments are progress, next band, final level, arrival and reason. Continue
            // keeps the band, so the caller keeps serving items.
            return new LevelTestGrammarBandDecision(
                LevelTestGrammarProgress.Continue, 0, 0, LevelTestArrival.Start, LevelTestGrammarConfirmReason.None);
        }

        private static LevelTestGrammarBandDecision MoveUpBand(int nextBand)
        {
            return new LevelTestGrammarBandDecision(
                LevelTestGrammarProgress.MoveUp, nextBand, 0, LevelTestArrival.FromLower, LevelTestGrammarConfirmReason.None);
        }

        private static LevelTestGrammarBandDecision MoveDownBand(int nextBand)
        {
            return new LevelTestGrammarBandDecision(
                LevelTestGrammarProgress.MoveDown, nextBand, 0, LevelTestArrival.FromUpper, LevelTestGrammarConfirmReason.None);
        }

        private static LevelTestGrammarBandDecision ConfirmBand(int finalLevel, LevelTestGrammarConfirmReason reason)
        {
            return new LevelTestGrammarBandDecision(
                LevelTestGrammarProgress.Confirm, 0, finalLevel, LevelTestArrival.Start, reason);
        }

        /// <summary>
        /// 독해 중심 밴드를 결정한다. 문법 최종 밴드를 기준으로 하되,
        /// 단어 밴드가 문법 밴드보다 2 이상 높으면 중심을 한 밴드 올린다.
        /// </summary>
        public static int ResolveReadingCenterBand(int grammarFinalLevel, int wordFinalLevel)
        {
            // The grammar band is capped at 4, so a level-9 top-band result maps to 4 here; the
            // word band can still reach 5.
            int grammarFinalBand = Math.Clamp((Math.Clamp(grammarFinalLevel, MinLevel, MaxLevel) + 1) / 2, 1, GrammarTopBand);
            int wordBand = (Math.Clamp(wordFinalLevel, MinLevel, MaxLevel) + 1) / 2;
            // Example: word level 10 (band 5) with grammar level 5 (band 3) gives a gap of 2, so
            // the center becomes band 4.
            return Math.Clamp(wordBand - grammarFinalBand >= ReadingWordFarGap ? grammarFinalBand + 1 : grammarFinalBand,
                GrammarFloorBandElementary, GrammarTopBand);
        }

        /// <summary>
        /// 중심 밴드 4문항, 중심-1·중심+1 밴드 각 3문항으로 총 10문항 계획을 만든다.
        /// 중심이 밴드 끝이라 한쪽 밴드가 없으면 중심을 7문항으로 채워 총 10문항을 유지한다.
        /// </summary>
        public async Task<List<LevelTestReadingPlanItem>> LoadReadingPlanAsync(int centerBand)
        {
            int belowBand = centerBand - 1;
            int aboveBand = centerBand + 1;
            bool hasBelow = belowBand >= ReadingFloorBand;
            bool hasAbove = aboveBand <= ReadingTopBand;
            // At band 1 or band 4 one side is missing, so the center takes 7 and the total stays 3
            // + 7 = 10.
            int centerCount = (hasBelow && hasAbove) ? ReadingCenterCount : ReadingFullSetCount;

            List<LevelTestReadingPlanItem> plan = new();
            if (hasBelow)
            {
                // The plan stays in order below, center, above. Tiers may return fewer items than
                // asked, so the plan can hold fewer than 10.
                plan.AddRange(await LoadReadingTierAsync(belowBand, ReadingSideCount, LevelTestReadingTier.Below));
            }
            plan.AddRange(await LoadReadingTierAsync(centerBand, centerCount, LevelTestReadingTier.Center));
            if (hasAbove)
            {
                plan.AddRange(await LoadReadingTierAsync(aboveBand, ReadingSideCount, LevelTestReadingTier.Above));
            }

            return plan;
        }

        private async Task<List<LevelTestReadingPlanItem>> LoadReadingTierAsync(int band, int count, LevelTestReadingTier tier)
        {
            // Every band reads only its entrance level, the odd level, so the even levels are
            // never drawn for reading.
            int level = BandEntrance(band);
            List<LevelTestReadingItem> items = await _contentDb.GetLevelTestReadingByLevelAsync(level, count);

            List<LevelTestReadingPlanItem> planned = new();
            foreach (LevelTestReadingItem item in items)
            {
                planned.Add(new LevelTestReadingPlanItem(item, level, tier));
            }

            return planned;
        }

        /// <summary>
        /// 독해 문장 채점 (API 채점, 75점 이상이면 정답).
        /// </summary>
        public async Task<bool> GradeReadingAnswerAsync(LevelTestReadingItem item, string studentAnswer)
        {
            if (AnswerNormalizer.NormalizeKorean(studentAnswer).Length == 0)
            {
                return false;
            }

            // ▸ 모든 독해 채점을 API로 위임한다.
            //   자동 폴백 없이 API 하나만 쓰고, 통신 실패 시에는 false를 반환한다(=오답 처리).
            return await GradeReadingViaApiAsync(item, studentAnswer);
        }

        private async Task<bool> GradeReadingViaApiAsync(LevelTestReadingItem item, string studentAnswer)
        {
            LevelTestApiClient.GradeReadingResponse? result = await _apiClient.GradeReadingAsync(
                item.ReadingId,
                item.Sentence,
                item.PrimaryTranslation,
                studentAnswer);

            if (result == null)
            {
                // ▸ API 미배포/통신 실패 — 시험이 끊기지 않도록 오답으로 처리 (호출부에서 카운트)
                return false;
            }

            if (!result.Success)
            {
                return false;
            }

            // Reading accepts 75 or more, unlike the exact 100 for words and grammar, because
            // sentence translations are graded on a scale.
            return result.Score >= 75;
        }

        /// <summary>
        /// 독해 중심 밴드(1~4)의 기준 레벨. 밴드의 낮은 칸 레벨을 쓴다.
        /// </summary>
        public static int ReadingCenterLevel(int centerBand)
        {
            return BandEntrance(centerBand);
        }
    }
}
