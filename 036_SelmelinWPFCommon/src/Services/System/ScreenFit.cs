/*
 * Decides once per process, on first read, whether the primary screen exceeds 1920×1080 in both
 * width and height. Later resolution changes are not seen.
 */
using System.Windows;

namespace Selmelin.WPF.Common.Services.System;

/// <summary>주 화면이 설계 해상도보다 큰지.</summary>
public static class ScreenFit
{
    public const double DesignWidth = 1920;
    public const double DesignHeight = 1080;

    static readonly Lazy<bool> _isLargerThanDesign = new(() =>
        SystemParameters.PrimaryScreenWidth > DesignWidth
        && SystemParameters.PrimaryScreenHeight > DesignHeight);

    public static bool IsLargerThanDesign => _isLargerThanDesign.Value;
}
