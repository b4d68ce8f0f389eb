using WelveRio.Models.IRepository;

namespace WelveRio.Models.Repository
{
    /// <summary>
    /// JsonBuilderRepository chooses its path by the configured DBSystem itself; this is its name
    /// in the per-database registrations. The query runner it needs is the one the factory
    /// resolves for the same DBSystem.
    /// </summary>
    public class JsonBuilderRepositoryPostgreSQL : JsonBuilderRepository
    {
        public JsonBuilderRepositoryPostgreSQL(IRepositoryResolveFactory repositoryResolveFactory)
            : base(repositoryResolveFactory.ResolveUseQueryRepository())
        {
        }
    }
}
