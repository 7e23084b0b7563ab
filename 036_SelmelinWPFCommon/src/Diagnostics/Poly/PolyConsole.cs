using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Diagnostics.Poly;

/// <summary>로그에 남기는 짧은 진단 줄 — 학생 코드 같은 값은 가려서 쓴다.</summary>
public static class PolyConsole
{
    public static void Info(string message) => AppLog.Info(message);

    /// <summary>앞 두 글자만 남기고 가린다.</summary>
    public static string Mask(string? value) =>
        string.IsNullOrEmpty(value) ? "" : value.Length <= 2 ? new string('*', value.Length) : value[..2] + new string('*', value.Length - 2);
}
