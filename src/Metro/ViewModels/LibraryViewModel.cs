/*
 * Builds one shared, lazily created list of element view models from the template circuit of an
 * AddElementViewModel. The template circuit gets a white or black theme to match the phone's light
 * or dark theme, read from the PhoneLightThemeVisibility resource. Each element's name is cleared
 * before it is wrapped.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace Circuit.Metro.ViewModels
{
    public class LibraryViewModel : ViewModel
    {
        public LibraryViewModel()
        {
            adder = new AddElementViewModel(true);

            Visibility v = (Visibility)Application.Current.Resources["PhoneLightThemeVisibility"];
            if (v == Visibility.Visible)
            {
                adder.TemplateCircuit.Theme = new WhiteTheme();
            }
            else
            {
                adder.TemplateCircuit.Theme = new BlackTheme();
            }

            List<LibraryElementViewModel> elms = new List<LibraryElementViewModel>();
            foreach(CircuitElm ce in adder.TemplateCircuit.GetAllElements())
            {
                ce.Name = "";
                elms.Add(new LibraryElementViewModel(ce));
            }
            Elements = new ObservableCollection<LibraryElementViewModel>(elms);
        }

        private AddElementViewModel adder;

        public ObservableCollection<LibraryElementViewModel> Elements { get; private set; }

        private static LibraryViewModel _shared;

        /// <summary>
        /// Built on first access and reused afterwards, so the theme chosen then stays for the rest
        /// of the run.
        /// </summary>
        public static LibraryViewModel Shared
        {
            get
            {
                if (_shared == null)
                {
                    _shared = new LibraryViewModel();
                }
                return _shared;
            }
        }
    }
}
