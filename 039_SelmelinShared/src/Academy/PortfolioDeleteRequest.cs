/*
 * Names the student and the recording result to delete.
 */
namespace Selmelin.Shared.Academy;

public sealed class PortfolioDeleteRequest
{
    public int StudentId { get; set; }
    public long ResultId { get; set; }
}
