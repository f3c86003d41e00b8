/*
 * Wraps one EditInfo for binding in an inspector row. It picks which editor is shown (checkbox,
 * choice or text box) from which of the info's fields are set. It copies the name and value text
 * out of the info; ValueText is refreshed only when InvalidateValueText is called.
 */
namespace Circuit.Metro.ViewModels
{
    using System.Windows;
    using System.Windows.Input;

    public class EditInfoViewModel : ViewModel
    {
        public readonly EditInfo Info;

        public string Name { get; set; }

        public Visibility NameHeaderVisibility { get; set; }

        public Visibility TextBoxVisibility { get; set; }

        public Visibility CheckBoxVisibility { get; set; }

        public Visibility ChoiceVisibility { get; set; }

        /// <summary>
        /// Reads the checkbox state live on each get, and returns false when the info has no
        /// checkbox.
        /// </summary>
        public bool IsChecked { get { return Info.checkbox != null && Info.checkbox.Checked; } }

        public InputScope InputScope { get; set; }

        public string ValueText { get; set; }

        /// <summary>
        /// Call this after the underlying value changes, because assigning ValueText directly
        /// raises no change notice.
        /// </summary>
        public void InvalidateValueText()
        {
            ValueText = Info.ValueText;
            NotifyPropertyChanged ("ValueText");
        }

        public EditInfoViewModel ()
        {
            Name = "";
        }

        public EditInfoViewModel (EditInfo info)
        {
            Info = info;
            Name = Info.Name;

            InputScope = null;

            // A checkbox takes priority over Choice when both are set, and in that case the name
            // header is hidden.
            if (info.checkbox != null) {
                NameHeaderVisibility = Visibility.Collapsed;
                TextBoxVisibility = Visibility.Collapsed;
                CheckBoxVisibility = Visibility.Visible;
                ChoiceVisibility = Visibility.Collapsed;
            }
            else if (info.Choice != null) {
                NameHeaderVisibility = Visibility.Visible;
                TextBoxVisibility = Visibility.Collapsed;
                CheckBoxVisibility = Visibility.Collapsed;
                ChoiceVisibility = Visibility.Visible;
            }
            else {
                NameHeaderVisibility = Visibility.Visible;
                TextBoxVisibility = Visibility.Visible;
                CheckBoxVisibility = Visibility.Collapsed;
                ChoiceVisibility = Visibility.Collapsed;
                // Without textf, the text box gets the currency-amount-and-symbol input scope;
                // otherwise InputScope stays null.
                if (info.textf == null) {
                    InputScope = new InputScope ();
                    InputScope.Names.Add (new InputScopeName () { NameValue = InputScopeNameValue.CurrencyAmountAndSymbol });
                }
            }

            ValueText = info.ValueText;
        }
    }
}
