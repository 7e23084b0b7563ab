/*
 * Writes timestamped lines to a per-day file: Info, Warning and Error all go through Write, which
 * formats the line, adds exception text on following lines, and appends under a lock the warning
 * reader also takes.
 */
using System.IO;
using Selmelin.WPF.Common.Constants;

namespace Selmelin.WPF.Common.Services.System;

/// <summary>앱 로그 — 날마다 한 파일(Logs/yyyy-MM-dd.log)에 줄을 덧붙인다. 만들어지면 AppLog도 이리로 쓴다.</summary>
public partial class LogService
{
    readonly string _folder;
    readonly object _gate = new();

    public LogService(string? folder = null)
    {
        _folder = folder ?? Path.Combine(AppConfig.AppDataFolder, "Logs");
        AppLog.Attach(this);
    }

    /// <summary>
    /// Evaluated on every call, so lines written after midnight go to the next day's file.
    /// </summary>
    public string CurrentFile => Path.Combine(_folder, $"{DateTime.Now:yyyy-MM-dd}.log");

    public void Info(string message) => Write("INFO", message, null);

    public void Warning(string message, Exception? ex = null) => Write("WARN", message, ex);

    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    void Write(string level, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        if (ex != null) line += Environment.NewLine + ex;
        // IO and permission errors are dropped, so a failed write loses the line without throwing.
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(CurrentFile, line + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
