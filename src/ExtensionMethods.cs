using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.Infrastructure.Implementation;
using Kendo.Mvc.UI;
using Kendo.Mvc.UI.Fluent;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Models;
using Talrenia.Common.Security;
using Talrenia.Common.Validation;

namespace Talrenia.AspNetCore.Mvc
{
	public static class ExtensionMethods
	{
		/// <summary>
		/// One provider is created once for the process and shared by every call. Tokens only
		/// unprotect with a provider built from the same application name and key ring, so both
		/// issuing and checking must go through this field.
		/// </summary>
		static IDataProtectionProvider
			DataProtection = DataProtectionProvider.Create(Assembly.GetCallingAssembly().FullName);

		public static void RemoveStartsWith(this ModelStateDictionary msdict, string value)
		{
			// The matches are copied to a list first because removing entries while enumerating
			// the dictionary throws. The match is a plain prefix: "Address" also removes
			// "AddressLine1".
			var toRemove = msdict.Where(k => k.Key.StartsWith(value)).ToList();
			foreach (var kvp in toRemove) msdict.Remove(kvp.Key);
		}

		public static JsonNetResult ToJson(this ModelStateDictionary msdict)
		{
			// An invalid state returns { Status: "ERROR", Errors: { key: [messages] } }.
			if (!msdict.IsValid)
			{
				var errors = ToDictionaryStringArray(msdict);
				return new JsonNetResult(new { Status = "ERROR", Errors = errors });
			}
			else
			{
				// A valid state returns an empty object with no Status.
				return new JsonNetResult(new { });
			}
		}

		public static Dictionary<string, string[]> ToDictionaryStringArray(this ModelStateDictionary msdict)
		{
			// Every key is included, including those with no errors, which get empty arrays.
			return msdict.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Errors
				.Select(e => e.ErrorMessage).ToArray());
		}

		public static ModelStateTracker ToModelStateTracker(this ModelStateDictionary msdict)
		{
			var tracker = new ModelStateTracker();
			tracker.AddErrors(ToDictionaryStringArray(msdict));
			return tracker;
		}

		public static void AddModelErrors(this ModelStateDictionary ModelState,
			IReadOnlyDictionary<string, IReadOnlyCollection<string>> errors)
		{
			// Each message is added separately, so duplicate messages appear twice.
			foreach (var kvp in errors)
				foreach (var msg in kvp.Value)
					ModelState.AddModelError(kvp.Key, msg);
		}

		public static void AddModelErrors(this ModelStateDictionary ModelState,
			IReadOnlyDictionary<string, IReadOnlySet<string>> errors)
		{
			foreach (var kvp in errors)
				foreach (var msg in kvp.Value)
					ModelState.AddModelError(kvp.Key, msg);
		}


		public static void AddModelError(this ModelStateDictionary ModelState, ModelValidationException modelValidationException)
		{
			ModelState.AddModelError(modelValidationException.FieldName, modelValidationException.Message);
		}

		#region Secure Hidden and Secure HiddenFor

		/// <summary>
		///     Converts HtmlString to String
		/// </summary>
		public static string ToHtmlString(this IHtmlContent htmlContent)
		{
			using (var writer = new StringWriter())
			{
				// Content is written with HtmlEncoder.Default, so values inside tag builders come
				// out encoded.
				htmlContent.WriteTo(writer, HtmlEncoder.Default);
				return writer.ToString();
			}
		}

		/// <summary>
		///     Secure version of Hidden Input helper.
		/// </summary>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="name">The name of the input field.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHidden(this HtmlHelper htmlHelper, string name)
		{
			return SecureHidden(htmlHelper, name, null, (IDictionary<string, object>)null);
		}

		/// <summary>
		///     Secure version of Hidden Input helper.
		/// </summary>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="name">The name of the input field.</param>
		/// <param name="value">The value of the input field.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHidden(this HtmlHelper htmlHelper, string name, object value)
		{
			return SecureHidden(htmlHelper, name, value, (IDictionary<string, object>)null);
		}

		/// <summary>
		///     Secure version of Hidden Input helper.
		/// </summary>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="name">The name of the input field.</param>
		/// <param name="value">The value of the input field.</param>
		/// <param name="htmlAttributes">An object that contains the HTML attributes to set for the element.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHidden(this HtmlHelper htmlHelper, string name, object value,
			object htmlAttributes)
		{
			return SecureHidden(htmlHelper, name, value, HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes));
		}

		/// <summary>
		///     Secure version of Hidden Input helper.
		/// </summary>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="name">The name of the input field.</param>
		/// <param name="value">The value of the input field.</param>
		/// <param name="htmlAttributes">A dictionary that contains the HTML attributes to set for the element.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHidden(this HtmlHelper htmlHelper, string name, object value,
			IDictionary<string, object> htmlAttributes)
		{
			return SecureHiddenHelper(htmlHelper, value, name, htmlAttributes);
		}

		/// <summary>
		///     Strongly-typed, secure version of Hidden Input helper
		/// </summary>
		/// <typeparam name="TModel">The model.</typeparam>
		/// <typeparam name="TProperty">The property for the model.</typeparam>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="expression">The expression of the particular property from the field input.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHiddenFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper,
			Expression<Func<TModel, TProperty>> expression)
		{
			return SecureHiddenFor(htmlHelper, expression, (IDictionary<string, object>)null);
		}

		/// <summary>
		///     Strongly-typed, secure version of Hidden Input helper
		/// </summary>
		/// <typeparam name="TModel">The model.</typeparam>
		/// <typeparam name="TProperty">The property for the model.</typeparam>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="expression">The expression of the particular property from the field input.</param>
		/// <param name="htmlAttributes">An object that contains the HTML attributes to set for the element.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHiddenFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper,
			Expression<Func<TModel, TProperty>> expression, object htmlAttributes)
		{
			return SecureHiddenFor(htmlHelper, expression, HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes));
		}

		/// <summary>
		///     Strongly-typed, secure version of Hidden Input helper
		/// </summary>
		/// <typeparam name="TModel">The model.</typeparam>
		/// <typeparam name="TProperty">The property for the model.</typeparam>
		/// <param name="htmlHelper">Instance of the HtmlHelper class that extends.</param>
		/// <param name="expression">The expression of the particular property from the field input.</param>
		/// <param name="htmlAttributes">A dictionary that contains the HTML attributes to set for the element.</param>
		/// <returns>The validation token from the key found if it exists in the hidden token form</returns>
		public static HtmlString SecureHiddenFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper,
			Expression<Func<TModel, TProperty>> expression, IDictionary<string, object> htmlAttributes)
		{
			var modelExpressionProvider = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<ModelExpressionProvider>();
			var model = modelExpressionProvider.CreateModelExpression(htmlHelper.ViewData, expression);
			// The value comes from the model expression, and the field name is the expression
			// text, for example "Project.Name".
			return SecureHiddenHelper(htmlHelper, model.Model, htmlHelper.GetExpressionText(expression),
				htmlAttributes);
		}

		/// <summary>
		///     Returns the internal lambda expression name.
		/// </summary>
		public static string GetExpressionText<TModel, TResult>(this IHtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TResult>> expression)
		{
			var modelExpressionProvider = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<ModelExpressionProvider>();
			return modelExpressionProvider.GetExpressionText(expression);
		}

		/// <summary>
		///     Creates a new HtmlString disabling the contained HTML element if the given expression evaluates to true.
		/// </summary>
		/// <param name="expression">The expression used to check if the HtmlString element is to be disabled.</param>
		/// <returns>A new HtmlString for the current instance with the disabled html attribute included if the function evaluates to true.</returns>
		public static HtmlString DisableIf(this HtmlString instance, Func<bool> expression)
		{
			if (expression.Invoke())
			{
				var value = instance.ToString();
				// The attribute goes before the first ">", so it lands on the first tag only.
				// Content with no ">" gives an index of -1, and Insert throws.
				value = value.Insert(value.IndexOf(">", StringComparison.Ordinal), " disabled= \"disabled\"");
				return new HtmlString(value);
			}

			return instance;
		}

		private static HtmlString SecureHiddenHelper(HtmlHelper htmlHelper, object value, string name,
			IDictionary<string, object> htmlAttributes)
		{
			// If the value is a byte array
			if (value is byte[] bValue)
			{
				// A byte array is base64-encoded before both the visible value and the token are
				// built, so both carry the same text.
				value = Convert.ToBase64String(bValue); // base64 encode it
			}

			return InputHelper(htmlHelper, name, value, true, null, htmlAttributes);
		}

		private static HtmlString InputHelper(HtmlHelper htmlHelper, string name, object value, bool setId, string format,
			IDictionary<string, object> htmlAttributes)
		{
			// Applies the current HtmlFieldPrefix. An empty result (no prefix and an empty name)
			// throws.
			var fullHtmlFieldName = htmlHelper.ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(name);
			if (string.IsNullOrEmpty(fullHtmlFieldName))
			{
				throw new ArgumentException("name");
			}

			var stringBuilder = new StringBuilder();


			var hiddenInput = new TagBuilder("input");
			if (htmlAttributes != null)
			{
				hiddenInput.MergeAttributes(htmlAttributes);
			}

			// type and value are merged without replace, so a type or value passed in
			// htmlAttributes wins. The name is always forced to the full field name.
			hiddenInput.MergeAttribute("type", "hidden");
			hiddenInput.MergeAttribute("name", fullHtmlFieldName, true);
			hiddenInput.MergeAttribute("value", htmlHelper.FormatValue(value, format));

			var hiddenToken = new TagBuilder("input");
			hiddenToken.MergeAttribute("type", "hidden");
			// The token field is named "__{field}Token". For "Order.Id" that is "__Order.IdToken",
			// posted alongside "Order.Id".
			hiddenToken.MergeAttribute("name", $"__{fullHtmlFieldName}Token", true);



			// Anonymous requests get no prefix, so their token protects the bare formatted value.
			var user = htmlHelper.ViewContext.HttpContext.User.Identity;
			if (!String.IsNullOrEmpty(user?.Name))
			{
				value = $"{user.Name}_{value}";
			}

			// get the encrypted value of the display string

			var valueBytes = Encoding.Unicode.GetBytes(htmlHelper.FormatValue(value, format));
			// The token is a protected, base64 copy of the display value prefixed with "{user
			// name}_". A check on post-back has to rebuild the same string, with the same format,
			// user prefix, UTF-16 encoding and purpose string, or it will not match. Example: user
			// "u1" and value 42 protect "u1_42".
			var protector = DataProtection.CreateProtector("Protected Hidden Input Token");

			hiddenToken.MergeAttribute("value", Convert.ToBase64String(protector.Protect(valueBytes)));

			if (setId)
			{
				// GenerateId swaps characters not allowed in ids for "_": "Order.Id" gives ids
				// "Order_Id" and "__Order_IdToken".
				hiddenInput.GenerateId(fullHtmlFieldName, "_");
				hiddenToken.GenerateId($"__{fullHtmlFieldName}Token", "_");
			}

			hiddenInput.TagRenderMode = TagRenderMode.SelfClosing;
			hiddenToken.TagRenderMode = TagRenderMode.SelfClosing;

			stringBuilder.Append(hiddenInput.ToHtmlString());
			stringBuilder.Append(hiddenToken.ToHtmlString());

			return new HtmlString(stringBuilder.ToString());
		}

		public static string SecureHiddenEncrypt(string UserName, string value)
		{
			// The user name is always prefixed here, even when null or empty (giving "_value"),
			// while InputHelper omits the prefix for an unnamed user. The two only produce the
			// same token when the user has a name.
			var valueBytes = Encoding.Unicode.GetBytes(string.Format("{0}_{1}", UserName, value));
			// The purpose string must stay identical to the one in InputHelper, or tokens made
			// here and there cannot be checked against each other.
			var protector = DataProtection.CreateProtector("Protected Hidden Input Token");

			var retVal = Convert.ToBase64String(protector.Protect(valueBytes));

			return retVal;
		}

		#endregion

		/// <summary>
		///     Return IHtmlContent that includes a list of <input type="hidden"> controls for each Model Property. Exclusions are
		///     allowed for any property that is included as a Navigation Property.
		///     The IHtmlContent are generated fo all items in the Model and allows for excluding 0 or more properties that
		///     exist on the Model class.
		///     The Html generated exludes any property that has a navigation attribute or type of collection.
		///     This method is meant to be used as support for long type operations that need to view previous input in a form
		///     that is made secure via the SecureHidden and HiddenSecureFor() controls.
		/// </summary>
		/// <typeparam name="TModel">Model being used by the View.</typeparam>
		/// <typeparam name="TProperty">Model Property</typeparam>
		/// <param name="htmlHelper">Variable instance of HtmlHelper</param>
		/// <param name="expression">Expression for Model</param>
		/// <param name="exclude">Expression of properties to exclude from generation.</param>
		/// <returns>HTML content of Hidden Input for each Model item that was not excluded.</returns>
		/// <example>
		/// <form id="editForm" action='@Url.Action("Edit")' method="post" accept-charset="utf-8">
		///	    @Html.AntiForgeryToken()
		///     @Html.HiddenForAll(model => model.Project.ProjectType, 
		///     									model => model.Project.ProjectContact.ContactAccount, 
		///     									model => model.Project.ProjectContact.Manager) 
		///	</form>
		///	<form id="editForm" action='@Url.Action("Edit")' method="post" accept-charset="utf-8">
		///     @Html.AntiForgeryToken()
		///     @Html.HiddenForAll(model => model.Project.ProjectContact)
		/// </form>
		/// </example>
		public static IHtmlContent HiddenForAll<TModel, TProperty>(
			this IHtmlHelper<TModel> htmlHelper,
			Expression<Func<TModel, TProperty>> expression,
			params Expression<Func<TModel, object>>[] exclude)
		{
			// get the prexif
			var currentPrefix = htmlHelper.ViewData.TemplateInfo.HtmlFieldPrefix;

			try
			{
				// get the extpression text
				var textexpr = new[] { currentPrefix, htmlHelper.GetExpressionText(expression) };
				// Blank parts are dropped so there is no leading dot when there is no prefix.
				var MajorExpr =
					string.Join(".", textexpr.Where(a => !string.IsNullOrWhiteSpace(a)));


				if (!string.IsNullOrWhiteSpace(MajorExpr))
                    MajorExpr += ".";

				// MajorExpr already holds the prefix, so it is cleared here to stop Hidden()
				// prepending it a second time. The finally block restores it, even on a throw.
				// Example: prefix "Order" and m => m.Project give "Order.Project.", then
				// "Order.Project.Name".
				htmlHelper.ViewData.TemplateInfo.HtmlFieldPrefix = "";

				// get the actual model model
				var model = expression.Compile().Invoke(htmlHelper.ViewData.Model);

				// get the attribute to know if the class we have is the class for a nabview properiy.
				var fkType = typeof(ForeignKeyAttribute);

				// get the attribute names.
				var attributes = exclude.Select(a =>
					htmlHelper.GetExpressionText(a).Split('.').Last()).ToArray();

				var retVal = "";

				// A null model yields empty content, not an error.
				if (model == null)
					return new HtmlString(retVal);

				// get all properties and iterate.
				foreach (var prop in model.GetType().GetProperties())
				{
					// do not include navigation properties or lists of types
					// do not include any properties that are exclused.
					if (prop.GetCustomAttribute(fkType) != null ||
						 (prop.PropertyType.FullName ?? "").Contains("System.Collections.Generic") ||
						attributes.Contains(prop.Name)) continue;

					
					// Properties with [ForeignKey], a System.Collections.Generic type, or a name
					// in the exclusion list have already been skipped. Exclusions match on the
					// last name segment only, so excluding m => m.A.Name also excludes a Name
					// property here. Properties with no public getter are skipped as well.
					var getter = prop.GetGetMethod();
					if (getter == null)
						continue;

					// A throw from the ACL lookup or the getter skips only that property and does
					// not abort the whole list.
					try
					{
						// Only properties at ACL level None or ReadOnly are written. These are
						// plain hidden inputs without a token.
						var accessLevel = prop.AclAccessLevel();
						if (accessLevel == AclType.None || accessLevel == AclType.ReadOnly)
						{
							var propValue = getter.Invoke(model, null);
							retVal += htmlHelper
								.Hidden($"{MajorExpr}{prop.Name}", propValue)
								.ToHtmlString();
							retVal += "\r\n";
						}
					}
					catch (Exception)
					{
					}
				}

				return new HtmlString(retVal);
			}
			finally
			{
				// reset the prefix after building string.
				htmlHelper.ViewData.TemplateInfo.HtmlFieldPrefix = currentPrefix;
			}
		}

		/// <summary>
		///     Return absolute url
		/// </summary>
		/// <param name="url">The URL helper of the current request</param>
		/// <param name="controllerName">controllerName</param>
		/// <param name="actionName">actionName</param>
		/// <param name="routeValues">routeValues</param>
		/// <returns></returns>
		public static string AbsoluteAction(this UrlHelper url, string actionName, string controllerName,
			object routeValues)
		{
			// Passing the request scheme makes Url.Action return an absolute URL with host.
			return url.Action(actionName, controllerName, routeValues, url.ActionContext.HttpContext.Request.Scheme);
		}

		public class GridWindowOptions
		{
			public class SearchField
			{
				public string fieldName { get; set; } = "";
				public string labelText { get; set; } = "";
			}

			public GridWindowOptions()
			{
				FocusSearchOnOpen = true;
				secondarySearchFields = new();
			}

			public bool FocusSearchOnOpen { get; set; }

			public List<SearchField> secondarySearchFields { get; set; }

			public string? PreSearchHTML { get; set; }

			public string? DataBoundOverride { get; set; }

			public string? DefaultLabel { get; set; } = "";
		}

		public static WindowBuilder GridWindow<TModel, T>(this IHtmlHelper<TModel> htmlHelper,
			string Name,
			string SearchField,
			GridBuilder<T> grid,
			GridWindowOptions? options = null)
			where T : class
		{
			// Without options, the primary label uses DefaultLabel "". An empty label is shown,
			// not the field name, because ?? only falls back on null.
			options ??= new GridWindowOptions();

			List<GridWindowOptions.SearchField> searchFields = new();
			searchFields.Add(new() { fieldName = SearchField, labelText = options.DefaultLabel });
			searchFields.AddRange(options.secondarySearchFields);

			// Control names derive from Name: grid "grid{Name}" and window "win{Name}". Search
			// buttons on other helpers open the window by that id.
			var gridname = "grid" + Name;
			var winname = "win" + Name;

			var retVal = htmlHelper.Kendo().Window().Visible(false).Draggable().Modal(true).Name(winname);


			// DataBound defaults to gridWindowSelectSingle unless DataBoundOverride is set.
			grid.Name(gridname).Events(e => e.DataBound(options.DataBoundOverride ?? "gridWindowSelectSingle"));


			var javaFunctions = "";

			var html = $"<div class=\"form-horizontal\">";

			if (options.PreSearchHTML != null) html += options.PreSearchHTML;

			// i counts from 0 and includes the primary field, so the first secondary field gets id
			// "{Name}1", the next "{Name}2". Example: Name "Cust" gives "Cust_Search",
			// "Cust1_Search", and so on. A secondary field whose name equals SearchField is
			// handled as the primary one and reuses its ids.
			var i = 0;
			foreach (var sf in searchFields)
			{
				var fld = "";

				var fldname = sf.fieldName;
				if (fldname != SearchField)
				{
					fld = i.ToString();
				}


				var id = Name + fld;
				var lbl = id + "_Label";
				var search = id + "_Search";
				var clickevent = search + "Click";
				var keydown = search + "KeyDown";
				var searchBoxFocus = search + "Focus";

				html += "<br/>";
				html += "<div class=\"row\">";
				html += "<div class=\"col-md-11\">";
				html += $"<label class='col-md-3' id={lbl}>{sf.labelText ?? sf.fieldName}:</label>";
				html += "<div class=\"col-md-9\">";
				html += "<div class=\"input-group\">";
				html += $"<input id={search} class=\"tcx-k-textbox\" onkeydown=\"enterKeyDown(event, {keydown})\" />";
				html += "<span class=\"input-group-btn\">";
				html +=
					$"<button class=\"btn btn-default\" type=\"button\" onclick=\"{clickevent}();\"><span class='fa fa-search'></span></button>";
				html += "</span>";
				html += "</div>";
				html += "</div>";
				html += "</div>";
				html += "</div>";

				if (fldname == SearchField)
				{
					// The primary field name sits in a page-level variable whose name is handed to
					// kendoGridHeaderClick. Secondary fields pass their name as a literal.
					var fldvar = id + "_Field";

					javaFunctions += "" +
						"<script type=\"text/javascript\">" +
						"var " + fldvar + " = '" + fldname + "';\r\n" +
						"function " + clickevent + "() {" +
						"var value = $('#" + search +
						"').val();\r\n" +
						"kendoGridSetFilter('#" + gridname + "', " + fldvar + ", value)}\r\n" +
						"function " + keydown + "() {" + clickevent + "();}\r\n" +
						"function " + searchBoxFocus + "() {" +
						"$('#" + search + "').focus();}\r\n" +
						"$(document).ready(function(){" +
						"kendoGridHeaderClick('#" + gridname + "', '#" + lbl + "', '" + fldvar + "');});" +
						"</script>";
					// Focus-on-open is wired only for the primary search box.
					if (options.FocusSearchOnOpen)
						retVal.Events(e => e.Activate(searchBoxFocus));
				}
				else
				{
					javaFunctions += "" +
						"<script type=\"text/javascript\">" +
						"function " + clickevent + "() {" +
						"var value = $('#" + search + "').val();\r\n" +
						"kendoGridSetFilter('#" + gridname + "', \"" + fldname + "\", value)}\r\n" +
						"function " + keydown + "() {" + clickevent + "();}\r\n" +
						"</script>";
				}

				i++;
			}

			html += "</div>";
			// The grid is rendered into the content here, so all grid configuration must be done
			// before this call.
			retVal.Content(html +
			               "<br/>" +
			               "<div style='width:99%;'>" + grid.ToHtmlString() + "</div>" +
			               javaFunctions);

			return retVal;
		}

		public static Dictionary<string, string[]> ModelStateErrors(this ModelStateDictionary ModelState)
		{
			if (!ModelState.IsValid)
			{
				var modelStateErrors = ModelState
					.Where(m => m.Value != null && m.Value.Errors.Count > 0).ToList();
				var errors = modelStateErrors
					.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Errors
						.Select(e => e.ErrorMessage).ToArray());
				return errors;
			}
			else
			{
				return new Dictionary<string, string[]>();
			}
		}

		public static bool IsDebug(this HtmlHelper htmlHelper)
		{
			return Debugger.IsAttached;
		}

		#region Timepicker helper

		public enum TimeIntervals
		{
			OneMinute = 1,
			FiveMinute = 5,
			TenMinute = 10
		}

		public class TalreniaTimePickerOptions
		{
			public TimeIntervals IntervalLength { get; set; }
		}

		public static HtmlString TalreniaTimePicker<TModel>(this IHtmlHelper<TModel> helper, string modelProperty, int intervalMinutes)
		{
			// intervalMinutes must be positive: zero throws DivideByZeroException, and values over
			// 60 give n = 0 and an empty list. It is expected to divide 60. Example: 15 gives n =
			// 4 and 96 entries from 00:00 to 23:45.
			var n = 60 / intervalMinutes;

			List<TimeSpan> timeIntervals = Enumerable.Range(0, 24 * n).Select(x => TimeSpan.FromMinutes(x * intervalMinutes)).ToList();

			string htmlComponent = @"<input list=""" + modelProperty + @"List" + @""" id=""" + modelProperty + @"ListValue"" class=""form-control"" /><datalist id=""" + modelProperty + @"List" + @""">";

			foreach (TimeSpan ts in timeIntervals)
			{
				// "hh" on a TimeSpan is the hours part, 00–23, so values are 24-hour.
				htmlComponent += @"<option value=""" + ts.ToString(@"hh\:mm") + @""">";
			}

			htmlComponent += @"</datalist>";

			var retval = new HtmlString(htmlComponent);

			return retval;
		}

		public static List<SelectListItem> GetTimePickerValues(int intervalMinutes)
		{
			var n = 60 / intervalMinutes;

			List<TimeSpan> timeIntervals = Enumerable.Range(0, 24 * n).Select(x => TimeSpan.FromMinutes(x * intervalMinutes)).ToList();

			List<SelectListItem> listItems = timeIntervals.Select(a =>
			{
				var selectListItem = new SelectListItem();
				var date = DateTime.Today;
				date = date.Add(a);
				// The text is 12-hour while the value stays 24-hour. Example: 13:30 shows "01:30
				// PM" with value "13:30".
				selectListItem.Text = date.ToString(@"hh\:mm tt");
				selectListItem.Value = a.ToString(@"hh\:mm");
				return selectListItem;
			}).ToList();


			return listItems;
		}

		public static DateTime? CalculateDateTime(DateTime? Date, DateTime? Time)
		{
			DateTime? newDateTime;

			// Seconds and smaller parts are dropped. If either input is null the result is null.
			// The result has unspecified Kind.
			if (Date != null && Time != null)
				newDateTime = new DateTime(Date.Value.Year, Date.Value.Month, Date.Value.Day, Time.Value.Hour,
					Time.Value.Minute, 0);
			else
				newDateTime = null;


			return newDateTime;
		}

		#endregion

		#region Typeahead helpers

		public static HtmlString talreniaSearch<TModel>(this IHtmlHelper<TModel> helper, string modelProperty,
			string dataTextField, string actionName, string actionController, string changeEvent,
			string searchWindow)
		{
			return talreniaSearch(helper, modelProperty, dataTextField, actionName, actionController, changeEvent,
				searchWindow, null);
		}

		public class TalreniaSearchOptions
		{
			public TalreniaSearchOptions()
			{
				Type = HttpVerbs.Get;
			}

			public HttpVerbs Type { get; set; }
			public string FieldDataHandler { get; set; }
			public string ReadyHandler { get; set; }

			public bool AutoFillSearch { get; set; }
		}

		public static HtmlString talreniaSearch<TModel>(this IHtmlHelper<TModel> helper, string modelProperty,
			string dataTextField, string actionName, string actionController, string changeEvent,
			string searchWindow, string? selectEventHandler, TalreniaSearchOptions? options = null)
		{
			options ??= new TalreniaSearchOptions();

			// Every element id and script function name is derived from modelProperty. It must
			// therefore be usable inside a JavaScript identifier (no dots), and two search boxes
			// with the same modelProperty on one page collide.
			var fieldData = modelProperty + "FieldData";
			var selectEvent = modelProperty + "FieldSelect";
			var changeKey = modelProperty + "Key";
			var onChange = changeKey + "(event)";

			var btnSearchClick = "btn" + modelProperty + "Click";
			var btnSearch = "btn" + modelProperty;


			var searchBinDiv = helper.Kendo().AutoComplete()
				.Name(modelProperty)
				.Value(helper.Value(modelProperty))
				.DataTextField(dataTextField)
				.DataSource(d =>
				{
					d.ServerFiltering(true);
					d.Read(r => r
                        .Action(actionName, actionController)
                        .Data(fieldData)
						.Type(options.Type)
					);
					d.Read(r => r
						.Action(actionName, actionController)
						.Data(fieldData)
					);
				})
				.Events(e => e
					.Select(selectEvent)
					.Change(changeEvent)
				).HtmlAttributes(new
				{
					@class = "k-input-group",
					onkeydown = onChange
				}).ToHtmlString();


			var html =
				"<div class=\"input-group\">" +
				searchBinDiv +
				"<span class=\"input-group-btn\">" +
				"<button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnSearchClick +
				"();\" id=\"" + btnSearch + "\"><span class=\"fa fa-search\"></span></button>" +
				"</span>" +
				"</div>"
				;


			// The script is emitted before the widget markup, so the handler functions named in
			// the widget's events exist when its initialisation script runs.
			var javaScript = @"
<script type=""text/javascript"">
function " + fieldData + "() { ";
			// A FieldDataHandler's return value replaces the default { text } read parameters
			// entirely.
			if (options.FieldDataHandler != null)
			{
				javaScript += "return " + options.FieldDataHandler + "();";
			}
			else
			{
				javaScript += "return { text: $(\"#" + modelProperty + "\").val()};\r\n";
			}

			// Selecting an item writes its dataTextField into the box before any caller handler
			// runs. Enter is stopped from submitting the form and calls changeEvent instead. The
			// search button expects searchWindow to be the id of a Kendo window.
			javaScript += "}\r\n" +
			              "function " + selectEvent + "(e) { if (e.item == null) return;\r\n" +
			              "var dataRecord = this.dataItem(e.item.index());\r\n" +
			              "$(\"#" + modelProperty + "\").val(dataRecord." + dataTextField + ");\r\n" +
			              (selectEventHandler != null ? selectEventHandler + "(e);\r\n" : "") +
			              "}\r\n" +
			              "function " + changeKey + "(e) { if (e.keyCode === 13){ event.preventDefault();\r\n" +
			              changeEvent + "(e);\r\n}}\r\n" +
			              "function " + btnSearchClick + "() {" +
			              "$(\"#" + searchWindow + "\").data(\"kendoWindow\").open();\r\n" +
			              "gridVirtualReloadAll($(\"#" + searchWindow + "\"));\r\n" +
			              "$(\"#" + searchWindow + "\").data(\"kendoWindow\").center();\r\n" +
			              "}\r\n" +
			              "</script>";


			var scripts = "<script>";
			// ReadyHandler runs on document ready and receives modelProperty as a string.
			if (options.ReadyHandler != null)
			{
				scripts += "$(document).ready(function() { " + options.ReadyHandler + "('" +
				           modelProperty +
				           "'); });";
			}
			scripts += "</script>";

			html = javaScript + html + scripts;
			var retVal = new HtmlString(html);
			return retVal;
		}


		public static HtmlString talreniaSearchInfo<TModel>(this IHtmlHelper<TModel> helper, string modelProperty,
			string dataTextField, string actionName, string actionController, string changeEvent,
			string searchWindow, string infoButtonMethod, TalreniaSearchOptions? options = null)
		{
			options ??= new TalreniaSearchOptions();
			var fieldData = modelProperty + "FieldData";
			var selectEvent = modelProperty + "FieldSelect";
			var changeKey = modelProperty + "Key";
			var onChange = changeKey + "(event)";

			var btnSearchClick = "btn" + modelProperty + "Click";
			var btnSearch = "btn" + modelProperty;


			var searchBinDiv = helper.Kendo().AutoComplete()
				.Value(helper.Value(modelProperty))
				.Name(modelProperty)
				.DataTextField(dataTextField)
				.DataSource(d =>
				{
					d.ServerFiltering(true);
					d.Read(r => r
						.Action(actionName, actionController)
						.Data(fieldData)
						.Type(options.Type)
					);
					d.Read(r => r
						.Action(actionName, actionController)
						.Data(fieldData)
					);
				})
				.Events(e => e
					.Select(selectEvent)
					.Change(changeEvent)
				).HtmlAttributes(new
				{
					@class = "k-input-group",
					onkeydown = onChange
				}).ToHtmlString();


			var html =
				"<div class=\"input-group\">" +
				searchBinDiv +
				"<span class=\"input-group-btn\">" +
				"<button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnSearchClick +
				"();\" id=\"" + btnSearch + "\"><span class=\"fa fa-search\"></span></button>" +
				"<button class=\"btn btn-primary\" type=\"button\" onclick=\"" + infoButtonMethod +
				"();\"><span class=\"fa fa-search-plus\"></span></button>" +
				"</span>" +
				"</div>";


			var javaScript = @"
<script type=""text/javascript"">
function " + fieldData + "() { ";
			if (options.FieldDataHandler != null)
			{
				javaScript += "return " + options.FieldDataHandler + "();";
			}
			else
			{
				javaScript += "return { text: $(\"#" + modelProperty + "\").val()};\r\n";
			}

			// In this variant Enter calls changeEvent with no argument. AutoFillSearch copies the
			// box text into "{modelProperty}_Search", which matches a GridWindow built with Name
			// equal to modelProperty.
			javaScript += "}\r\n" +
			              "function " + selectEvent + "(e) { if (e.item == null) return;\r\n" +
			              "var dataRecord = this.dataItem(e.item.index());\r\n" +
			              "$(\"#" + modelProperty + "\").val(dataRecord." + dataTextField + ");\r\n" +
			              "}\r\n" +
			              "function " + changeKey + "(e) { if (e.keyCode === 13){ event.preventDefault();\r\n" +
			              changeEvent + "();\r\n}}\r\n" +
			              "function " + btnSearchClick + "() {" +
			              "$(\"#" + searchWindow + "\").data(\"kendoWindow\").open();\r\n" +
			              (options.AutoFillSearch
				              ? "$(\"#" + modelProperty + "_Search\").val($(\"#" + modelProperty + "\").val())\r\n"
				              : "") +
			              "gridVirtualReloadAll($(\"#" + searchWindow + "\"));\r\n" +
			              "$(\"#" + searchWindow + "\").data(\"kendoWindow\").center();\r\n" +
			              "}\r\n" +
			              "</script>";

			html = javaScript + html;
			var retVal = new HtmlString(html);
			return retVal;
		}

		public static HtmlString talreniaSearchGoto<TModel>(this IHtmlHelper<TModel> helper, string modelProperty,
			string dataTextField, string actionName, string actionController, string changeEvent,
			string selectEventHandler, string searchWindow, string editActionController, string editIDField,
			TalreniaSearchOptions? options = null)
		{
			options ??= new TalreniaSearchOptions();
			var fieldData = modelProperty + "FieldData";
			var selectEvent = modelProperty + "FieldSelect";
			var changeKey = modelProperty + "Key";
			var onChange = changeKey + "(event)";

			var btnSearchClick = "btn" + modelProperty + "Click";
			var btnSearch = "btn" + modelProperty;
			// The go-to button has an onclick handler but no id.
			var btngoTo = "btn" + modelProperty + "GotoClick";

			var searchBinDiv = helper.Kendo().AutoComplete()
				.Name(modelProperty)
				.Value(helper.Value(modelProperty))
				.DataTextField(dataTextField)
				.DataSource(d =>
				{
					d.ServerFiltering(true);
					d.Read(r => r
						.Action(actionName, actionController)
						.Data(fieldData)
						.Type(options.Type)
					);
					d.Read(r => r
						.Action(actionName, actionController)
						.Data(fieldData)
					);
				})
				.Events(e => e
					.Select(selectEvent)
					.Change(changeEvent)
				).HtmlAttributes(new
				{
					@class = "k-input-group",
					onkeydown = onChange
				}).ToHtmlString();


			var html = "<div class=\"input-group\">" + searchBinDiv + "<span class=\"input-group-btn\">" +
			           "<button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnSearchClick + "();\" id=\"" +
			           btnSearch +
			           "\"><span class=\"fa fa-search\"></span></button>" +
			           "<button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btngoTo +
			           "();\"><span class=\"fas fa-share-square\"></span></button>" +
			           "</span>" +
			           "</div>";


			// This variant always sends only { text } and ignores FieldDataHandler and
			// ReadyHandler. The go-to button opens "{Edit URL}/{id}" in a new tab, using the id
			// from the editIDField element and a client-side Url.Action function.
			var javaScript = "\r\n" +
			                 "<script type=\"text/javascript\">\r\n" +
			                 "function " + fieldData + "() { return { text: $(\"#" + modelProperty + "\").val()};\r\n" +
			                 "}\r\n" +
			                 "function " + selectEvent + "(e) { if (e.item == null) return;\r\n" +
			                 "var dataRecord = this.dataItem(e.item.index());\r\n" +
			                 "$(\"#" + modelProperty + "\").val(dataRecord." + dataTextField + ");\r\n" +
			                 (selectEventHandler != null ? selectEventHandler + "(e);\r\n" : "") +
			                 "}\r\n" +
			                 "function " + changeKey + "(e) { if (e.keyCode === 13){ event.preventDefault();\r\n" +
			                 changeEvent + "(e);\r\n}}\r\n" +
			                 "function " + btnSearchClick + "() {" +
			                 "$(\"#" + searchWindow + "\").data(\"kendoWindow\").open();\r\n" +
			                 "gridVirtualReloadAll($(\"#" + searchWindow + "\"));\r\n" +
			                 "$(\"#" + searchWindow + "\").data(\"kendoWindow\").center();\r\n" +
			                 "}\r\n" +
			                 "function " + btngoTo + "() {parent.window.open(Url.Action(\"Edit\", \"" +
			                 editActionController + "\") + \"/\" + $(\"#" + editIDField + "\").val(), '_blank');\r\n" +
			                 "}\r\n" +
			                 "</script>";

			html = javaScript + html;
			var retVal = new HtmlString(html);
			return retVal;
		}

		#endregion

		#region Transaction Search Grid Helpers

		public static FilterDescriptorCollection
			ListToFilterDescriptorCollection(IEnumerable<FilterDescriptor> filters)
		{
			var retVal = new FilterDescriptorCollection();

			foreach (var filter in filters)
			{
				retVal.Add(filter);
			}

			return retVal;
		}

		#endregion

		#region Code Helpers

		public static List<SelectListItem> GetCodes<T>(DbSet<T> dbset, string CurrentValue = null,
			bool ShowInvalid = false, bool ShowBlank = false,
			bool ShowCode = false, Expression<Func<T, bool>> Filter = null)
			where T : class, ICode
		{
			// Only active codes are listed, sorted by Sequence and then Description. Filter
			// narrows the list further and never widens it.
			var result = dbset.Where(c => c.Active);
			if (Filter != null)
				result = result.Where(Filter);


			var LookupValues = result.OrderBy(c => c.Sequence).ThenBy(c => c.Description).Select(c => new SelectListItem
			{
				Text = ShowCode ? c.Code : c.Description,
				Value = c.Code ?? ""
			}).ToList();

			// The blank entry goes first and only when no item already has an empty value.
			if (ShowBlank)
			{
				if (!LookupValues.Any(a => (a.Value ?? "") == ""))
					LookupValues.Insert(0,
						new SelectListItem() { Text = "", Value = "" });
			}

			// A null or empty CurrentValue adds no invalid row. Otherwise a current value missing
			// from the list is appended as "{value} - Invalid" so it can still be selected.
			if (ShowInvalid && !string.IsNullOrEmpty(CurrentValue))
			{
				if (!LookupValues.Any(a => a.Value == CurrentValue))
					LookupValues.Add(new SelectListItem() { Text = CurrentValue + " - Invalid", Value = CurrentValue });
			}

			return LookupValues;
		}

		public static List<SelectListItem> GetSysCodes<T>(DbSet<T> dbset, string? CurrentValue = null,
			bool ShowInvalid = false, bool ShowBlank = false)
			where T : class, ISysCode
		{
			var LookupValues = dbset.Where(c => c.Active).OrderBy(c => c.Sequence).ThenBy(c => c.Description)
				.Select(c => new SelectListItem
				{
					Text = c.Description,
					Value = c.SysValue ?? ""
				}).ToList();

			if (ShowBlank)
			{
				if (!LookupValues.Any(a => (a.Value ?? "") == ""))
					LookupValues.Insert(0,
						new SelectListItem() { Text = "", Value = "" });
			}


			if (ShowInvalid && !string.IsNullOrEmpty(CurrentValue))
			{
				if (!LookupValues.Any(a => a.Value == CurrentValue))
					LookupValues.Add(new SelectListItem() { Text = CurrentValue + " - Invalid", Value = CurrentValue });
			}

			return LookupValues;
		}

		public static List<SelectListItem> GetFieldCodes<T>(DbSet<T> dbset, Expression<Func<T, SelectListItem>> CodeField,
			Expression<Func<T, bool>> Where,
			string CurrentValue = null,
			bool ShowInvalid = false, bool ShowBlank = false,
			bool ShowCode = false) where T : class
		{
			// A null Where lists every row.
			Where ??= a => true;

			// Sorted by Text after projection, not by Sequence.
			var Codes = dbset.Where(Where).Select(CodeField).OrderBy(a => a.Text).ToList();


			if (ShowBlank)
			{
				if (!Codes.Any(a => (a.Value ?? "") == ""))
					Codes.Insert(0,
						new SelectListItem() { Text = "", Value = "" });
			}

			if (ShowInvalid && !string.IsNullOrEmpty(CurrentValue))
			{
				if (!Codes.Any(a => a.Value == CurrentValue))
					Codes.Add(new SelectListItem() { Text = CurrentValue + " - Invalid", Value = CurrentValue });
			}

			return Codes;
		}

		public static List<SelectListItem> GetSelectList(List<SelectListItem> codes, string CurrentValue = null,
			bool ShowInvalid = false, bool ShowBlank = false)
		{
			// The list passed in is modified in place and returned.
			if (ShowBlank)
			{
				if (!codes.Any(a => ((a.Value ?? "") == "")))
					codes.Insert(0,
						new SelectListItem() { Text = "", Value = "" });
			}

			if (ShowInvalid && !string.IsNullOrEmpty(CurrentValue))
			{
				if (!codes.Any(a => a.Value == CurrentValue))
					codes.Add(new SelectListItem() { Text = CurrentValue + " - Invalid", Value = CurrentValue });
			}

			return codes;
		}

		#endregion

		public static int? TryParseInt(this string value)
		{
			// Null, non-numeric and out-of-range input all give null. Parsing uses the current
			// culture.
			if (int.TryParse(value, out var field))
				return field;
			return null;
		}

		public static async Task ParallelForEachAsync<T>(
			IEnumerable<T> source, ParallelOptions parallelOptions, Func<T, Task> asyncAction)
		{
			// asyncAction gets no cancellation token. Cancelling through parallelOptions only
			// stops new items from starting.
			await Parallel.ForEachAsync(source, parallelOptions, async (item, cancellationToken) =>
			{
				await asyncAction(item).ConfigureAwait(false);
			});
		}

		#region Spinner

		public static HtmlString TalreniaSpinner(this IHtmlHelper htmlHelper, string iconClass = null,
			bool fontAwesome5 = false, string? id = null)
		{
			var iconList = "fa-solid fa-circle-notch";
			if (iconClass != null)
			{
				// Example: iconClass "fa-spinner" with fontAwesome5 gives "fa fa-spinner",
				// otherwise "fa-solid fa-spinner".
				iconList = fontAwesome5 ? "fa " : "fa-solid ";
				iconList += iconClass;
			}

			// The spinner starts with the "hidden" class, and the id attribute is emitted only
			// when id is given.
			var html =
				$"<span {(id == null ? "" : "id='" + id + "'")} class=\"{iconList} talrenia-spin hidden\" ></span>";

			return new HtmlString(html);
		}

		#endregion
	}
}
