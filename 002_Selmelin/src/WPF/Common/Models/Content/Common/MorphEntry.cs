namespace Selmelin.WPF.Common.Models.Content.Common;

/// <summary>
/// V_MorphPool VIEW 한 행.
/// type: dukum / suffix / prefix / root.
/// </summary>
public class MorphEntry
{
    /// <summary>
    /// Type holds one of the four kinds listed above, kept as plain text.
    /// </summary>
    public int Seq { get; set; }
    public int GroupId { get; set; }
    public string Type { get; set; } = "";
    public string Word { get; set; } = "";
    public string GroupName { get; set; } = "";
}
