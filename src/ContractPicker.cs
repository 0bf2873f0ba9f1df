/*
 * Shows a window that lists contract pairs, filters them by the search box text, and returns the
 * chosen pair through SelectedPair with DialogResult set to true. The constructor preselects the
 * pair whose two names match the arguments, ignoring case. Each text change refilters the list,
 * keeping the current selection if it still matches. The choose button is enabled only while an
 * item is selected. A button click and a double-click on a list item both finish through
 * ChoosePair.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace bianokxnew;

public partial class ContractPicker : Window
{
    private readonly IReadOnlyList<ContractPair> pairs;

    internal ContractPair? SelectedPair { get; private set; }

    internal ContractPicker(IReadOnlyList<ContractPair> pairs, string binance,
        string okx)
    {
        this.pairs = pairs;
        InitializeComponent();
        // If no pair matches both names, FirstOrDefault yields null and ApplyFilter falls back to
        // the first match.
        ApplyFilter(pairs.FirstOrDefault(pair => string.Equals(pair.Binance,
            binance, StringComparison.OrdinalIgnoreCase)
            && string.Equals(pair.Okx, okx,
                StringComparison.OrdinalIgnoreCase)));
        // Focus and scrolling wait for Loaded so that they act on the displayed window.
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            if (PairsList.SelectedItem != null)
                PairsList.ScrollIntoView(PairsList.SelectedItem);
        };
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guards against TextChanged firing while InitializeComponent is still building the
        // controls.
        if (PairsList != null)
            ApplyFilter(PairsList.SelectedItem as ContractPair);
    }

    private void ApplyFilter(ContractPair? selected)
    {
        string search = SearchBox.Text.Trim();
        var matched = pairs.Where(pair => pair.MatchesSearch(search)).ToArray();
        PairsList.ItemsSource = matched;
        // A selection that the new search filters out is replaced by the first match. With no
        // matches it becomes null, which disables the button.
        PairsList.SelectedItem = selected != null
            && matched.Contains(selected) ? selected : matched.FirstOrDefault();
        ChooseButton.IsEnabled = PairsList.SelectedItem != null;
        ResultCount.Text = matched.Length == 0 ? "没有匹配的品种"
            : $"{matched.Length} 个品种";
    }

    private void PairsList_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        if (ChooseButton != null)
            ChooseButton.IsEnabled = PairsList.SelectedItem != null;
    }

    private void ChooseButton_Click(object sender, RoutedEventArgs e) =>
        ChoosePair();

    private void PairsList_MouseDoubleClick(object sender,
        MouseButtonEventArgs e)
    {
        // Double-clicks on empty list space or the scrollbar are ignored, because no ListBoxItem
        // contains them.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(PairsList, source) is ListBoxItem)
            ChoosePair();
    }

    private void ChoosePair()
    {
        if (PairsList.SelectedItem is not ContractPair pair) return;
        SelectedPair = pair;
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = true;
    }
}
