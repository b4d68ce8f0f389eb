namespace ValraRia.Model
{
    /// <summary>A name/value pair bound to combo boxes (DisplayMember Name, ValueMember Value).</summary>
    public class Item
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
