using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Runtime.CompilerServices;
using CSBeHereEFModel;

namespace MilaLio.Tests
{
    /// <summary>
    /// Lets EF build the model and translate queries to SQL Server's SQL with no server: a fixed
    /// provider manifest and no database initialization.
    /// </summary>
    static class OfflineModel
    {
        [ModuleInitializer]
        internal static void Init()
        {
            DbConfiguration.Loaded += (s, e) => e.ReplaceService<IManifestTokenResolver>((r, k) => new FixedToken());
            RuntimeHelpers.RunClassConstructor(typeof(CsbehereDbContext).TypeHandle);
            Database.SetInitializer<CsbehereDbContext>(null);
        }

        class FixedToken : IManifestTokenResolver
        {
            public string ResolveManifestToken(System.Data.Common.DbConnection connection) => "2012";
        }
    }
}
