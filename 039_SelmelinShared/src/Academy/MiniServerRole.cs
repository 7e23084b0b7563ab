namespace Selmelin.Shared.Academy;

/// <summary>본사가 알려 주는 이 PC 의 미니 서버 역할 — 미니 서버를 띄우는 PC 인지, 그 서버에 붙는 PC 인지.</summary>
public static class MiniServerRole
{
    public const string Server = "server";
    public const string Client = "client";

    /// <summary>알려진 역할이면 소문자로, 아니면 null.</summary>
    public static string? Normalize(string? role)
    {
        var r = (role ?? "").Trim().ToLowerInvariant();
        return r is Server or Client ? r : null;
    }

    public static bool IsClient(string? role) => Normalize(role) == Client;
}
