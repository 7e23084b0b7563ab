/*
 * Turns Enter in a write box into a submission: when the TextBox's DataContext is a MockWriteBox
 * and the view's is a LibraryMockWordsViewModel, it marks the key handled and passes the box to
 * vm.Write.Enter; other keys pass through.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Library.ViewModels.Phases.Mock;

namespace Selmelin.Learning.Library.Views.Phases.Mock;

/// <summary>모의고사 단어 3단계 — 칸에 쓰고 Enter 를 누르면 그 칸을 낸다.</summary>
public partial class LibraryMockWordsView
{
    public LibraryMockWordsView()
    {
        InitializeComponent();
    }

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox { DataContext: MockWriteBox box }
            || DataContext is not LibraryMockWordsViewModel vm) return;
        e.Handled = true;
        vm.Write.Enter(box);
    }
}
