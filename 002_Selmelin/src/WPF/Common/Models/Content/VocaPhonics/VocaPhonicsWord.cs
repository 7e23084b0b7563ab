/*
 * Holds one word of a unit with its meaning, grade and optional image and audio links.
 */
namespace Selmelin.WPF.Common.Models.Content.VocaPhonics;

public class VocaPhonicsWord
{
    public long WordId { get; set; }
    public long UnitId { get; set; }
    public int WordNo { get; set; }
    public string Word { get; set; } = string.Empty;
    public string Meaning { get; set; } = string.Empty;
    public int Grade { get; set; }
    public string? ImageUrl { get; set; }
    public string? AudioUrl { get; set; }

    /// <summary>
    /// An empty string counts as no image, but a whitespace-only URL counts as an image.
    /// </summary>
    public bool HasImage => !string.IsNullOrEmpty(ImageUrl);
}
