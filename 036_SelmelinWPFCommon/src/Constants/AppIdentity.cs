/*
 * Checks an app-kind string against four fixed constants when constructed, keeps the accepted
 * value, and offers boolean checks that compare it with those constants.
 */
using System;

namespace Selmelin.WPF.Common.Constants;

public sealed class AppIdentity
{
    public const string Academy    = "academy";
    public const string Teacher    = "teacher";
    public const string Home       = "home";
    public const string Attendance = "attendance";

    public string AppType { get; }

    public AppIdentity(string appType)
    {
        // Uses ordinal, case-sensitive equality, so "Academy", null and empty strings all throw
        // ArgumentException.
        if (appType != Academy && appType != Teacher && appType != Home && appType != Attendance)
            throw new ArgumentException($"알 수 없는 앱 종류: {appType}", nameof(appType));
        AppType = appType;
    }

    public bool IsAcademy => AppType == Academy;
    public bool IsTeacher => AppType == Teacher;
    public bool IsHome    => AppType == Home;
}
