using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// Registered and resolved per database system; nothing calls a member of it in this version.
    /// </summary>
    public class SecurityRoleRepositoryMySQL : ISecurityRoleRepository
    {
    }
}
