/*
 * Drives the inspector panel: a heading, a list of EditInfoViewModels, and a Multimeter whose
 * visibility and height follow the selection. SetEditable lists an editable's values with the
 * meter hidden. SetElements shows values plus the meter for exactly one element, and only a
 * heading for none or several. Both methods ignore null, clear the list first, and then raise
 * change notices for the plain properties, which do not notify on their own.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;

namespace Circuit.Metro.ViewModels
{
    public class InspectorViewModel : ViewModel
    {
        public ObservableCollection<EditInfoViewModel> EditInfos { get; private set; }
        public string HeadingText { get; set; }
        public Visibility MeterVisibilty { get; set; }

        public Multimeter Meter = new Multimeter ();
        /// <summary>
        /// Scales the meter's desired height by 480/320, a factor of 1.5, so a height of 100
        /// becomes 150. Values assigned to the setter are discarded.
        /// </summary>
        public double MeterHeight  {
            get {
                return Meter.DesiredHeight * 480.0 / 320.0;
            }
            set {

            }
        }

        public InspectorViewModel ()
        {
            MeterVisibilty = Visibility.Visible;
            EditInfos = new ObservableCollection<EditInfoViewModel>();
            // Whenever the meter's content size changes, MeterHeight is re-announced so bound
            // layout picks up the new height.
            Meter.ContentSizeChanged += Meter_ContentSizeChanged;
        }

        void Meter_ContentSizeChanged ()
        {
            NotifyPropertyChanged ("MeterHeight");
        }

        /// <summary>
        /// Sets the editable view of the multimeter
        /// </summary>
        /// <param name="editable">Editable.</param>
        public void SetEditable(IEditable editable)
        {
            // A null argument leaves the current heading, list and meter exactly as they were.
            if (editable == null) return;
            EditInfos.Clear ();
            MeterVisibilty = Visibility.Collapsed;
            HeadingText = editable.ToString ();
            Meter.Element = null;
            foreach (var info in editable.EditValues) {
                EditInfos.Add (new EditInfoViewModel (info));
            }
            NotifyPropertyChanged ("HeadingText");
            NotifyPropertyChanged ("MeterVisibilty");
        }

        /// <summary>
        /// Sets the elements that are in the multimeter
        /// </summary>
        /// <param name="elms">Elements.</param>
        public void SetElements(List<CircuitElm> elms)
        {
            if (elms == null) return;
            EditInfos.Clear ();
            if (elms.Count == 0) {
                MeterVisibilty = Visibility.Collapsed;
                HeadingText = "(no selection)";
                Meter.Element = null;
            }
            else if (elms.Count == 1) {
                HeadingText = elms [0].ElementTypeName;
                MeterVisibilty = Visibility.Visible;
                foreach (var info in elms [0].GetEditValues(editMeterReadings:true)) {
                    EditInfos.Add(new EditInfoViewModel (info));
                }
                // The meter receives the element and updates before MeterHeight is announced, so
                // the reported height reflects the new content.
                Meter.Element = elms [0];
                Meter.Update ();
                NotifyPropertyChanged ("MeterHeight");
            }
            else {
                MeterVisibilty = Visibility.Collapsed;
                HeadingText = "Multiple Selection";
                Meter.Element = null;
            }
            NotifyPropertyChanged ("HeadingText");
            NotifyPropertyChanged ("MeterVisibilty");
            NotifyPropertyChanged ("MeterHeight");
        }
    }
}
