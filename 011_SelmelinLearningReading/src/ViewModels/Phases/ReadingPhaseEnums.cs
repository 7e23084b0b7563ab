/*
 * Declares small state enums for the reading phases: a three-step dot state (Pending, Now, Done),
 * a Root or Affix role for word decomposition, and two three-valued test outcomes.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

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
/// Has the same shape as TestResult but names the positive case Right, and None comes first in
/// both, so a default or unset value of either enum is None.
/// </summary>
public enum TestMark { None, Right, Wrong }
