/*
 * Maps a (book order, page number) pair to a page-design code through a fixed table, and sorts
 * those codes into cover and practice kinds. Callers get a code from Of and then test it with the
 * Is predicates; a page missing from the table gives 0, which no predicate accepts.
 */
using System.Collections.Generic;

namespace Selmelin.Learning.Phonics.ViewModels;

    // Which style of quiz-book page each (book, page) shows; 0 for a page that has none.
    public static class PhonicsBookPageDesign
    {
        /// <summary>
        /// The table below stores these codes as raw integers, so a changed constant needs its
        /// table entries changed too.
        /// </summary>
        public const int Circle = 1, Match = 2, Vowel = 3, VowelPractice = 4, LongCheck = 6,
            LongPractice = 7, Check = 5, BlendCheck = 8, BlendCheckMore = 9, ThPractice = 10;

        // The kinds shown on the quiz cover.
        public static bool IsCover(int design) => design is Circle or Vowel or LongCheck or BlendCheck;
        public static bool IsPractice(int design) => design is Match or VowelPractice or LongPractice or Check
            or BlendCheckMore or ThPractice;
        /// <summary>
        /// BlendCheck is the only code that is both a cover kind and accepted here; IsPractice does
        /// not include it.
        /// </summary>
        public static bool IsCoverPractice(int design) => design == BlendCheck;

        /// <summary>
        /// Example: Of(5, 26) finds 8 (BlendCheck), while Of(5, 27) is not in the table and returns
        /// 0.
        /// </summary>
        public static int Of(int bookOrder, int page) =>
            Table.TryGetValue((bookOrder, page), out int design) ? design : 0;

        static readonly Dictionary<(int BookOrder, int Page), int> Table = new()
        {
            {(5, 7), 9}, {(5, 15), 9}, {(5, 23), 9}, {(5, 26), 8}, {(5, 30), 8}, {(5, 44), 10},
            {(5, 54), 8}, {(5, 58), 8}, {(5, 62), 8}, {(5, 66), 8}, {(5, 70), 8}, {(5, 74), 8}, {(5, 78), 8},
            {(4, 26), 6}, {(4, 30), 6}, {(4, 42), 6}, {(4, 46), 6},
            {(4, 28), 7}, {(4, 32), 7}, {(4, 44), 7}, {(4, 48), 7},
            {(4, 50), 6}, {(4, 54), 6}, {(4, 58), 6}, {(4, 62), 6}, {(4, 66), 6}, {(4, 70), 6}, {(4, 74), 6}, {(4, 78), 6},
            {(3, 7), 5}, {(3, 15), 5}, {(3, 35), 5}, {(3, 55), 5}, {(3, 70), 5}, {(3, 74), 5}, {(3, 78), 5},
            {(2, 19), 4}, {(2, 22), 3}, {(2, 35), 4}, {(2, 38), 3}, {(2, 51), 4}, {(2, 54), 3},
            {(2, 66), 3}, {(2, 70), 3}, {(2, 74), 3}, {(2, 78), 3},
            {(1, 42), 1}, {(1, 43), 2}, {(1, 46), 1}, {(1, 47), 2},
            {(1, 50), 1}, {(1, 51), 2}, {(1, 54), 1}, {(1, 55), 2},
            {(1, 62), 1}, {(1, 63), 2}, {(1, 66), 1}, {(1, 67), 2},
            {(1, 70), 1}, {(1, 71), 2}, {(1, 74), 1}, {(1, 75), 2},
            {(1, 78), 1}, {(1, 79), 2},
        };
    }
