namespace Selmelin.WPF.AppHost.Models.Realtime;

/// <summary>
/// SignalR 실시간 연결에 필요한 구성 값 모듈.
/// 미니서버 주소(BaseUrl) + 인증/구독에 필요한 학원·사용자 식별자를 외부에서 주입한다.
/// </summary>
public class SignalRConnectionOptions
{
    /// <summary>미니서버 베이스 주소</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>학원 코드</summary>
    public string AcademyCode { get; set; } = string.Empty;

    /// <summary>로그인 타입</summary>
    public string UserType { get; set; } = string.Empty;

    /// <summary>사용자 코드</summary>
    public string UserCode { get; set; } = string.Empty;
}
