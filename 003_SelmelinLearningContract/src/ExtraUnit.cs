namespace Selmelin.Learning.Contract;

/// <summary>
/// 별별보충학습에서 자동 진입 파라미터 —
/// 백엔드가 내려주는 meta(extraId/module/level/unitNo/unitTitle)를 변형 없이 통과.
/// </summary>
public sealed record ExtraUnit(long ExtraId, string Module, int Level, int UnitNo, string UnitTitle);
