/*
 * Holds the string keys that name learning modules, plus Roadmap, an ordered subset of ten of
 * those keys. Because the keys are const, each caller compiles the literal value into its own
 * code.
 */
namespace Selmelin.Learning.Contract;

/// <summary>학습 모듈 키. Roadmap 은 로드맵에 오르는 모듈 목록.</summary>
public static class LearningModules
{
    public const string Word = "WORD";
    public const string Phonics = "PHONICS";
    public const string VocaPhonics = "VOCAPHONICS";
    public const string Grammar = "GRAMMAR";
    public const string Reading = "READING";
    public const string Writing = "WRITING";
    public const string Listening = "LISTENING";
    public const string Speaking = "SPEAKING";
    public const string Syntax = "SYNTAX";
    public const string Reading2 = "READING2";
    public const string Game = "GAME";
    public const string Classroom = "CLASSROOM";
    public const string GradeTest = "GRADETEST";
    public const string LevelTest = "LEVELTEST";
    public const string Library = "LIBRARY";
    public const string Portfolio = "PORTFOLIO";

    /// <summary>
    /// Roadmap runs from Word through Reading2 in this array's order. Game, Classroom, GradeTest,
    /// LevelTest, Library and Portfolio are keys that never appear in it.
    /// </summary>
    public static readonly IReadOnlyList<string> Roadmap = new string[]
    {
        Word, Phonics, VocaPhonics, Grammar, Reading, Writing, Listening, Speaking, Syntax, Reading2,
    };
}
