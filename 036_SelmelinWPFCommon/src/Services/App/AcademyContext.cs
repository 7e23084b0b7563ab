namespace Selmelin.WPF.Common.Services.App;

/// <summary>로그인한 학원의 코드. 로그인 때 넣고 로그아웃 때 비운다.</summary>
public partial class AcademyContext
{
    public string Code { get; private set; } = "";

    public void SetCode(string code) => Code = code;

    public void Clear() => Code = "";
}
