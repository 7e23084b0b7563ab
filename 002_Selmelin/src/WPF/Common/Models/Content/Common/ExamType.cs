/*
 * Numbers three exam kinds, 0 to 2; the English names after them are aliases for 0 and 1.
 */
namespace Selmelin.WPF.Common.Models.Content.Common
{
    public enum ExamType
    {
        영어쓰기 = 0,
        어원빈칸 = 1,
        Choice = 2,
        EnglishWrite = 영어쓰기,
        EtymologyWrite = 어원빈칸,
        /// <summary>
        /// Etymology and EtymologyWrite both equal 1, so ToString on 1 may return any of those
        /// names.
        /// </summary>
        Etymology = 어원빈칸
    }
}
