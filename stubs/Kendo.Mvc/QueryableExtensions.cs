// A stand-in for Telerik's Kendo.Mvc (UI for ASP.NET Core), which no registry here serves: the
// query operations of a grid's data request on a non-generic IQueryable, built as expression trees
// on the source's own provider, so a database query stays one. Grouping runs in memory.
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.Infrastructure.Implementation;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Kendo.Mvc.Extensions
{
    public static class QueryableExtensions
    {
        private static IQueryable Call(IQueryable source, string method, Type[] typeArguments, Expression argument)
        {
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, typeArguments, source.Expression, argument));
        }

        /// <summary>
        /// Keeps the rows that every filter holds for.
        /// </summary>
        public static IQueryable Where(this IQueryable source, IEnumerable<IFilterDescriptor> filters)
        {
            var parameter = Expression.Parameter(source.ElementType, "x");
            var body = filters.Select(f => f.CreateFilterExpression(parameter)).Aggregate(Expression.AndAlso);
            return Call(source, "Where", new[] { source.ElementType }, Expression.Quote(Expression.Lambda(body, parameter)));
        }

        /// <summary>
        /// Orders by the first sort, then by each of the others, each in its direction.
        /// </summary>
        public static IQueryable Sort(this IQueryable source, IEnumerable<SortDescriptor> sorts)
        {
            var method = "OrderBy";
            foreach (var sort in sorts)
            {
                var key = ExpressionBuilder.MemberLambda(source.ElementType, sort.Member);
                var direction = sort.SortDirection == ListSortDirection.Descending ? "Descending" : "";
                source = Call(source, method + direction, new[] { source.ElementType, key.ReturnType }, Expression.Quote(key));
                method = "ThenBy";
            }
            return source;
        }

        /// <summary>
        /// One page of rows, the index counted from 0; a page size of 0 keeps every row.
        /// </summary>
        public static IQueryable Page(this IQueryable source, int pageIndex, int pageSize)
        {
            return pageSize > 0 ? source.Skip(pageIndex * pageSize).Take(pageSize) : source;
        }

        public static IQueryable Skip(this IQueryable source, int count)
        {
            return Call(source, "Skip", new[] { source.ElementType }, Expression.Constant(count));
        }

        public static IQueryable Take(this IQueryable source, int count)
        {
            return Call(source, "Take", new[] { source.ElementType }, Expression.Constant(count));
        }

        public static int Count(this IQueryable source)
        {
            return source.Provider.Execute<int>(Expression.Call(typeof(Queryable), "Count", new[] { source.ElementType }, source.Expression));
        }

        /// <summary>
        /// The value of each aggregate function over all the rows of the source.
        /// </summary>
        public static IEnumerable<AggregateResult> Aggregate(this IQueryable source, IEnumerable<AggregateFunction> functions)
        {
            return functions.Select(function =>
            {
                var result = new AggregateResult { Member = function.Member, Method = function.Method };
                if (function.Method == AggregateMethod.Count)
                {
                    result.Value = source.Count();
                    return result;
                }
                var selector = ExpressionBuilder.MemberLambda(source.ElementType, function.Member);
                // Min and Max take the member's type as a type argument; Sum and Average have an
                // overload for each number type.
                var typeArguments = function.Method == AggregateMethod.Min || function.Method == AggregateMethod.Max
                    ? new[] { source.ElementType, selector.ReturnType }
                    : new[] { source.ElementType };
                result.Value = source.Provider.Execute(Expression.Call(typeof(Queryable), function.Method.ToString(), typeArguments, source.Expression, Expression.Quote(selector)));
                return result;
            }).ToList();
        }

        /// <summary>
        /// Groups the rows of the source by the first descriptor's member, and each group by the
        /// next; a group's aggregates are taken over its rows in notPagedData.
        /// </summary>
        public static IQueryable GroupBy(this IQueryable source, IQueryable notPagedData, IEnumerable<GroupDescriptor> groups, bool includeItems)
        {
            return Group(((IEnumerable)source).Cast<object>(), notPagedData, groups.ToList(), includeItems).AsQueryable();
        }

        private static List<AggregateFunctionsGroup> Group(IEnumerable<object> rows, IQueryable notPagedData, IList<GroupDescriptor> groups, bool includeItems)
        {
            var descriptor = groups[0];
            var key = ExpressionBuilder.MemberLambda(notPagedData.ElementType, descriptor.Member).Compile();
            return rows.GroupBy(row => key.DynamicInvoke(row)).Select(rowsOfKey =>
            {
                var groupData = notPagedData.Where(new[] { new FilterDescriptor(descriptor.Member, FilterOperator.IsEqualTo, rowsOfKey.Key) });
                return new AggregateFunctionsGroup
                {
                    Key = rowsOfKey.Key,
                    Member = descriptor.Member,
                    HasSubgroups = groups.Count > 1,
                    Items = groups.Count > 1 ? Group(rowsOfKey, groupData, groups.Skip(1).ToList(), includeItems)
                        : includeItems ? rowsOfKey.ToList() : new List<object>(),
                    Aggregates = groupData.Aggregate(descriptor.AggregateFunctions)
                };
            }).ToList();
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }

    public static class ModelStateDictionaryExtensions
    {
        /// <summary>
        /// Each field with errors and its messages, as a grid reads them: { field: { errors: [..] } }.
        /// </summary>
        public static object SerializeErrors(this ModelStateDictionary modelState)
        {
            return modelState.Where(entry => entry.Value!.Errors.Count > 0)
                .ToDictionary(entry => entry.Key, entry => new { errors = entry.Value!.Errors.Select(error => error.ErrorMessage).ToArray() });
        }
    }
}
