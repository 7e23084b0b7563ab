using Selmelin.Learning.Contract;

namespace Selmelin.WPF.AppHost.Services.Learning;

/// <summary>로그인 뒤 첫 화면. 빈 키는 학습 화면 없이 대시보드로 간다는 뜻이다.</summary>
public sealed class LoginGate : ILoginGate
{
    public Task<string> FirstScreenKeyAsync(int studentId) => Task.FromResult("");
}
