/*
 * Maps a comment code to its text and an optional MP3 file name.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingCommentMaster
{
    public string CommentCode { get; set; } = "";
    public string CommentText { get; set; } = "";
    public string? Mp3FileName { get; set; }
}
