namespace WelveRio.Models.IRepository
{
    /// <summary>
    /// Resolved per database system by RepositoryResolveFactory; no caller uses a member of it in
    /// this version.
    /// </summary>
    public interface ISecurityPasswordRepository
    {
    }
}
