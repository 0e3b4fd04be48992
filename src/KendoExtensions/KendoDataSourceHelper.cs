/*
 * Turns a Kendo DataSourceRequest into a DataSourceResult by filtering, aggregating, sorting,
 * paging and grouping an IQueryable, then reading the final rows asynchronously. The public
 * overloads all lead to CreateDataSourceResultAsync with a null selector. That method builds the
 * query step by step and hands the result to ExecuteAsync, which enumerates it with an async
 * enumerator when the source offers one. When no sort is requested and IsEntityFrameworkProvider
 * recognises the provider, a default sort on the first property whose type is in PredefinedTypes
 * is added. ToDataSourceResultAsyncGroupFix runs two passes so that rows are paged before they are
 * grouped.
 */
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.AspNetCore.Mvc.KendoExtensions
{
    public static class KendoDataSourceHelper
    {
        /// <summary>
        /// Wraps the sequence with AsQueryable so in-memory data goes through the same pipeline as
        /// a database query; ToDataSourceResultAsyncGroupFix relies on this to regroup a page it
        /// has already loaded.
        /// </summary>
        public static async Task<DataSourceResult> ToDataSourceResultAsync(this IEnumerable enumerable, DataSourceRequest request, CancellationToken cancellationToken)
        {
            return await enumerable.AsQueryable().ToDataSourceResultAsync(request, cancellationToken);
        }

        public static async Task<DataSourceResult> ToDataSourceResultAsync(this IQueryable queryable, DataSourceRequest request, CancellationToken cancellationToken)
        {
            return await queryable.ToDataSourceResultAsync(request, null, cancellationToken);
        }

        /// <summary>
        /// Passes object for both type arguments and a null selector, so ExecuteAsync returns the
        /// rows unprojected in a list typed by the query's element type.
        /// </summary>
        public static async Task<DataSourceResult> ToDataSourceResultAsync(this IQueryable queryable, DataSourceRequest request, ModelStateDictionary modelState, CancellationToken cancellationToken)
        {
            return await queryable.CreateDataSourceResultAsync<object, object>(request, modelState, null, cancellationToken);
        }

        /// <summary>
        /// Builds the query in a fixed order: filter, aggregate, count, sort, page, group, then
        /// enumerate. The total must be taken before paging, and sorting must come before paging so
        /// that each page is cut from a known order.
        /// </summary>
        private static async Task<DataSourceResult> CreateDataSourceResultAsync<TModel, TResult>(this IQueryable queryable, DataSourceRequest request, ModelStateDictionary modelState, Func<TModel, TResult> selector, CancellationToken cancellationToken)
        {
            var result = new DataSourceResult();
            var data = queryable;

            var filterDescriptors = new List<IFilterDescriptor>();

            // Null collections on the request are treated as empty, so a request without filters,
            // sorts, groups or aggregates simply skips those steps.
            if (request.Filters != null)
                filterDescriptors.AddRange(request.Filters);

            if (filterDescriptors.Any())
                data = data.Where(filterDescriptors);

            var sort = new List<SortDescriptor>();
            if (request.Sorts != null)
                sort.AddRange(request.Sorts);

            var temporarySortDescriptors = new List<SortDescriptor>();

            IList<GroupDescriptor> groups = new List<GroupDescriptor>();

            if (request.Groups != null)
                groups.AddRange(request.Groups);

            var aggregates = new List<AggregateDescriptor>();
            if (request.Aggregates != null)
                aggregates.AddRange(request.Aggregates);

            // Aggregates are computed over every filtered row before paging, so they cover the
            // whole result set rather than one page; the step is skipped entirely when
            // IncludeSubGroupCount is set.
            if (aggregates.Any() && !request.IncludeSubGroupCount)
            {
                var aggregateQueryable = data.AsQueryable();
                var aggregateData = aggregateQueryable;

                if (filterDescriptors.Any())
                    aggregateData = aggregateData.Where(filterDescriptors);

                result.AggregateResults = aggregateData.Aggregate(aggregates.SelectMany(a => a.Aggregates));

                // Each group descriptor receives every requested aggregate function, so the
                // grouped output can carry per-group aggregate values.
                if (groups.Any() && aggregates.Any())
                {
                    groups.Each(g => g.AggregateFunctions.AddRange(aggregates.SelectMany(a => a.Aggregates)));
                }
            }

            // Without group paging, the total is the number of filtered rows, counted before
            // paging; with group paging, it is set later from the number of groups.
            if (request.GroupPaging == false || !groups.Any())
            {
                result.Total = data.Count();
            }

            // Adds a default sort only when none was requested and the provider name matches,
            // because Entity Framework paging with Skip expects an ordered query; the descriptor
            // is also recorded as temporary.
            if (!sort.Any() && IsEntityFrameworkProvider(queryable.Provider))
            {
                var sortDescriptor = new SortDescriptor
                {
                    Member = FirstSortableProperty(queryable.ElementType)
                };

                sort.Add(sortDescriptor);
                temporarySortDescriptors.Add(sortDescriptor);
            }

            if (groups.Any())
            {
                // Walks the groups in reverse and inserts each one at the front, which leaves them
                // in request order ahead of the user's sorts: groups A then B with sort C give A,
                // B, C, so rows of one group are adjacent before paging.
                groups.Reverse().Each(groupDescriptor =>
                {
                    var sortDescriptor = new SortDescriptor
                    {
                        Member = groupDescriptor.Member,
                        SortDirection = groupDescriptor.SortDirection
                    };

                    sort.Insert(0, sortDescriptor);
                    temporarySortDescriptors.Add(sortDescriptor);
                });
            }

            if (sort.Any())
            {
                data = data.Sort(sort);
            }

            // Keeps the sorted but unpaged query so GroupBy can be given it alongside the paged
            // data.
            var groupedData = data;

            if (request.GroupPaging == false || !groups.Any())
            {
                // Page takes a zero-based index, hence the minus one: Page 3 with PageSize 20
                // skips 40 rows and returns rows 41 to 60.
                data = data.Page(request.Page - 1, request.PageSize);
            }
            else if (request.GroupPaging == true && !groups.Any())
            {
                data = data.Skip(request.Skip).Take(request.Take);
            }

            if (groups.Any())
            {
                data = data.GroupBy(groupedData, groups, !request.GroupPaging);

                // With group paging, Skip and Take count groups rather than rows, and Total
                // becomes the number of groups: Skip 10 with Take 5 returns the eleventh to
                // fifteenth groups.
                if (request.GroupPaging == true)
                {
                    result.Total = data.Count();
                    data = data.Skip(request.Skip).Take(request.Take);
                }
            }

            // When IncludeSubGroupCount is set, Data is left unset and the query is never
            // enumerated here.
            if (!request.IncludeSubGroupCount)
            {
                result.Data = await data.ExecuteAsync(selector, cancellationToken);
            }

            // Attaches model state errors only when a dictionary is passed and it is invalid; the
            // overloads without a ModelStateDictionary pass null.
            if (modelState != null && !modelState.IsValid)
            {
                result.Errors = modelState.SerializeErrors();
            }

            temporarySortDescriptors.Each(sortDescriptor => sort.Remove(sortDescriptor));

            return result;
        }

        /// <summary>
        /// Enumerates the final query into a list. With a selector, each row is projected to
        /// TResult, and grouped rows are handled by recursing into their Items. Without a selector,
        /// the list is created with the query's element type, so callers get a typed List.
        /// </summary>
        private static async Task<IEnumerable> ExecuteAsync<TModel, TResult>(this IQueryable source, Func<TModel, TResult> selector, CancellationToken cancellationToken)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var type = source.ElementType;
            if (selector != null)
            {
                var aggregates = new List<AggregateFunctionsGroup>();

                // Grouped output holds AggregateFunctionsGroup items whose Items are the rows, so
                // the selector is applied one level down, recursing again for nested groups.
                if (type == typeof(AggregateFunctionsGroup))
                {
                    foreach (AggregateFunctionsGroup item in source)
                    {
                        item.Items = await item.Items.AsQueryable().ExecuteAsync(selector, cancellationToken);

                        aggregates.Add(item);
                    }

                    return aggregates;
                }

                var results = new List<TResult>();

                // Check if source is an IAsyncEnumerable
                if (source is IAsyncEnumerable<TModel> asyncSource)
                {
                    // Passing the token to GetAsyncEnumerator lets the provider stop the query,
                    // and await using disposes the enumerator even if enumeration is cancelled
                    // part way.
                    await using var enumerator = asyncSource.GetAsyncEnumerator(cancellationToken);

                    while (await enumerator.MoveNextAsync())
                    {
                        results.Add(selector(enumerator.Current));
                    }
                }
                else
                {
                    // If source is not an IAsyncEnumerable, handle it as a regular IEnumerable
                    foreach (var item in source)
                    {
                        // The cast throws InvalidCastException if an element is not a TModel.
                        results.Add(selector((TModel)item));
                    }
                }

                return results;
            }

            // Reflection builds List<T> for the element type, for example List<Order> for an Order
            // query, because only the non-generic IQueryable is known here.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));

            // IAsyncEnumerable is covariant, so with TModel as object this test matches any async
            // source whose elements are reference types; sources of value types fall back to
            // synchronous enumeration.
            if (source is IAsyncEnumerable<TModel> asyncSource2)
            {
                await using var enumerator = asyncSource2.GetAsyncEnumerator(cancellationToken);

                while (await enumerator.MoveNextAsync())
                {
                    list.Add(enumerator.Current);
                }
            }
            else
            {
                // If source is not an IAsyncEnumerable, handle it as a regular IEnumerable
                foreach (var item in source)
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Lists the property types accepted for the default sort; a property must match one of
        /// them exactly, so nullable types such as int? do not qualify.
        /// </summary>
        internal static readonly Type[] PredefinedTypes = {
          typeof(Object),
            typeof(Boolean),
            typeof(Char),
            typeof(String),
            typeof(SByte),
            typeof(Byte),
            typeof(Int16),
            typeof(UInt16),
            typeof(Int32),
            typeof(UInt32),
            typeof(Int64),
            typeof(UInt64),
            typeof(Single),
            typeof(Double),
            typeof(Decimal),
            typeof(DateTime),
            typeof(TimeSpan),
            typeof(Guid),
            typeof(Math),
            typeof(Convert)
        };

        /// <summary>
        /// Picks the first public property whose type is in PredefinedTypes. It throws
        /// NotSupportedException when none qualify, for example on a type whose only properties are
        /// int? or nested objects.
        /// </summary>
        internal static string FirstSortableProperty(this Type type)
        {
            var property = type.GetProperties().Where(property => IsPredefinedType(property.PropertyType) && !property.PropertyType.IsEnum).FirstOrDefault();

            if (property == null)
            {
                throw new NotSupportedException("CannotFindPropertyToSortBy");
            }

            return property.Name;
        }

        /// <summary>
        /// Compares the provider's full type name by exact value or by prefix, so no reference to
        /// an Entity Framework assembly is needed.
        /// </summary>
        public static bool IsEntityFrameworkProvider(this IQueryProvider provider)
        {
            var providerName = provider.GetType().FullName;
            return providerName == "System.Data.Objects.ELinq.ObjectQueryProvider" ||
                providerName == "System.Data.Entity.Core.Objects.ELinq.ObjectQueryProvider" ||
                providerName.StartsWith("LinqKit.ExpandableQueryProvider") ||
                providerName.StartsWith("Microsoft.Data.Entity.Query.EntityQueryProvider") ||
                providerName.StartsWith("System.Data.Entity.Internal.Linq");
        }

        /// <summary>
        /// Uses a linear scan with exact Type equality, so derived or nullable types do not match.
        /// </summary>
        internal static bool IsPredefinedType(this Type type)
        {
            foreach (Type t in PredefinedTypes) if (t == type) return true;
            return false;
        }

        /// <summary>
        /// The first pass filters, sorts and pages without groups, so the page counts rows; the
        /// second pass groups just that page in memory. A request with no groups goes straight to
        /// the normal pipeline.
        /// </summary>
        public static async Task<DataSourceResult> ToDataSourceResultAsyncGroupFix(this IQueryable queryable, DataSourceRequest request, CancellationToken cancellationToken)
        {
            if (request.Groups.Count == 0)
            {
                return await queryable.ToDataSourceResultAsync(request, cancellationToken);
            }
            DataSourceRequest mainQueryRequest = new DataSourceRequest
            {
                Aggregates = request.Aggregates,
                Filters = request.Filters,
                Page = request.Page,
                PageSize = request.PageSize,
                Skip = request.Skip,
                Sorts = request.Sorts,
                Take = request.Take
            };
            // GroupPaging and IncludeSubGroupCount are not copied into either pass, so both passes
            // take their defaults.
            var pageResult = await queryable.ToDataSourceResultAsync(mainQueryRequest, cancellationToken);
            // The second pass is given one page of rows already, so it groups them without paging.
            var groupRequest = new DataSourceRequest { Aggregates = request.Aggregates, Groups = request.Groups, Sorts = request.Sorts };
            var groupResult = await pageResult.Data.ToDataSourceResultAsync(groupRequest, cancellationToken);
            // The second pass sees only one page of rows, so the total and the aggregates over all
            // filtered rows from the first pass are kept instead.
            groupResult.Total = pageResult.Total;
            groupResult.AggregateResults = pageResult.AggregateResults;
            return groupResult;
        }
    }
}
