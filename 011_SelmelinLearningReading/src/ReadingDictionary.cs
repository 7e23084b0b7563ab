/*
 * Supplies the reading module's syntax style resources to the host as a single pack URI.
 */
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.Reading;

public sealed class ReadingDictionary : IScreenDictionary
{
    public IReadOnlyList<string> Sources =>
    [
        "pack://application:,,,/Selmelin.Learning.Reading;component/Resources/ReadingSyntaxStyles.xaml"
    ];
}
