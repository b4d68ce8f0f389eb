namespace ValraRia.Model
{
    /// <summary>
    /// Three removal outcomes; Failed is 0, so an unset value reads as failure.
    /// </summary>
    public enum WebsiteRemovalResult
    {
        Failed,
        Success,
        AppPoolRemoved
    }
}
