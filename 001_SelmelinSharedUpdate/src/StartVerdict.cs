namespace Selmelin.Shared.Update;

/// <summary>갈아끼운 뒤 감시가 내리는 답.</summary>
public enum StartVerdict
{
    Keep,
    Wait,
    Rollback
}
