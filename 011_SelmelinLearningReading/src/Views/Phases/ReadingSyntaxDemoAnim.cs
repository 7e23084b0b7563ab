/*
 * Shared durations for the syntax demo's draw animations: underline 900 ms, slash 400 ms.
 */
using System.Windows;

namespace Selmelin.Learning.Reading.Views.Phases;

public static class ReadingSyntaxDemoAnim
{
    public static Duration UnderlineDraw { get; } = new(TimeSpan.FromMilliseconds(900));
    public static Duration SlashDraw { get; } = new(TimeSpan.FromMilliseconds(400));
}
