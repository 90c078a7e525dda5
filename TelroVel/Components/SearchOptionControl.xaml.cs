/*
 * Manages the search filters of the Profile bound as DataContext: it adds a default-named filter,
 * removes the selected one, and shows the selected filter's details in OptionGrid, which is
 * collapsed whenever the grid has no DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using static ArkCommunicator.Auction;
using TelroVel.Configures;

namespace TelroVel.Components
{
    /// <summary>
    /// SearchOptionControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SearchOptionControl : UserControl
    {
        /// <summary>
        /// Requires DataContext to be a Profile; otherwise the cast yields null and reading Filters
        /// throws.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Filter> Filters => (DataContext as Profile).Filters;
        
        public SearchOptionControl()
        {
            InitializeComponent();
            // Applies the same visibility rule used on selection change.
            OptionGrid.Visibility = OptionGrid.DataContext != null ? Visibility.Visible : Visibility.Collapsed;
        }
        
        private void Add_Clicked(object sender, RoutedEventArgs e)
        {
            Filters.Add(new Filter { Name = "새로운 검색옵션" });
        }

        private void Remove_Clicked(object sender, RoutedEventArgs e)
        {
            // Does nothing when no item is selected.
            if (SearchOptionList.SelectedItem is Filter filter)
            {
                Filters.Remove(filter);
            }
        }

        private void Close_Clicked(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.SaveAndHome();
        }

        private void SearchOptionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchOptionList.SelectedItem is Filter filter)
            {
                // Pads EtcOptions to at least four entries, so two entries become four, while
                // lists with four or more stay untouched.
                while (filter.SearchOption.EtcOptions.Count < 4)
                    filter.SearchOption.EtcOptions.Add(new SearchDetailOption());
            }
            // A null selection, such as after a removal, clears the grid and collapses it.
            OptionGrid.DataContext = SearchOptionList.SelectedItem;
            OptionGrid.Visibility = OptionGrid.DataContext != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
