/*
 * Phonics content records. Units sit within a course and carry a number, page, title and type.
 * Steps belong to a unit and each has a study type, number, page, optional direction, value and
 * example text, plus two integer flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmelin.WPF.Common.Models.Content.Library;

namespace Selmelin.WPF.Common.Models.Content.Phonics;

public class PhonicsUnit
{
    public long UnitId { get; set; }
    public long CourseId { get; set; }
    public int UnitNo { get; set; }

    public int Page { get; set; }
    public string UnitTitle { get; set; } = string.Empty;
    public string UnitType { get; set; } = string.Empty;
}

public class PhonicsStep
{
    public long StepId { get; set; }
    public long UnitId { get; set; }
    public string StudyType { get; set; } = string.Empty;
    public int StepNo { get; set; }
    public int Page { get; set; }
    public string? Direction { get; set; }
    public string? Val { get; set; }
    public string? Example { get; set; }
    /// <summary>
    /// IsBook and UnitEnd are plain integers; nothing here limits them to 0 or 1.
    /// </summary>
    public int IsBook { get; set; }
    public int UnitEnd { get; set; }
}
