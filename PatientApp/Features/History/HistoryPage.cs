/*
 * Shows the history list and clears each row selection as soon as it is made, so a tapped row does
 * not stay selected.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PatientApp.UI.Converters;

namespace PatientApp.Features.History
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryPage : Base.BaseNavigationPage
    {
        public HistoryPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The handler is attached here and removed in OnDisappearing, so it is active only
            // while the page is shown and is not added twice.
            historyListView.ItemSelected += HistoryListView_OnItemSelected;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            historyListView.ItemSelected -= HistoryListView_OnItemSelected;
        }

        /// <summary>
        /// Setting SelectedItem to null deselects the tapped row.
        /// </summary>
        private void HistoryListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }
    }
}
