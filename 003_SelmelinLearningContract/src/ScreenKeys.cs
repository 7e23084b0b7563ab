/*
 * Collects the mod strings passed to Runner.ScreenOpen as constants, so a mistyped key fails to
 * compile. All lists every one of them for a test that compares it with ScreenMap. Many values
 * equal those in LearningModules but are declared separately here.
 */
namespace Selmelin.Learning.Contract;

/// <summary>
/// Runner.ScreenOpen 의 mod 값의 정적 단일 출처.
/// 리터럴 오타를 컴파일 시점에 막음.
/// </summary>
public static class ScreenKeys
{
    /// <summary>
    /// A new constant must also be added to All, or the reachability check will not see it. All now
    /// holds all 23 constants in declaration order.
    /// </summary>
    public const string Word = "WORD";
    public const string Phonics = "PHONICS";
    public const string VocaPhonics = "VOCAPHONICS";
    public const string Grammar = "GRAMMAR";
    public const string Reading = "READING";
    public const string Writing = "WRITING";
    public const string Speaking = "SPEAKING";
    public const string Syntax = "SYNTAX";
    public const string Reading2 = "READING2";
    public const string Game = "GAME";
    /// <summary>
    /// GameBomb, Points, PointVault, History, HomeworkAnswer and the three Phonics screen keys have
    /// no LearningModules counterpart, while LearningModules.Listening has none here.
    /// </summary>
    public const string GameBomb = "GAME_BOMB";
    public const string Classroom = "CLASSROOM";
    public const string GradeTest = "GRADETEST";
    public const string LevelTest = "LEVELTEST";
    public const string Library = "LIBRARY";
    public const string Points = "POINTS";
    public const string PointVault = "POINT_VAULT";
    public const string History = "HISTORY";
    public const string HomeworkAnswer = "HOMEWORK_ANSWER";
    public const string Portfolio = "PORTFOLIO";
    public const string PhonicsBookReview = "PHONICS_BOOK_REVIEW";
    public const string PhonicsDevFinal = "PHONICS_DEV_FINAL";
    public const string PhonicsDevStudy = "PHONICS_DEV_STUDY";

    /// <summary>도달성 테스트 — 정적 ScreenMap 과 이 All 을 대조해 "있는데 등록 누락" 을 잡음.</summary>
    public static readonly IReadOnlyList<string> All = new string[]
    {
        Word, Phonics, VocaPhonics, Grammar, Reading, Writing, Speaking, Syntax, Reading2,
        Game, GameBomb, Classroom, GradeTest, LevelTest, Library, Points, PointVault, History,
        HomeworkAnswer, Portfolio, PhonicsBookReview, PhonicsDevFinal, PhonicsDevStudy,
    };
}
