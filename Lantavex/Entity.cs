using System;
using System.Linq.Expressions;

namespace Lantavex.Entity
{
    /// <summary>
    /// An entity compared by its key, so that instances of different contexts can be matched.
    /// </summary>
    public interface IKeyEquatable<T>
    {
        bool KeyEquals(T other);

        /// <summary>
        /// A predicate that holds for the entity with this key; translatable to SQL.
        /// </summary>
        Expression<Func<T, bool>> GetKeyComparer();
    }

    /// <summary>
    /// An entity that can make a copy of itself inside the given context.
    /// </summary>
    public interface IDuplicatable<TContext, T>
    {
        T Duplicate(TContext ctx);
    }

    /// <summary>
    /// Creates new entities for an editor.
    /// </summary>
    public interface IEntityFactory<T> where T : class
    {
        T Create();
    }

    /// <summary>
    /// The edited item no longer exists in the database.
    /// </summary>
    public class ItemNotFoundException : Exception
    {
    }

    public static class ExpressionExtensions
    {
        /// <summary>
        /// a OR b over one parameter: the body of b is rebound to the parameter of a, so the
        /// result stays translatable (no Invoke).
        /// </summary>
        public static Expression<Func<T, bool>> OrElse<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
        {
            var bbody = new ParameterReplacer(b.Parameters[0], a.Parameters[0]).Visit(b.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(a.Body, bbody), a.Parameters);
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression from, to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                this.from = from;
                this.to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
