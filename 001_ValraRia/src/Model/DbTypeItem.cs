namespace ValraRia.Model
{
    /// <summary>A database system offered in the type combo box: its shown name and its value.</summary>
    public class DbTypeItem
    {
        public string DisplayName { get; set; }

        public Constants.DBSystemName Value { get; set; }
    }
}
