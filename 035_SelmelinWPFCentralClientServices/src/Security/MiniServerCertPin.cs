// ============================================================
// MiniServerCertPin — 학생→미니서버 연결 채널의 인증서 핀.
// 본사가 /api/activate/role 응답에 실어 보낸 지문을 저장해 두고 연결 상대의 인증서와 대조한다.
//
// 파일에 두고 쓰므로 프로세스를 다시 켜도 다음 연결에서 적용된다.
// 저장소가 비었거나 파일이 깨진 동안엔 핀이 없다 (Current = null).
// ============================================================

using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.CentralClient.Services.Security;

/// <summary>
/// Thread-safe through Gate. The file is read at most once per process unless Clear marks it
/// loaded.
/// </summary>
public static class MiniServerCertPin
{
    private const string FileName = "miniserver.pin.json";

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    // 핀은 1장 — 매 연결 파일을 읽지 않고 메모리에서 쥔다. 잠금은 짧게.
    private static readonly object Gate = new();
    /// <summary>
    /// Always either null or a normalized 64-character uppercase hex string.
    /// </summary>
    private static string? _current;
    /// <summary>
    /// Once true, the file is not read again. Clear sets it true so a deleted pin stays empty
    /// instead of reloading.
    /// </summary>
    private static bool _loaded;

    private static string FilePath => Path.Combine(AppConfig.AppDataFolder, FileName);

    /// <summary>지금 핀 값 — 없으면 null.</summary>
    public static string? Current
    {
        // Lazy first read under the lock, so two threads cannot both load and overwrite each
        // other.
        get { lock (Gate) { if (!_loaded) { _current = LoadFromFile(); _loaded = true; } return _current; } }
    }

    public static bool HasPin => !string.IsNullOrEmpty(Current);

    /// <summary>받은 지문을 저장한다 (정규화한 값). 바뀌었으면 true.</summary>
    public static bool Save(string? thumbprint)
    {
        var norm = Normalize(thumbprint);
        // Malformed input never replaces a stored pin. It is rejected before the lock.
        if (norm is null) return false;
        lock (Gate)
        {
            // Load first so the equality check below compares against the persisted value, not an
            // unloaded null.
            if (!_loaded) { _current = LoadFromFile(); _loaded = true; }
            // The same value sent again returns false and skips the file write.
            if (string.Equals(_current, norm, StringComparison.Ordinal)) return false;
            // Memory is updated before the write, so a failed write still pins for this process
            // but is lost on restart.
            _current = norm;
            try
            {
                Directory.CreateDirectory(AppConfig.AppDataFolder);
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(new MiniServerPinInfo(norm), JsonOpts));
            }
            catch (Exception ex) { AppLog.Warn("[MiniServerCertPin] Save 실패 — 넘어감", ex); }
        }
        // True means the in-memory pin changed, even if the file write failed.
        return true;
    }

    /// <summary>연결 상대의 인증서가 저장된 핀과 같은가. 핀이 없으면 false.</summary>
    public static bool Matches(X509Certificate? cert)
    {
        if (cert is null) return false;
        var pin = Current;
        // With no pin every certificate is refused, so a pin must be saved before any connection
        // passes.
        if (string.IsNullOrEmpty(pin)) return false;
        // Ordinal comparison works because both sides are uppercase hex: GetCertHashString returns
        // uppercase and Normalize uppercases.
        return string.Equals(ThumbprintOf(cert), pin, StringComparison.Ordinal);
    }

    /// <summary>인증서 → SHA256 Thumbprint (대문자 64 hex). 본사가 보내는 값과 같은 형식.</summary>
    public static string ThumbprintOf(X509Certificate cert)
        => cert.GetCertHashString(HashAlgorithmName.SHA256);

    /// <summary>핀 비우기 — 메모리와 파일 모두.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _current = null;
            // Marked loaded so a leftover file that failed to delete is not read back in.
            _loaded = true;
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception ex) { AppLog.Warn("[MiniServerCertPin] Clear 실패 — 넘어감", ex); }
        }
    }

    /// <summary>16진 64자(SHA256) 만 받는다 — 콜론·공백·소문자 정리; 형식이 다르면 null.</summary>
    private static string? Normalize(string? raw)
    {
        // Example: "ab:cd ..." becomes "ABCD...". Null or empty input ends up with length 0 and
        // gives null.
        var n = (raw ?? "").Trim().Replace(":", "").Replace(" ", "").ToUpperInvariant();
        return n.Length == 64 && n.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')) ? n : null;
    }

    private static string? LoadFromFile()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var info = System.Text.Json.JsonSerializer.Deserialize<MiniServerPinInfo>(File.ReadAllText(FilePath), JsonOpts);
            // Normalized again so a hand-edited file follows the same format rule as Save.
            return Normalize(info?.Thumbprint);
        }
        catch { return null; }
    }
}

/// <summary>핀 파일 내용 — 지문 한 줄짜리 평문.</summary>
public record MiniServerPinInfo(string Thumbprint);
