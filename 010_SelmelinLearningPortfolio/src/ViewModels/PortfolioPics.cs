/*
 * Immutable records group numbered English lines under titles and pair a Wav byte array with a
 * seconds count.
 */
namespace Selmelin.Learning.Portfolio.ViewModels
{
    using System.Collections.Generic;

    public sealed record PortfolioRecordLine(int No, string Eng);

    public sealed record PortfolioRecordPart(string Title, IReadOnlyList<PortfolioRecordLine> Lines);

    /// <summary>
    /// Record equality compares the Wav array by reference, not by its contents.
    /// </summary>
    public sealed record PortfolioRecordPiece(byte[] Wav, int Seconds);
}
