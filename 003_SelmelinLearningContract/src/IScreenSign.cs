namespace Selmelin.Learning.Contract;

/// <summary>학습화면 간판 판독 — 화면이 자기 성격을 선언하는 이음새. 선언만으로
/// 성격이 정해지고, 구현하지 않은 화면은 현상유지.</summary>
public interface IScreenSign
{
    /// <summary>자기 크롬을 쓰는 화면인지.</summary>
    bool OwnChrome { get; }
    /// <summary>로그아웃 줄을 숨기는 화면인지. 기본=false.</summary>
    bool HidesLogout => false;
    /// <summary>멈추는곳 규약대상인지. 기본=false.</summary>
    bool IsRestPoint => false;
}
