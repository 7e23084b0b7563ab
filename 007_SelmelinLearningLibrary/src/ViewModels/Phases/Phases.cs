/*
 * Holds fixed names for the visual states of cards, chips and steps in each learning phase, plus
 * enums for sentence reading and translation. Every string constant's value equals its member
 * name.
 */
namespace Selmelin.Learning.Library.ViewModels.Phases
{
    // We 단어보기 카드 모양이름
    public static class WordChips
    {
        /// <summary>
        /// Upcoming, Now, Right and Wrong also appear in QuizChips with the same strings, so a bare
        /// string does not show which set it came from.
        /// </summary>
        public const string Upcoming = "Upcoming";
        public const string Now = "Now";
        public const string Seen = "Seen";
        public const string Right = "Right";
        public const string Wrong = "Wrong";
        public const string Later = "Later";
    }

    // We 단계 칸 모양이름
    public static class WordSteps
    {
        public const string Todo = "Todo";
        public const string Now = "Now";
        /// <summary>
        /// Done also appears in Looks with the same string.
        /// </summary>
        public const string Done = "Done";
    }

    // Gr 들어보기 단어칸 모양이름
    public static class Looks
    {
        public const string Upcoming = "Upcoming";
        public const string Listen = "Listen";
        public const string Turn = "Turn";
        public const string Check = "Check";
        public const string Scored = "Scored";
        public const string Retry = "Retry";
        public const string Done = "Done";
    }

    // R 객관식 문제 칸 모양이름
    public static class QuizChips
    {
        public const string Upcoming = "Upcoming";
        public const string Now = "Now";
        public const string Right = "Right";
        public const string Wrong = "Wrong";
    }

    // R 객관식 보기 카드 모양이름
    public static class QuizLooks
    {
        /// <summary>
        /// Idle and Wrong are shared with MatchLooks, and Right and Wrong are shared with the chip
        /// sets.
        /// </summary>
        public const string Idle = "Idle";
        public const string Picked = "Picked";
        public const string Right = "Right";
        public const string Wrong = "Wrong";
        public const string Faded = "Faded";
    }

    // Ma 짝찾기 카드 모양이름
    public static class MatchLooks
    {
        /// <summary>
        /// These are the only names here that come with Selected and Matched.
        /// </summary>
        public const string Idle = "Idle";
        public const string Selected = "Selected";
        public const string Matched = "Matched";
        public const string Wrong = "Wrong";
    }

    // Mn 문장 읽기 모양이름
    public enum ReadMode { Idle, One, All, Paused }
    // Mn 문장 번역 모양이름
    public enum TranslateState { Todo, Active, Done }
}
