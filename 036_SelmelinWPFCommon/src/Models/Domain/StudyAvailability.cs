namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>대시보드 모듈 카드의 오늘 상태.</summary>
public enum StudyAvailability
{
    /// <summary>오늘 몫이 남았다.</summary>
    Available,
    /// <summary>오늘 몫을 마쳤고 점수 기록이 없다.</summary>
    Empty,
    /// <summary>80점 이상.</summary>
    Clear,
    /// <summary>60~79점.</summary>
    Challenge,
    /// <summary>60점 미만.</summary>
    Retry,
}
