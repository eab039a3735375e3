// Stand-in for Z.EntityFramework.Plus (EF6), which is not served here: the three calls the project
// makes, Future, Delete and IncludeOptimized, done with plain EF6.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Z.EntityFramework.Plus
{
    public static class QueryExtensions
    {
        private static readonly ConditionalWeakTable<object, List<IQueryFuture>> batches = new ConditionalWeakTable<object, List<IQueryFuture>>();

        /// <summary>
        /// A deferred query. When the first future of a context is enumerated, every pending
        /// future of that context runs, so their entities are in the context together.
        /// </summary>
        public static QueryFutureEnumerable<T> Future<T>(this IQueryable<T> query)
        {
            var batch = batches.GetValue(ContextOf(query) ?? new object(), _ => new List<IQueryFuture>());
            var future = new QueryFutureEnumerable<T>(query, batch);
            lock (batch)
                batch.Add(future);
            return future;
        }

        /// <summary>
        /// Deletes the rows the query matches (Take is honoured) and saves the context at once;
        /// the deleted entities are not tracked afterwards. Returns their count.
        /// </summary>
        public static int Delete<T>(this IQueryable<T> query) where T : class
        {
            var ctx = ContextOf(query) ?? throw new NotSupportedException("Delete needs an Entity Framework query.");
            var items = query.ToList();
            foreach (var item in items)
                ctx.DeleteObject(item);
            ctx.SaveChanges();
            return items.Count;
        }

        public static IQueryable<T> IncludeOptimized<T, TProperty>(this IQueryable<T> query, Expression<Func<T, TProperty>> path) where T : class
            => query.Include(path);

        /// <summary>
        /// The ObjectContext of an ObjectQuery, or of a DbQuery through its internal query.
        /// </summary>
        private static ObjectContext ContextOf(IQueryable query)
        {
            if (query is ObjectQuery objectquery)
                return objectquery.Context;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var internalquery = query.GetType().GetProperty("InternalQuery", flags)?.GetValue(query);
            return (internalquery?.GetType().GetProperty("ObjectQuery", flags)?.GetValue(internalquery) as ObjectQuery)?.Context;
        }
    }

    internal interface IQueryFuture
    {
        void Run();
    }

    public class QueryFutureEnumerable<T> : IEnumerable<T>, IQueryFuture
    {
        private readonly IQueryable<T> query;
        private readonly List<IQueryFuture> batch;
        private List<T> result;

        internal QueryFutureEnumerable(IQueryable<T> query, List<IQueryFuture> batch)
        {
            this.query = query;
            this.batch = batch;
        }

        void IQueryFuture.Run()
        {
            if (result == null)
                result = query.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (result == null)
            {
                List<IQueryFuture> pending;
                lock (batch)
                {
                    pending = batch.ToList();
                    batch.Clear();
                }
                foreach (var future in pending)
                    future.Run();
                ((IQueryFuture)this).Run();
            }
            return result.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
