using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.WPF.Academy.Services.Learning.Sessions
{
    /// <summary>
    /// Reads unit metadata and items from the content database and per-student progress from the
    /// data database.
    /// </summary>
    public class GrammarSessionService
    {
        private readonly ContentDatabaseService _contentDb;
        private readonly DataDatabaseService    _dataDb;

        public GrammarSessionService(ContentDatabaseService contentDb, DataDatabaseService dataDb)
        {
            _contentDb = contentDb;
            _dataDb    = dataDb;
        }

        // -------------------------------------------------------------------------
        // 현재 단원 조회
        // -------------------------------------------------------------------------

        public async Task<int> GetCurrentUnitIdAsync(int studentId)
        {
            return await _dataDb.GetGrammarCurrentUnitIdAsync(studentId);
        }

        // -------------------------------------------------------------------------
        // 핵심 문법 시작 전 준비 체크 (섹션 6-3)
        // -------------------------------------------------------------------------

        /// <summary>영상 열 중 하나 이상 파일명 있으면 true (섹션 3-3)</summary>
        public async Task<bool> HasVideoAsync(int unitId)
        {
            var unit = await _contentDb.GetGrammarUnitByIdAsync(unitId);
            // An unknown unit id reports no video instead of throwing.
            return unit?.HasAnyVideo ?? false;
        }

        /// <summary>해당 단원에 설명 문장이 있으면 true (섹션 3-3)</summary>
        public async Task<bool> HasExplAsync(int unitId)
        {
            var sentences = await _contentDb.GetExplSentencesAsync(unitId);
            // Only the count is checked, so one explanation sentence is enough to return true.
            return sentences.Count > 0;
        }

        // -------------------------------------------------------------------------
        // 시험 보기 문제 로드 — 다양성 추출 (섹션 6-5)
        // -------------------------------------------------------------------------

        /// <summary>
        /// 단원 태그 목록 기준으로 그룹을 확인하고,
        /// 그룹별로 랜덤 추출하여 questionCount 개를 반환합니다.
        /// 그룹이 부족하면 가능한 만큼만 반환합니다.
        /// </summary>
        public async Task<List<GrammarItem>> LoadExamItemsAsync(int unitId, int questionCount)
        {
            var result = new List<GrammarItem>();

            var unit = await _contentDb.GetGrammarUnitByIdAsync(unitId);
            if (unit == null) return result;

            var tagCodes = unit.GetTagCodes();
            if (tagCodes.Count == 0) return result;

            var groups = await _contentDb.GetGroupsByTagsAsync(tagCodes);
            if (groups.Count == 0) return result;

            var groupCount  = groups.Count;
            // Spreads questionCount over the groups, and the first `remainder` groups get one
            // extra. For example, 10 questions over 3 groups gives 4, 3, 3. With 2 questions over
            // 3 groups the third group gets 0 and is skipped.
            var baseCount   = questionCount / groupCount;
            var remainder   = questionCount % groupCount;

            var rnd = new Random();

            for (int i = 0; i < groups.Count; i++)
            {
                var pickCount = baseCount + (i < remainder ? 1 : 0);
                if (pickCount == 0) continue;

                // A group with fewer items than pickCount gives what it has, and no other group
                // makes up the shortfall. The result can be shorter than questionCount.
                var items = await _contentDb.GetItemsByGroupAsync(groups[i].GroupNo);
                if (items.Count == 0) continue;

                // 랜덤 셔플 후 pickCount 개 추출
                var picked = items.OrderBy(_ => rnd.Next()).Take(pickCount);
                // Each item gets one random sort key, so this shuffles the items before Take picks
                // the first pickCount.
                result.AddRange(picked);
            }

            return result;
        }

        // -------------------------------------------------------------------------
        // 처음부터 복습 문제 로드 — 다양화 추출 (섹션 6-6)
        // -------------------------------------------------------------------------

        /// <summary>
        /// 복습 대상 태그 중 앞에서부터 최대 5개를 선정하고
        /// 숙달도에 따른 난이도 비율로 10문제를 추출해 섞어서 반환합니다.
        /// </summary>
        public async Task<List<GrammarReviewItem>> LoadReviewItemsAsync(int studentId, int currentUnitNo)
        {
            var dueTags = await _dataDb.GetReviewDueTagsAsync(studentId, currentUnitNo);
            if (dueTags.Count == 0)
                return new List<GrammarReviewItem>();

            // 앞에서 5개 선정 (5개 미만이면 전체)
            var selectedTags = dueTags.Take(5).ToList();

            // 태그 수에 따른 문항 수 분배 (합계=10)
            var questionCounts = GetQuestionCountPerTag(selectedTags.Count);

            var result = new List<GrammarReviewItem>();
            var rnd    = new Random();

            for (int i = 0; i < selectedTags.Count; i++)
            {
                var tag        = selectedTags[i];
                var tagCount   = questionCounts[i];
                // questionCounts has exactly selectedTags.Count entries, because Take(5) caps the
                // count at 5 and an empty list already returned.
                var (easy, medium, hard) = GetDifficultyDistribution(tag.Mastery, tagCount);

                var items = new List<GrammarReviewItem>();

                // Each difficulty is queried only when its share is non-zero. If the content holds
                // fewer items than asked, the total falls below 10 with no top-up.
                if (easy > 0)
                    items.AddRange(await _contentDb.GetReviewItemsByTagAndDifficultyAsync(tag.TagCode, 1, easy));
                if (medium > 0)
                    items.AddRange(await _contentDb.GetReviewItemsByTagAndDifficultyAsync(tag.TagCode, 2, medium));
                if (hard > 0)
                    items.AddRange(await _contentDb.GetReviewItemsByTagAndDifficultyAsync(tag.TagCode, 3, hard));

                result.AddRange(items);
            }

            // 전체 셔플
            return result.OrderBy(_ => rnd.Next()).ToList();
        }

        // 태그 수별 문항 수 분배
        private static List<int> GetQuestionCountPerTag(int tagCount)
        {
            // Every row sums to 10. The default row is meant for 5 tags, since callers pass 1 to
            // 5.
            return tagCount switch
            {
                1 => new() { 10 },
                2 => new() { 5, 5 },
                3 => new() { 4, 3, 3 },
                4 => new() { 3, 3, 2, 2 },
                _ => new() { 2, 2, 2, 2, 2 }
            };
        }

        // -------------------------------------------------------------------------
        // 태그 통과 판정
        // -------------------------------------------------------------------------

        /// <summary>정답률 ≥ 85% 이면 true</summary>
        public bool JudgeTagSuccess(int correct, int total)
        {
            // Without this guard, correct > 0 with total 0 would divide to Infinity and pass.
            if (total == 0) return false;
            // 17/20 = 0.85 passes and 16/20 = 0.80 fails.
            return (double)correct / total >= 0.85;
        }

        // -------------------------------------------------------------------------
        // 숙달도 기반 문항 수 비율
        // -------------------------------------------------------------------------

        /// <summary>
        /// 숙달도에 따른 (쉬운수, 보통수, 어려운수) 반환
        /// 1(미흡):60:40:0, 2(양호):20:50:30, 3(우수):0:20:80, 4(완벽):0:0:100, 그 외(미평가):40:40:20
        /// </summary>
        public (int easy, int medium, int hard) GetDifficultyDistribution(int mastery, int totalCount)
        {
            // Any mastery outside 1 to 4, including 0, falls to the 40:40:20 split.
            return mastery switch
            {
                1 => DistributeByRatio(totalCount, 0.6, 0.4, 0.0),
                2 => DistributeByRatio(totalCount, 0.2, 0.5, 0.3),
                3 => DistributeByRatio(totalCount, 0.0, 0.2, 0.8),
                4 => DistributeByRatio(totalCount, 0.0, 0.0, 1.0),
                _ => DistributeByRatio(totalCount, 0.4, 0.4, 0.2)
            };
        }

        private static (int easy, int medium, int hard) DistributeByRatio(
            int total, double easyRatio, double medRatio, double hardRatio)
        {
            // Math.Round uses banker's rounding by default. For total 3 at 0.2/0.5/0.3 this gives
            // easy 1 (0.6), medium 2 (1.5 rounds to even), hard 0.
            var easy   = (int)Math.Round(total * easyRatio);
            var medium = (int)Math.Round(total * medRatio);
            // hard takes whatever rounding leaves, so the three counts always sum to total.
            var hard   = total - easy - medium;

            if (hard < 0)
            {
                // If rounding pushed easy + medium past total, medium gives back the excess so
                // hard is never negative.
                medium += hard;
                hard    = 0;
            }

            return (easy, medium, hard);
        }

        // -------------------------------------------------------------------------
        // 복습 간격
        // -------------------------------------------------------------------------

        /// <summary>
        /// weekly 수강 횟수 기준으로 숙달도별 복습 간격(회) 반환
        /// 1: weekly회 / 2: 2×weekly회 / 3: 4×weekly회 / 그 외: 8×weekly회
        /// </summary>
        public async Task<int> GetGrammarReviewIntervalAsync(int mastery)
        {
            // The interval counts classes, not days. For example, weekly 3 with mastery 2 gives 6,
            // and mastery 0 or 5 gives 24.
            var weekly = await _dataDb.GetWeeklyClassCountAsync();

            return mastery switch
            {
                1 => weekly,
                2 => weekly * 2,
                3 => weekly * 4,
                _ => weekly * 8
            };
        }
    }
}
