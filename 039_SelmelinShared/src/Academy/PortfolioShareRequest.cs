/*
 * Carries the student, the recording result and the wanted shared state.
 */
namespace Selmelin.Shared.Academy;

public sealed class PortfolioShareRequest
{
    public int StudentId { get; set; }
    public long ResultId { get; set; }
    public bool IsShared { get; set; }
}
