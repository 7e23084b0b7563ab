/*
 * Lists pack URIs for the two XAML resource dictionaries in this assembly, one for exam styles and
 * one for icons, so the host can merge them.
 */
using System.Collections.Generic;
using Selmelin.Learning.Contract;

namespace Selmelin.Learning.LevelTest;

/// <summary>
/// LevelTest resource dictionaries merged by the host.
/// </summary>
public sealed class LevelTestDictionary : IScreenDictionary
{
    public IReadOnlyList<string> Sources => new[]
    {
        "pack://application:,,,/Selmelin.Learning.LevelTest;component/Resources/ExamStyles.xaml",
        "pack://application:,,,/Selmelin.Learning.LevelTest;component/Resources/ExamIcons.xaml",
    };
}
