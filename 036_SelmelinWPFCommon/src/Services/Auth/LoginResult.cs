/*
 * An immutable login outcome that callers build through Ok or Fail, since every setter is private
 * init.
 */
using Selmelin.WPF.Common.Models.Domain;

namespace Selmelin.WPF.Common.Services.Auth;

/// <summary>로그인 결과 — 성공이면 학생, 실패면 화면에 보일 안내말.</summary>
public sealed class LoginResult
{
    public bool Success { get; private init; }
    public string? ErrorMessage { get; private init; }
    public string UserType { get; private init; } = "";
    public StudentInfo? Student { get; private init; }

    public static LoginResult Ok(string userType, StudentInfo student) =>
        new() { Success = true, UserType = userType, Student = student };

    /// <summary>
    /// Fail sets only ErrorMessage, so Success stays false, UserType stays empty and Student stays
    /// null.
    /// </summary>
    public static LoginResult Fail(string message) => new() { ErrorMessage = message };
}
