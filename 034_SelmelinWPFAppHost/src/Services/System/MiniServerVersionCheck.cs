using System;
using System.Text.Json;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.System;

/// <summary>
/// 미니서버 판 궁합 확인 — 상태 답의 판 칸과 426 답 읽기.
///
/// 선생님 앱과 학생 앱은 서로 다른 최소 판 칸을 본다.
/// </summary>
public static class MiniServerVersionCheck
{
    public const string TeacherAppType = "teacher";

    public static string? Problem(string healthJson, string appType)
        => Problem(healthJson, appType, AppConfig.AppVersion);

    /// <summary>현재 앱 판을 매개변수로 받는 형태.</summary>
    public static string? Problem(string healthJson, string appType, string appVersion)
    {
        try
        {
            using var doc = JsonDocument.Parse(healthJson);
            var root = doc.RootElement;
            // The app type is compared case-insensitively; anything other than "teacher" is
            // checked against the student minimum.
            var teacher = string.Equals(appType, TeacherAppType, StringComparison.OrdinalIgnoreCase);
            // A missing or null field becomes "", which skips its check below.
            var serverVersion = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            var minKey = teacher ? "min_teacher_app" : "min_student_app";
            var mine = root.TryGetProperty(minKey, out var m) ? m.GetString() ?? "" : "";

            // 미니서버 판이 필요한 판보다 낮다.
            if (serverVersion.Length > 0 && AppConfig.CompareVersions(serverVersion, "1.0.7") < 0)
            {
                // The server-floor check runs first, so an old mini server is reported even if the
                // app is also old.
                return teacher
                    ? $"미니서버 판이 낮습니다 ({serverVersion} → 필요 1.0.7). 선생님 앱을 다시 켜 주세요 — 켤 때 미니서버를 다시 갈아 끼웁니다."
                    : $"선생님 PC 의 오딧세이가 업데이트 중입니다. 선생님 앱을 한 번 켜 주세요. (미니서버 {serverVersion} → 필요 1.0.7)";
            }

            // 우리 판이 미니서버가 말하는 최소 판보다 낮다.
            if (mine.Length > 0 && AppConfig.CompareVersions(appVersion, mine) < 0)
                return $"앱 업데이트가 필요합니다. 앱을 다시 켜 주세요. (앱 {appVersion} → 필요 {mine})";

            // Returns null when the versions match; a non-null string is the message to show the
            // user.
            return null;
        }
        catch (Exception ex)
        {
            // 상태 답을 읽지 못하면 문제 없음으로 본다.
            AppLog.Warn("[판궁합] 미니서버 상태 답을 읽지 못함 — 판 문제 없음으로", ex);
            // Unreadable JSON is treated as compatible, so startup is never blocked on a malformed
            // health reply.
            return null;
        }
    }

    /// <summary>
    /// 426 답 본문의 message 를 읽는다 — 읽지 못하면 고정 글로.
    /// </summary>
    public static string UpgradeRequiredMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m)
                && m.GetString() is { Length: > 0 } message)
                return message;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[판궁합] 426 답을 읽지 못함 — 고정 글로", ex);
        }
        // Used both when the body won't parse and when message is missing or empty.
        return "앱 업데이트가 필요합니다. 앱을 다시 켜 주세요.";
    }
}
