namespace Selmelin.Shared.Academy;

/// <summary>로드맵 위치로 정해지는 학습 회차의 종류.</summary>
public enum SessionKind
{
    Prep,
    Daily,
}
