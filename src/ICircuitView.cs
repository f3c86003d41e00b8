using CrossGraphics;

namespace Circuit
{
    /// <summary>
    /// The page that shows a circuit, as the editor and its interaction modes drive it.
    /// </summary>
    public interface ICircuitView
    {
        CirSim Circuit { get; }

        void ShowElementEditor(CircuitElm elm);

        /// <summary>
        /// Shows the edit menu at the touch. Without touchingElement (a tap on a selected element)
        /// the menu has the selection commands; false shows it without them.
        /// </summary>
        void ShowSelectionEditMenu(CanvasTouch touch, bool touchingElement = true);

        void HideSelectionEditMenu();

        /// <summary>
        /// Redraws the interaction mode's overlay.
        /// </summary>
        void RedrawInter();

        void RedrawCircuit();
    }
}
