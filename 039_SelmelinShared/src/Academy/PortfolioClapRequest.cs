/*
 * Carries a student, a recording result and an on/off clap flag.
 */
namespace Selmelin.Shared.Academy;

public sealed class PortfolioClapRequest
{
    public int StudentId { get; set; }
    public long ResultId { get; set; }
    public bool IsOn { get; set; }
}
