namespace WPFUtils
{
    /// <summary>
    /// Combo box entry with a shown text and a value. Without a DisplayMemberPath the box shows
    /// ToString(), the text.
    /// </summary>
    public class ComboboxItem
    {
        public string Text { get; }
        public int Value { get; }

        public ComboboxItem(string text, int value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
