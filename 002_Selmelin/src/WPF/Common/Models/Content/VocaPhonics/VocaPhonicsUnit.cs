/*
 * Holds one unit of a voca-phonics course.
 */
namespace Selmelin.WPF.Common.Models.Content.VocaPhonics;

public class VocaPhonicsUnit
{
    public long UnitId { get; set; }
    public long CourseId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = string.Empty;
    public string UnitType { get; set; } = string.Empty; // "phonics" or "finaltest"

    /// <summary>
    /// Uses a case-sensitive match, so "FinalTest" is treated as a normal unit.
    /// </summary>
    public bool IsFinalTest => UnitType == "finaltest";
}
