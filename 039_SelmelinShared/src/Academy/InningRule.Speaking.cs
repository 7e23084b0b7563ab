namespace Selmelin.Shared.Academy;

public static partial class InningRule
{
    /// <summary>이번에 할 회차 — 마친 회차 다음.</summary>
    public static int Next(int done) => done + 1;
}
