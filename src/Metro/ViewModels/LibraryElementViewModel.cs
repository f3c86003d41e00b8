namespace Circuit.Metro.ViewModels
{
    /// <summary>
    /// One part in the library: the template element that is copied into the circuit when it is
    /// picked.
    /// </summary>
    public class LibraryElementViewModel : ViewModel
    {
        public CircuitElm Element { get; private set; }

        public LibraryElementViewModel(CircuitElm element)
        {
            Element = element;
        }

        public string Title
        {
            get { return Element.Title; }
        }
    }
}
