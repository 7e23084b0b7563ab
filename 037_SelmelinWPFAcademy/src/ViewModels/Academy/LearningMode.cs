using Selmelin.WPF.Common.ViewModelBase;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using System.Net.Http;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.Learning.Reading.ViewModels.Phases;
using Selmelin.WPF.Academy.ViewModels.Academy.Writing.Utils;
using Selmelin.WPF.Common.Diagnostics.Poly;

namespace Selmelin.WPF.Academy.ViewModels.Academy;

/// <summary>
/// Regular is the first member, so a defaulted value means regular learning.
/// </summary>
public enum LearningMode
{
    /// <summary>일반 학습: 학생이 직접 코드로 로그인 후 학습 (기본값)</summary>
    Regular,

    /// <summary>학교 EBS: 교사가 지정한 영상을 학생들이 단체 학습</summary>
    School,

    /// <summary>전자책: EBS 기반 챕터별 학습</summary>
    Ebooks,
}
