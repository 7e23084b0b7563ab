namespace Selmelin.WPF.Common.Models.Content.Common
{
    /// <summary>
    /// Values are pinned explicitly, so existing stored numbers keep their meaning.
    /// </summary>
    public enum ExamType
    {
        영어쓰기 = 0,
        어원빈칸 = 1
    }
}
