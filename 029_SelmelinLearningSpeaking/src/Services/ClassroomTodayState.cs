using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>교실영어 오늘 상태: 완료 여부, 진행 수, 전체 수.</summary>
public readonly record struct ClassroomTodayState(bool IsDone, int Count, int Total);
