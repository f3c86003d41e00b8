using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

namespace Circuit
{
    /// <summary>
    /// Interface settings kept between runs, such as the open circuit, the current folder and how
    /// far the tips have got.
    /// </summary>
    public class UIState
    {
        public int Id { get; set; }
        public string CircuitFileId { get; set; }
        public bool CircuitOn { get; set; }
        public int CircuitMode { get; set; }
        public bool AddElementVisible { get; set; }
        public string CurrentFolder { get; set; }
        public bool LastCircuitLoadSucceeded { get; set; }
        public bool OneFingerPanning { get; set; }
        public bool SimpleElementDragging { get; set; }
        public bool HideTips { get; set; }
        public int NextTip { get; set; }
        /// <summary>
        /// Defaults for a first run: the Home folder, the circuit running, the add-element panel
        /// shown and tips starting from the first one. CircuitMode stays 0.
        /// </summary>
        public UIState()
        {
            this.Id = 0;
            this.CircuitFileId = "";
            this.CurrentFolder = "Home";
            this.CircuitOn = true;
            this.AddElementVisible = true;
            this.LastCircuitLoadSucceeded = false;
            this.OneFingerPanning = false;
            this.SimpleElementDragging = false;
            this.NextTip = 0;
            this.HideTips = false;
            
        }
        public override string ToString()
        {
            return string.Format("[UIState: Id={0}, CircuitFileId={1}, CircuitOn={2}, CircuitMode={3}, AddElementVisible={4}, CurrentFolder={5}, LastCircuitLoadSucceeded={6}, OneFingerPanning={7}, SimpleElementDragging={8}, HideTips={9}, NextTip={10}]", Id, CircuitFileId, CircuitOn, CircuitMode, AddElementVisible, CurrentFolder, LastCircuitLoadSucceeded, OneFingerPanning, SimpleElementDragging, HideTips, NextTip);
        }
    }
}
