namespace Circuit
{
    /// <summary>
    /// The on/off state of an edit value.
    /// </summary>
    public class Checkbox
    {
        public bool Checked { get; set; }

        public Checkbox(bool isChecked)
        {
            Checked = isChecked;
        }
    }
}
