/*
 * Page that shows and edits circuit elements or a single editable object, whose key arrives in the
 * query string and is fetched from a shared static store. On each navigation to the page, the
 * matching content is loaded into the view model, and the meter is started or stopped. The load
 * action is kept so it can be run again when an edit needs a new dialog. Text box, check box and
 * choice edits are all committed through the owning circuit, and every circuit touched is told to
 * end its edit when the user leaves the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Audio;
using System.Windows.Media.Animation;
using System.Globalization;
using System.Windows.Resources;
using Circuit.Metro.ViewModels;
using System.Collections.Generic;

namespace Circuit.Metro
{
    public partial class Inspector : PhoneApplicationPage
    {
        /// <summary>
        /// Serves as the page's data context, and its meter object draws into the Meter control.
        /// </summary>
        private readonly InspectorViewModel _viewModel = new InspectorViewModel();
        public static readonly TempStore<object> NavStore = new TempStore<object>();

        /// <summary>
        /// Used as a set; the value is always true. Keys are the circuits that received
        /// SetEditValue and must get EndEdit when the page is left.
        /// </summary>
        readonly Dictionary<IEditable, bool> _needsEndEdit = new Dictionary<IEditable, bool>();

        public Inspector()
        {
            InitializeComponent();

            DataContext = _viewModel;

            var mm = _viewModel.Meter;
            mm.DrawBackground = false;
            mm.UpdateOnDraw = true;
            mm.ToggleScopeValue += ToggleScopeValue;

            Meter.PointsPerInch = 240;
            Meter.MaxFps = 10;
            Meter.Delegate = _viewModel.Meter;
        }

        private void ToggleScopeValue(CircuitElm elm, int index)
        {
            var sim = elm.Circuit;

            var scope = sim.ActiveScope;
            // When no scope is active, a new one is created and registered before the track
            // lookup.
            if (scope == null) sim.AddScope(scope = new Scope());

            var track = scope.GetTrack(elm, index);
            // The first toggle adds a permanent track; later toggles only flip whether that track
            // is active.
            if (track == null) scope.AddTrack(elm, index, ScopeTrackRetentionPolicy.Permanent);
            else scope.ToggleActive(track);
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            // Cleanup Edit Phase
            foreach (var editable in _needsEndEdit.Keys)
                editable.EndEdit();
        }

        private Action _lastLoadAction;
        private EditInfoViewModel _choiceModel;
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            Action loadAction = null;

            // Set only by HandleChoiceClick, so this branch means the Choice page just returned
            // and its pick must be committed instead of reloading the page.
            if (_choiceModel != null)
            {
                CommitValue(_choiceModel.Info);
                // Note: at this time, the ValueText refers to a new textf created by
                // the EditValue completion, but bindings only refer to the viewmodel.
                _choiceModel.InvalidateValueText();
                _choiceModel = null;
            }
            else if (NavigationContext.QueryString.ContainsKey("elements"))
            {
                var elements = (List<CircuitElm>)NavStore.Fetch(NavigationContext.QueryString["elements"]);
                loadAction = () =>
                {
                    _viewModel.SetElements(elements);
                    UpdateMeter();
                };
            }
            else if (NavigationContext.QueryString.ContainsKey("editable"))
            {
                var editable = (IEditable)NavStore.Fetch(NavigationContext.QueryString["editable"]);
                loadAction = () =>
                {
                    _viewModel.SetEditable(editable);
                    UpdateMeter();
                };
            }

            if (loadAction != null)
            {
                // Kept so CommitValue can rebuild the form after an edit that needs a new dialog.
                _lastLoadAction = loadAction;
                loadAction();
            }
        }

        private void UpdateMeter()
        {
            if (_viewModel.MeterVisibilty == Visibility.Visible)
            {
                // Only the light theme changes the text color; otherwise the meter keeps its
                // current color.
                if (_viewModel.IsLightTheme)
                    _viewModel.Meter.TextColor = CrossGraphics.Colors.DarkGray;
                Meter.Start();
            }
            else Meter.Stop();
        }

        private void CommitValue(EditInfo ei)
        {
            ei.Circuit.SetEditValue(ei);
            _needsEndEdit[ei.Circuit] = true;

            if (ei.NeedsNewDialog && _lastLoadAction != null)
                Dispatcher.BeginInvoke(() => _lastLoadAction());
                    // .. because we are probably in a method BECAUSE
                    // an earlier edit delivered our target.
        }

        private void HandleTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = (TextBox)sender;
            var vm = (EditInfoViewModel)textBox.DataContext;
            var ei = vm.Info;
            // Fields backed by textf take the raw text unchanged, with no numeric evaluation.
            if (ei.textf != null)
            {
                ei.textf.Text = textBox.Text;
                CommitValue(ei);
                return;
            }

            // Blank text commits nothing.
            if (textBox.Text.Trim().Length > 0)
            {
                var evaluator = new Evaluator(CultureInfo.CurrentCulture);
                var res = evaluator.Eval(textBox.Text);
                // If the text does not parse, the previous value stays and nothing is committed.
                if (!res.Success)
                {
                    return;
                }

                double d = res.Value;
                // Integral fields are rounded with Math.Round's default rounding to even, so 2.6
                // becomes 3 and 2.5 becomes 2.
                if (ei.IsIntegral) d = Math.Round(d);

                ei.Value = d;
                CommitValue(ei);
            }
        }

        private void HandleChoiceClick(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            var vm = (EditInfoViewModel)btn.DataContext;
            var ei = vm.Info;

            _choiceModel = vm;
            // The field's choice data is stored under a key, which the Choice page reads from its
            // query string.
            NavigationService.Navigate(new Uri("/Choice.xaml?key=" + Choice.NavStore.Store(ei.Choice), UriKind.Relative));
        }

        private void HandleCheckBoxClick(object sender, RoutedEventArgs e)
        {
            var checkBox = (CheckBox)sender;
            var vm = (EditInfoViewModel)checkBox.DataContext;
            var ei = vm.Info;
            // An indeterminate (null) state is ignored.
            if (checkBox.IsChecked != null)
            {
                ei.checkbox.Checked = checkBox.IsChecked.Value;
                CommitValue(ei);
            }
        }
    }
}
