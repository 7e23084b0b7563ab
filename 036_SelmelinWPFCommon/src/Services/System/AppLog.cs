/*
 * Static front for one LogService: until Attach runs every call does nothing, and a later Attach
 * replaces the target.
 */
namespace Selmelin.WPF.Common.Services.System;
public static class AppLog
{
    static LogService? _log;

    public static void Attach(LogService log) => _log = log;

    public static void Info(string message) => _log?.Info(message);

    public static void Warn(string message, Exception? ex = null) => _log?.Warning(message, ex);

    public static void Error(string message, Exception? ex = null) => _log?.Error(message, ex);
}
