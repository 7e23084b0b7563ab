using System.Windows;
using System.Windows.Controls;
using Selmelin.WPF.Common.ViewModelBase;
using Selmelin.WPF.Common.Services.Auth;
using Selmelin.WPF.Common.Services.Network.Api.Gateway;
using Selmelin.WPF.Common.Services.Network.Http.Media;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Models.Api.Dto;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Academy.Services.Learning;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Academy.ViewModels.Academy;
using Selmelin.WPF.Academy.Services.Network.Http.Lesson;
using Selmelin.WPF.Common.Diagnostics.Poly;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Academy.Services.Learning.Progress;
using Selmelin.WPF.Academy.Services.Network.Sync;
using Selmelin.WPF.Common.Services.Network.Uploader;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Reading.Phases;

/// <summary>REPEAT 어휘 dot 상태</summary>
public enum RepDotState { Pending, Now, Done }

// ═══════════════════════════════════════════════════════════════════
// Difficult Word 단원용 타입
// ═══════════════════════════════════════════════════════════════════

public enum DecompRole { Root, Affix }

// ═══════════════════════════════════════════════════════════════════
// TEST 단계
// ═══════════════════════════════════════════════════════════════════

public enum TestResult { None, Correct, Wrong }

/// <summary>
/// Right and Wrong are marks shown to the student; None means not yet marked.
/// </summary>
public enum TestMark { None, Right, Wrong }
