using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Reading.ViewModels.Phases;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep2_1ReadView : UserControl
{
    /// <summary>
    /// Lists the sentences the view model hands over as SentencesJson; a click on one and the save
    /// button are passed back to it.
    /// </summary>
    public ReadingStep2_1ReadView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => SentenceList.ItemsSource = e.NewValue is ReadingStep2_1ReadViewModel vm
            ? JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(vm.SentencesJson)
            : null;
    }

    private void Sentence_Click(object sender, RoutedEventArgs e) =>
        (DataContext as ReadingStep2_1ReadViewModel)?.NotifySentenceClicked(
            ((Dictionary<string, JsonElement>)((FrameworkElement)sender).DataContext)["id"].GetInt32());

    private void Save_Click(object sender, RoutedEventArgs e) =>
        (DataContext as ReadingStep2_1ReadViewModel)?.NotifySaveTriggered();
}
