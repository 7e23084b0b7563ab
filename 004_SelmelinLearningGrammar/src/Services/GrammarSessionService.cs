/*
 * Builds the question sets for grammar exams and reviews, and holds the scoring, pass, mastery and
 * review-interval rules used around them. Exam loading reads the unit's tags and their groups. It
 * splits the requested count across the groups with SplitEvenly and draws random items from each
 * group. Review loading takes up to five due tags from the student data and sets a count per tag.
 * It splits each count into difficulty levels 1–3 by the tag's mastery, then shuffles the whole
 * list. The static helpers need no database, while the instance methods read through the two
 * services passed to the constructor.
 */
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Models.Mastery;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Grammar.Services;

public class GrammarSessionService
{
    private readonly ContentDatabaseService _contentDb;
    private readonly DataDatabaseService _dataDb;

    /// <summary>
    /// Upper bound applied by NextMastery; values 1–4 match the explicit cases in
    /// GetDifficultyDistribution and ReviewInterval.
    /// </summary>
    public const int MaxMastery = 4;

    public GrammarSessionService(ContentDatabaseService contentDb, DataDatabaseService dataDb)
    {
        _contentDb = contentDb;
        _dataDb = dataDb;
    }

    public async Task<int> GetCurrentUnitIdAsync(int studentId)
    {
        return await _dataDb.GetGrammarCurrentUnitIdAsync(studentId);
    }

    public async Task<bool> HasVideoAsync(int unitId)
    {
        var unit = await _contentDb.GetGrammarUnitByIdAsync(unitId);
        // A unit that is not found counts as having no video.
        return unit?.HasAnyVideo ?? false;
    }

    public async Task<bool> HasExplAsync(int unitId)
    {
        var sentences = await _contentDb.GetExplSentencesAsync(unitId);
        return sentences.Count > 0;
    }

    // ===== 試験セッション =====

    /// <summary>
    /// 試験問題を取得する。
    /// 例: 10問、3タグ → 4+3+3。
    /// </summary>
    public async Task<List<GrammarItem>> LoadExamItemsAsync(int unitId, int questionCount)
    {
        var result = new List<GrammarItem>();

        var unit = await _contentDb.GetGrammarUnitByIdAsync(unitId);
        if (unit == null) return result;

        var tagCodes = unit.GetTagCodes();
        // A missing unit, no tags or no groups all give an empty list, never null.
        if (tagCodes.Count == 0) return result;

        var groups = await _contentDb.GetGroupsByTagsAsync(tagCodes);
        if (groups.Count == 0) return result;

        // グループ = タグに対応するため、問題数もグループ数に合わせて割る。
        var pickCounts = SplitEvenly(questionCount, groups.Count);
        var random = new Random();

        for (int i = 0; i < groups.Count; i++)
        {
            int pickCount = pickCounts[i];
            // More groups than questions leaves some shares at zero, and those groups are skipped.
            if (pickCount == 0) continue;

            var items = await _contentDb.GetItemsByGroupAsync(groups[i].GroupNo);
            // A group with fewer items than its share adds fewer, and the shortfall is not moved
            // to other groups, so the result can be shorter than questionCount.
            if (items.Count == 0) continue;

            // Ordering by random keys shuffles the group, then Take keeps only its share.
            result.AddRange(items.OrderBy(_ => random.Next()).Take(pickCount));
        }

        return result;
    }

    // ===== 復習セッション =====

    /// <summary>
    /// 復習問題を取得する。
    /// 例: 10問、4タグ → 3+3+2+2。
    /// </summary>
    public async Task<List<GrammarReviewItem>> LoadReviewItemsAsync(int studentId, int currentUnitNo)
    {
        var deadlineTags = await _dataDb.GetReviewDueTagsAsync(studentId, currentUnitNo);
        if (deadlineTags.Count == 0)
        {
            return new List<GrammarReviewItem>();
        }

        // Tags are kept in the order the data service returns them, and five is the largest case
        // GetQuestionCountPerTag handles.
        var selectedTags = deadlineTags.Take(5).ToList();
        var questionCounts = GetQuestionCountPerTag(selectedTags.Count);
        var result = new List<GrammarReviewItem>();
        var random = new Random();

        for (int i = 0; i < selectedTags.Count; i++)
        {
            var tag = selectedTags[i];
            int questionCount = questionCounts[i];
            // Example: mastery 2 with 5 questions gives easy 1, medium 2 (2.5 rounds to even) and
            // hard 2.
            var (easyCount, mediumCount, hardCount) = GetDifficultyDistribution(tag.Mastery, questionCount);

            var items = new List<GrammarReviewItem>();

            if (easyCount > 0)
            {
                items.AddRange(await _contentDb.GetReviewItemsByTagAndDifficultyAsync(tag.TagCode, 1, easyCount));
            }

            if (mediumCount > 0)
            {
                items.AddRange(await _contentDb.GetReviewItemsByTagAndDifficultyAsync(tag.TagCode, 2, mediumCount));
            }

            if (hardCount > 0)
            {
                items.AddRange(await _contentDb.GetReviewItemsByTagAndDifficultyAsync(tag.TagCode, 3, hardCount));
            }

            result.AddRange(items);
        }

        // The final shuffle mixes items from different tags instead of leaving them in tag blocks.
        return result.OrderBy(_ => random.Next()).ToList();
    }

    // ===== 出題配分 =====

    public static IReadOnlyList<int> SplitEvenly(int questionCount, int groupCount)
    {
        // Zero or negative input gives all zeros sized to groupCount, or an empty array when
        // groupCount is negative.
        if (groupCount <= 0 || questionCount <= 0)
        {
            return new int[Math.Max(groupCount, 0)];
        }

        int baseCount = questionCount / groupCount;
        int remainder = questionCount % groupCount;
        var counts = new int[groupCount];

        for (int i = 0; i < groupCount; i++)
        {
            // The first remainder groups get one extra, so 10 over 3 gives base 3, remainder 1,
            // and counts 4, 3, 3.
            counts[i] = baseCount + (i < remainder ? 1 : 0);
        }

        return counts;
    }

    public static IReadOnlyList<int> QuestionCountPerTag(int tagCount)
    {
        return GetQuestionCountPerTag(tagCount);
    }

    private static List<int> GetQuestionCountPerTag(int tagCount)
    {
        // Every case sums to 10, and any count other than 1–4 falls to five slots of 2.
        return tagCount switch
        {
            1 => new List<int> { 10 },
            2 => new List<int> { 5, 5 },
            3 => new List<int> { 4, 3, 3 },
            4 => new List<int> { 3, 3, 2, 2 },
            _ => new List<int> { 2, 2, 2, 2, 2 }
        };
    }

    // ===== 合格判定 =====

    /// <summary>
    /// タグ内正答率85%以上なら合格。
    /// </summary>
    public bool JudgeTagSuccess(int correct, int total)
    {
        if (total == 0) return false;
        // 17 of 20 is exactly 0.85 and passes, while 16 of 20 fails.
        double rate = (double)correct / total;
        return rate >= 0.85;
    }

    /// <summary>
    /// 復習問題を mastery ごとにどう配分するか決める。
    /// </summary>
    public (int easyCount, int mediumCount, int hardCount) GetDifficultyDistribution(int mastery, int totalCount)
    {
        // Mastery outside 1–4, such as 0, uses the 40/40/20 mix.
        return mastery switch
        {
            1 => DistributeByRatio(totalCount, easyRatio: 0.6, medRatio: 0.4, hardRatio: 0.0),
            2 => DistributeByRatio(totalCount, easyRatio: 0.2, medRatio: 0.5, hardRatio: 0.3),
            3 => DistributeByRatio(totalCount, easyRatio: 0.0, medRatio: 0.2, hardRatio: 0.8),
            4 => DistributeByRatio(totalCount, easyRatio: 0.0, medRatio: 0.0, hardRatio: 1.0),
            _ => DistributeByRatio(totalCount, easyRatio: 0.4, medRatio: 0.4, hardRatio: 0.2)
        };
    }

    private static (int, int, int) DistributeByRatio(int total, double easyRatio, double medRatio, double hardRatio)
    {
        // Math.Round here rounds halves to even, and hard takes what is left so the three counts
        // sum to total, e.g. total 3 at 0.6/0.4 gives 2, 1, 0.
        int easy = (int)Math.Round(total * easyRatio);
        int medium = (int)Math.Round(total * medRatio);
        int hard = total - easy - medium;

        // If easy and medium round past total, medium gives back the excess so hard is not
        // negative.
        if (hard < 0)
        {
            medium += hard;
            hard = 0;
        }

        return (easy, medium, hard);
    }

    // ===== 復習間隔テーブル =====

    /// <summary>
    /// 合格後に何回見送ったら再出題するかを決める。
    /// </summary>
    public async Task<int> GetGrammarReviewIntervalAsync(int mastery)
    {
        // The review interval is measured in classes, so it scales with how many classes run each
        // week.
        var weeklyCount = await _dataDb.GetWeeklyClassCountAsync();
        return ReviewInterval(mastery, weeklyCount);
    }

    public static int ReviewInterval(int mastery, int weeklyClassCount)
    {
        // With 3 classes a week, mastery 1 gives 3, 2 gives 6, 3 gives 12, and 4 or any other
        // value gives 24.
        return mastery switch
        {
            1 => weeklyClassCount,
            2 => weeklyClassCount * 2,
            3 => weeklyClassCount * 4,
            _ => weeklyClassCount * 8
        };
    }

    // ===== mastery 更新 =====

    public static int NextMastery(int oldMastery, bool success)
    {
        // A failure keeps mastery as it is and does not lower it.
        if (!success) return oldMastery;
        return Math.Min(oldMastery + 1, MaxMastery);
    }

    // ===== スコア計算 =====

    public static (
        int FirstPercent,
        int TotalPercent,
        int TotalCorrect) CalcScores(int total, int firstCorrect, int retestCorrect)
    {
        if (total <= 0)
            return (0, 0, 0);

        int totalCorrect = firstCorrect + retestCorrect;
        // The cap keeps TotalPercent at 100 or below, but firstCorrect itself is not capped.
        totalCorrect = Math.Min(totalCorrect, total);

        // Halves round up here, so 1 of 8 (12.5) becomes 13.
        int firstPercent = (int)Math.Round(
            firstCorrect * 100.0 / total, MidpointRounding.AwayFromZero);
        int totalPercent = (int)Math.Round(
            totalCorrect * 100.0 / total, MidpointRounding.AwayFromZero);

        return (firstPercent, totalPercent, totalCorrect);
    }
}
