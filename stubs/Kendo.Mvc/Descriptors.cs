// A stand-in for Telerik's Kendo.Mvc (UI for ASP.NET Core), which no registry here serves: the
// descriptors of a grid's data request, written from their callers in Talrenia.AspNetCore.Mvc.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using Kendo.Mvc.Infrastructure.Implementation;

namespace Kendo.Mvc
{
    public enum HttpVerbs
    {
        Get,
        Post
    }

    /// <summary>
    /// This stub has six operators; Kendo's FilterOperator also has others, such as
    /// IsLessThanOrEqualTo, EndsWith, DoesNotContain and IsNull.
    /// </summary>
    public enum FilterOperator
    {
        IsEqualTo,
        IsNotEqualTo,
        IsLessThan,
        IsGreaterThan,
        StartsWith,
        Contains
    }

    public interface IFilterDescriptor
    {
        Expression CreateFilterExpression(ParameterExpression parameter);
    }

    public class FilterDescriptor : IFilterDescriptor
    {
        public FilterDescriptor()
        {
        }

        public FilterDescriptor(string member, FilterOperator filterOperator, object? value)
        {
            Member = member;
            Operator = filterOperator;
            Value = value;
        }

        public string Member { get; set; } = "";
        public FilterOperator Operator { get; set; }
        public object? Value { get; set; }

        public Expression CreateFilterExpression(ParameterExpression parameter)
        {
            var member = ExpressionBuilder.MemberAccess(parameter, Member);
            var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
            // A value posted as text, or as another number type, is converted to the member's type.
            var value = Value == null || type.IsInstanceOfType(Value) ? Value
                : Value is string text ? TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text)
                : Convert.ChangeType(Value, type, CultureInfo.InvariantCulture);
            var constant = Expression.Constant(value, member.Type);

            switch (Operator)
            {
                case FilterOperator.IsNotEqualTo:
                    return Expression.NotEqual(member, constant);
                case FilterOperator.IsLessThan:
                    return Expression.LessThan(member, constant);
                case FilterOperator.IsGreaterThan:
                    return Expression.GreaterThan(member, constant);
                case FilterOperator.StartsWith:
                case FilterOperator.Contains:
                    return Expression.Call(member, typeof(string).GetMethod(Operator.ToString(), new[] { typeof(string) })!, constant);
                default:
                    return Expression.Equal(member, constant);
            }
        }
    }

    public class FilterDescriptorCollection : Collection<IFilterDescriptor>
    {
    }

    public class SortDescriptor
    {
        public string Member { get; set; } = "";
        public ListSortDirection SortDirection { get; set; }
    }

    public enum AggregateMethod
    {
        Count,
        Sum,
        Average,
        Min,
        Max
    }

    public class AggregateFunction
    {
        public string Member { get; set; } = "";
        public AggregateMethod Method { get; set; }
    }

    public class AggregateResult
    {
        public string Member { get; set; } = "";
        public AggregateMethod Method { get; set; }
        public object? Value { get; set; }
    }

    public class AggregateDescriptor
    {
        public IList<AggregateFunction> Aggregates { get; set; } = new List<AggregateFunction>();
    }

    public class GroupDescriptor
    {
        public string Member { get; set; } = "";
        public ListSortDirection SortDirection { get; set; }
        public IList<AggregateFunction> AggregateFunctions { get; set; } = new List<AggregateFunction>();
    }
}

namespace Kendo.Mvc.Infrastructure
{
    /// <summary>
    /// One group of rows: its key, the member grouped on, its rows or sub-groups, and the
    /// aggregates of its rows.
    /// </summary>
    public class AggregateFunctionsGroup
    {
        public object? Key { get; set; }
        public string Member { get; set; } = "";
        public bool HasSubgroups { get; set; }
        public System.Collections.IEnumerable Items { get; set; } = Array.Empty<object>();
        public IEnumerable<AggregateResult> Aggregates { get; set; } = Array.Empty<AggregateResult>();
    }
}

namespace Kendo.Mvc.UI
{
    public class DataSourceRequest
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
        public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();
        public IList<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();
        public IList<GroupDescriptor> Groups { get; set; } = new List<GroupDescriptor>();
        public IList<AggregateDescriptor> Aggregates { get; set; } = new List<AggregateDescriptor>();
        public bool GroupPaging { get; set; }
        public bool IncludeSubGroupCount { get; set; }
    }

    public class DataSourceResult
    {
        public System.Collections.IEnumerable? Data { get; set; }
        public int Total { get; set; }
        public IEnumerable<AggregateResult>? AggregateResults { get; set; }
        public object? Errors { get; set; }
    }
}
