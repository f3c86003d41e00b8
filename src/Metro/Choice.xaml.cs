/*
 * Shows the options of a Circuit.Choice that was handed over through a static store keyed by a
 * query-string value. Picking an item writes its text back to that object and returns to the
 * previous page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Circuit.Metro.ViewModels;

namespace Circuit.Metro
{
    public partial class Choice : PhoneApplicationPage
    {
        public static readonly TempStore<Circuit.Choice> NavStore =
            new TempStore<Circuit.Choice>();

        public Choice()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.DataContext = NavStore.Fetch(NavigationContext.QueryString["key"]);
        }

        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Circuit.Choice c = (Circuit.Choice)DataContext;
            // Only the first newly added item is used, and it is stored as its string form.
            c.SelectedItem = e.AddedItems[0].ToString();
            NavigationService.GoBack();
        }
    }
}
