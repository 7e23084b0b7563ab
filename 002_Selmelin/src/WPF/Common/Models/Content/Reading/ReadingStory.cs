/*
 * Holds a story's id, its book, its order within that book, its titles, its cover and its unit
 * count.
 */
namespace Selmelin.WPF.Common.Models.Content.Reading;

/// <summary>
/// 같은 이야기의 여러 단원을 묶는 컨테이너.
/// </summary>
public class ReadingStory
{
    public int StoryId { get; set; }
    public int BookId { get; set; }
    public int StoryNo { get; set; }
    public string Title { get; set; } = "";
    public string? TitleKor { get; set; } = "";
    public string? CoverUrl { get; set; }
    public int UnitCount { get; set; }
    public int IsActive { get; set; } = 1;
}
