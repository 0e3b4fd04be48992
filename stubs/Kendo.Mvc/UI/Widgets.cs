// A stand-in for Telerik's Kendo.Mvc (UI for ASP.NET Core), which no registry here serves: the
// widget builders that Talrenia.AspNetCore.Mvc calls. Each writes its element and a script that
// starts the widget on the page with the options it was given.
using System.Text.Encodings.Web;
using System.Text.Json;
using Kendo.Mvc.UI.Fluent;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace Kendo.Mvc.UI
{
    public static class HtmlHelperExtension
    {
        public static WidgetFactory Kendo(this IHtmlHelper helper)
        {
            return new WidgetFactory(helper);
        }
    }
}

namespace Kendo.Mvc.UI.Fluent
{
    public class WidgetFactory
    {
        private readonly IHtmlHelper helper;

        public WidgetFactory(IHtmlHelper helper)
        {
            this.helper = helper;
        }

        public WindowBuilder Window()
        {
            return new WindowBuilder(helper);
        }

        public AutoCompleteBuilder AutoComplete()
        {
            return new AutoCompleteBuilder(helper);
        }

        public GridBuilder<T> Grid<T>() where T : class
        {
            return new GridBuilder<T>(helper);
        }
    }

    /// <summary>
    /// A client-side function, written into the script by its name.
    /// </summary>
    public record ClientHandler(string Name);

    public abstract class WidgetBuilderBase<TBuilder, TEvents> : IHtmlContent
        where TBuilder : WidgetBuilderBase<TBuilder, TEvents>
        where TEvents : EventBuilder, new()
    {
        protected readonly IHtmlHelper Helper;
        protected readonly Dictionary<string, object?> Options = new Dictionary<string, object?>();
        private readonly string tagName;
        private readonly string plugin;
        private string name = "";
        private IDictionary<string, object?> attributes = new Dictionary<string, object?>();

        protected WidgetBuilderBase(IHtmlHelper helper, string tagName, string plugin)
        {
            Helper = helper;
            this.tagName = tagName;
            this.plugin = plugin;
        }

        public TBuilder Name(string name)
        {
            this.name = name;
            return (TBuilder)this;
        }

        public TBuilder HtmlAttributes(object attributes)
        {
            this.attributes = HtmlHelper.AnonymousObjectToHtmlAttributes(attributes);
            return (TBuilder)this;
        }

        public TBuilder Events(Action<TEvents> configure)
        {
            configure(new TEvents { Options = Options });
            return (TBuilder)this;
        }

        protected TBuilder Option(string option, object? value)
        {
            Options[option] = value;
            return (TBuilder)this;
        }

        /// <summary>
        /// Adds the widget's value or content to its element.
        /// </summary>
        protected virtual void Fill(TagBuilder element)
        {
        }

        /// <summary>
        /// A builder that was never given a Name is written here with empty id and name attributes;
        /// Kendo's own widgets throw when the name is blank.
        /// </summary>
        public void WriteTo(TextWriter writer, HtmlEncoder encoder)
        {
            var element = new TagBuilder(tagName);
            element.MergeAttributes(attributes);
            element.MergeAttribute("id", name, true);
            element.MergeAttribute("name", name, true);
            Fill(element);
            element.WriteTo(writer, encoder);
            writer.Write($"<script>jQuery(function(){{jQuery(\"#{name}\").{plugin}({Script(Options)});}});</script>");
        }

        private static string Script(object? value)
        {
            return value switch
            {
                IDictionary<string, object?> options => "{" + string.Join(",", options.Select(o => JsonSerializer.Serialize(o.Key) + ":" + Script(o.Value))) + "}",
                ClientHandler handler => handler.Name,
                _ => JsonSerializer.Serialize(value)
            };
        }
    }

    public class EventBuilder
    {
        public IDictionary<string, object?> Options { get; set; } = new Dictionary<string, object?>();

        protected void Handler(string eventName, string handler)
        {
            Options[eventName] = new ClientHandler(handler);
        }
    }

    public class WindowEventBuilder : EventBuilder
    {
        public WindowEventBuilder Activate(string handler)
        {
            Handler("activate", handler);
            return this;
        }
    }

    public class AutoCompleteEventBuilder : EventBuilder
    {
        public AutoCompleteEventBuilder Select(string handler)
        {
            Handler("select", handler);
            return this;
        }

        public AutoCompleteEventBuilder Change(string handler)
        {
            Handler("change", handler);
            return this;
        }
    }

    public class GridEventBuilder : EventBuilder
    {
        public GridEventBuilder DataBound(string handler)
        {
            Handler("dataBound", handler);
            return this;
        }
    }

    public class WindowBuilder : WidgetBuilderBase<WindowBuilder, WindowEventBuilder>
    {
        private string content = "";

        public WindowBuilder(IHtmlHelper helper) : base(helper, "div", "kendoWindow")
        {
        }

        public WindowBuilder Visible(bool visible) => Option("visible", visible);

        public WindowBuilder Draggable(bool draggable = true) => Option("draggable", draggable);

        public WindowBuilder Modal(bool modal) => Option("modal", modal);

        public WindowBuilder Content(string html)
        {
            content = html;
            return this;
        }

        protected override void Fill(TagBuilder element)
        {
            element.InnerHtml.AppendHtml(content);
        }
    }

    /// <summary>
    /// This stub grid has only Name, HtmlAttributes and Events and writes an empty div; Kendo's
    /// GridBuilder also configures columns, data source, paging and more.
    /// </summary>
    public class GridBuilder<T> : WidgetBuilderBase<GridBuilder<T>, GridEventBuilder> where T : class
    {
        public GridBuilder(IHtmlHelper helper) : base(helper, "div", "kendoGrid")
        {
        }
    }

    public class AutoCompleteBuilder : WidgetBuilderBase<AutoCompleteBuilder, AutoCompleteEventBuilder>
    {
        private string? value;

        public AutoCompleteBuilder(IHtmlHelper helper) : base(helper, "input", "kendoAutoComplete")
        {
        }

        public AutoCompleteBuilder Value(string? value)
        {
            this.value = value;
            return this;
        }

        public AutoCompleteBuilder DataTextField(string field) => Option("dataTextField", field);

        public AutoCompleteBuilder DataSource(Action<DataSourceBuilder> configure)
        {
            var dataSource = new Dictionary<string, object?>();
            var urlHelper = Helper.ViewContext.HttpContext.RequestServices.GetRequiredService<IUrlHelperFactory>().GetUrlHelper(Helper.ViewContext);
            configure(new DataSourceBuilder(dataSource, urlHelper));
            return Option("dataSource", dataSource);
        }

        protected override void Fill(TagBuilder element)
        {
            element.TagRenderMode = TagRenderMode.SelfClosing;
            element.MergeAttribute("value", value ?? "", true);
        }
    }

    public class DataSourceBuilder
    {
        private readonly IDictionary<string, object?> options;
        private readonly IUrlHelper urlHelper;
        private readonly Dictionary<string, object?> read = new Dictionary<string, object?>();

        public DataSourceBuilder(IDictionary<string, object?> options, IUrlHelper urlHelper)
        {
            this.options = options;
            this.urlHelper = urlHelper;
        }

        public DataSourceBuilder ServerFiltering(bool enabled)
        {
            options["serverFiltering"] = enabled;
            return this;
        }

        /// <summary>
        /// Configures the one read operation; a later call changes only what it sets.
        /// </summary>
        public DataSourceBuilder Read(Action<CrudOperationBuilder> configure)
        {
            configure(new CrudOperationBuilder(read, urlHelper));
            options["transport"] = new Dictionary<string, object?> { ["read"] = read };
            return this;
        }
    }

    public class CrudOperationBuilder
    {
        private readonly IDictionary<string, object?> operation;
        private readonly IUrlHelper urlHelper;

        public CrudOperationBuilder(IDictionary<string, object?> operation, IUrlHelper urlHelper)
        {
            this.operation = operation;
            this.urlHelper = urlHelper;
        }

        public CrudOperationBuilder Action(string actionName, string controllerName)
        {
            operation["url"] = urlHelper.Action(actionName, controllerName);
            return this;
        }

        public CrudOperationBuilder Data(string handler)
        {
            operation["data"] = new ClientHandler(handler);
            return this;
        }

        public CrudOperationBuilder Type(HttpVerbs verb)
        {
            operation["type"] = verb.ToString().ToUpperInvariant();
            return this;
        }
    }
}
