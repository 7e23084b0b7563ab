namespace Selmelin.WPF.Common.Services.Auth;

/// <summary>학생 로그인 — 코드 인증, 학원 위치 확인, 로그아웃.</summary>
public interface IAuthService
{
    Task<LoginResult> LoginAsync(string code);

    /// <summary>학원 서버에 닿는가(학원 안에서 켠 PC인가).</summary>
    Task<bool> VerifyLocationAsync();

    Task LogoutAsync();
}
