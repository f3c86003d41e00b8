namespace Circuit
{
    /// <summary>
    /// The free text of an edit value, such as a name, taken as typed.
    /// </summary>
    public class TextField
    {
        public string Text { get; set; }

        public TextField(string text)
        {
            Text = text;
        }
    }
}
