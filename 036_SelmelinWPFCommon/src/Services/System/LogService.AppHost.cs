/*
 * Logs app startup and counts today's warnings per message, reading the day's file under the same
 * lock that writes it.
 */
using System.IO;

namespace Selmelin.WPF.Common.Services.System;

public partial class LogService
{
    /// <summary>앱이 켜졌음을 판·PC 이름과 함께 적는다.</summary>
    public void LogAppStart()
        => Info($"===== 앱 시작 — 판 {Constants.AppConfig.AppVersion} · PC {Environment.MachineName} =====");

    /// <summary>오늘 로그 파일의 경고를 내용별로 센 표.</summary>
    public IReadOnlyDictionary<string, int> WarnCountsToday
    {
        get
        {
            var counts = new Dictionary<string, int>();
            string[] lines;
            try
            {
                lock (_gate)
                    lines = File.Exists(CurrentFile) ? File.ReadAllLines(CurrentFile) : [];
            }
            catch (IOException) { return counts; }
            foreach (var line in lines)
            {
                var at = line.IndexOf(" [WARN] ", StringComparison.Ordinal);
                if (at < 0) continue;
                // 8 is the length of " [WARN] ", so "09:00:00.000 [WARN] disk low" is counted
                // under "disk low"; an IOException while reading gives an empty table.
                var key = line[(at + 8)..];
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
            return counts;
        }
    }
}
