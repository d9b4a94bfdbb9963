// Stand-in for the Microsoft.Azure.ActiveDirectory.GraphClient package, which no registry serves here:
// only the members src/Models/AzureAdConnect.cs calls.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Microsoft.Azure.ActiveDirectory.GraphClient.Extensions
{
    /// <summary>
    /// A query on a directory collection; the predicate is applied to the objects read.
    /// </summary>
    public interface IReadOnlyQueryableSet<TSource>
    {
        IReadOnlyQueryableSet<TSource> Where(Expression<Func<TSource, bool>> predicate);

        IReadOnlyQueryableSet<TSource> Expand<TTarget>(Expression<Func<TSource, TTarget>> navigationPropertyAccessor);

        /// <summary>
        /// The first page that holds matches (empty when none does).
        /// </summary>
        Task<IPagedCollection<TSource>> ExecuteAsync();

        /// <summary>
        /// The first match, or null.
        /// </summary>
        Task<TSource> ExecuteSingleAsync();
    }

    public interface IPagedCollection<TElement>
    {
        IReadOnlyList<TElement> CurrentPage { get; }

        bool MorePagesAvailable { get; }

        /// <summary>
        /// Null when there are no more pages.
        /// </summary>
        Task<IPagedCollection<TElement>> GetNextPageAsync();
    }
}
