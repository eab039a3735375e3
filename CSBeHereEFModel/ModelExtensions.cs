using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace CSBeHereEFModel
{
    public static class ModelExtensions
    {
        /// <summary>
        /// A foreign key that must be set; throws when it is null.
        /// </summary>
        public static int NotNullFK(this int? fk) => fk ?? throw new InvalidOperationException("Missing foreign key.");

        public static int NotNullFK(this int fk) => fk;

        public static TransactionForNotifications BeginTransaction(this CsbehereDbContext ctx) => new TransactionForNotifications(ctx.Database.BeginTransaction());

        public static string GetDataSource(this CsbehereDbContext ctx) => new SqlConnectionStringBuilder(ctx.Database.Connection.ConnectionString).DataSource;

        public static string GetDatabase(this CsbehereDbContext ctx) => ctx.Database.Connection.Database;
    }

    /// <summary>
    /// A database transaction of the context; disposed without Commit it rolls back.
    /// </summary>
    public sealed class TransactionForNotifications : IDisposable
    {
        private readonly DbContextTransaction transaction;

        public TransactionForNotifications(DbContextTransaction transaction)
        {
            this.transaction = transaction;
        }

        public void Commit() => transaction.Commit();

        public void Dispose() => transaction.Dispose();
    }

    public partial class person
    {
        /// <summary>
        /// The areas the person may enter: those of the readers of the controllers whose door the
        /// person's roles may open.
        /// </summary>
        public IEnumerable<area> allareas(CsbehereDbContext ctx)
        {
            var roleids = roles.Select(r => r.roleid).ToList();
            return (from rc in ctx.Set<rolecontroller>()
                    where rc.canOpenDoor && roleids.Contains(rc.roleid)
                    from d in rc.controller.authentdevices
                    where d.area != null
                    select d.area).Distinct();
        }
    }
}
