/*
 * Holds one word of a writing unit with its meaning and optional image.
 */
namespace Selmelin.WPF.Common.Models.Content.Writing;

public class WritingWordItem
{
    public int WordId { get; set; }
    public int UnitId { get; set; }
    public int WordNo { get; set; }
    public string Word    { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string? Img    { get; set; }
    /// <summary>
    /// Has no default, so a new instance starts at 0.
    /// </summary>
    public int IsActive   { get; set; }
    public string CreatedDt { get; set; } = "";
}
