/*
 * Tests of the Kendo extensions. Queries on the seeded CodeRow table run through
 * ToDataSourceResultAsync and its GroupFix variant, and a page rendered by the shared TestApp
 * checks the search window and search-box markup. Request keeps active rows whose Description
 * contains Code (rows 1 to 6), sorts them by Amount descending (6, 5, 4, 3, 2, 1) and pages them
 * two at a time.
 */
using System.ComponentModel;
using Kendo.Mvc;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json;
using Talrenia.AspNetCore.Mvc.KendoExtensions;

namespace Talrenia.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// xUnit builds one TestApp for the class and passes it to each test instance.
    /// </summary>
    public class KendoTests : IClassFixture<TestApp>
    {
        private readonly TestApp app;

        public KendoTests(TestApp app)
        {
            this.app = app;
        }

        /// <summary>
        /// Only the page and groups vary per call. Callers may change PageSize or add aggregates
        /// afterwards. Active is compared with the string true.
        /// </summary>
        private static DataSourceRequest Request(int page, params GroupDescriptor[] groups) => new DataSourceRequest
        {
            Page = page,
            PageSize = 2,
            Filters = ExtensionMethods.ListToFilterDescriptorCollection(new[] { new FilterDescriptor("Active", FilterOperator.IsEqualTo, "true"), new FilterDescriptor("Description", FilterOperator.Contains, "Code") }),
            Sorts = { new SortDescriptor { Member = "Amount", SortDirection = ListSortDirection.Descending } },
            Groups = groups
        };

        private static string Json(object? value) => JsonConvert.SerializeObject(value);

        [Fact]
        public async Task DataSourceResult_FiltersCountsSortsAndPages()
        {
            using var db = TestDb.Seeded();
            var result = await db.Codes.ToDataSourceResultAsync(Request(2), CancellationToken.None);
            Assert.Equal(6, result.Total);
            // Page 2 of 6, 5, 4, 3, 2, 1 at two per page is 4 and 3, while Total counts all six
            // filtered rows.
            Assert.Equal(new[] { 4, 3 }, result.Data!.Cast<CodeRow>().Select(c => c.Id));
            Assert.Null(result.Errors);
        }

        [Fact]
        public async Task DataSourceResult_GroupsPageAndAggregatesEachGroup()
        {
            using var db = TestDb.Seeded();
            var request = Request(1, new GroupDescriptor { Member = "Kind" });
            request.PageSize = 4;
            request.Aggregates.Add(new AggregateDescriptor { Aggregates = { new AggregateFunction { Member = "Amount", Method = AggregateMethod.Sum }, new AggregateFunction { Member = "Id", Method = AggregateMethod.Count } } });
            var result = await db.Codes.ToDataSourceResultAsync(request, CancellationToken.None);

            Assert.Equal(6, result.Total);
            // Aggregates cover all filtered rows, not just the page: the Amount sum is 1 + … + 6 =
            // 21 and the count is 6.
            Assert.Equal(new object[] { 21m, 6 }, result.AggregateResults!.Select(a => a.Value));
            var groups = result.Data!.Cast<AggregateFunctionsGroup>().ToList();
            Assert.Equal(new object[] { "even", "odd" }, groups.Select(g => g.Key));
            // Rows are ordered by group key first and then by Amount descending, giving even 6, 4,
            // 2 and odd 5, 3, 1. The page of four takes 6, 4, 2 and 5.
            Assert.Equal(new[] { 6, 4, 2 }, groups[0].Items.Cast<CodeRow>().Select(c => c.Id));
            Assert.Equal(new[] { 5 }, groups[1].Items.Cast<CodeRow>().Select(c => c.Id));
            // Group aggregates cover the whole odd group, 5 + 3 + 1 = 9 with a count of 3,
            // although the page holds only row 5.
            Assert.Equal(new object[] { 9m, 3 }, groups[1].Aggregates.Select(a => a.Value));
        }

        [Fact]
        public async Task DataSourceResult_CarriesModelErrors()
        {
            using var db = TestDb.Seeded();
            var state = new ModelStateDictionary();
            state.SetModelValue("Code", "C1", "C1");
            state.AddModelError("Amount", "bad");
            var result = await db.Codes.ToDataSourceResultAsync(Request(1), state, CancellationToken.None);
            // Only keys with errors appear. Code has a value but no error, so it is absent.
            Assert.Equal("{\"Amount\":{\"errors\":[\"bad\"]}}", Json(result.Errors));
        }

        [Fact]
        public async Task GroupFix_GroupsTheRequestedPageAndKeepsItsTotal()
        {
            using var db = TestDb.Seeded();
            var request = Request(2, new GroupDescriptor { Member = "Kind" });
            request.Aggregates.Add(new AggregateDescriptor { Aggregates = { new AggregateFunction { Member = "Amount", Method = AggregateMethod.Sum } } });
            var result = await db.Codes.ToDataSourceResultAsyncGroupFix(request, CancellationToken.None);
            Assert.Equal(6, result.Total);
            Assert.Equal(new object[] { 21m }, result.AggregateResults!.Select(a => a.Value));
            var groups = result.Data!.Cast<AggregateFunctionsGroup>().ToList();
            Assert.Equal(new object[] { "even", "odd" }, groups.Select(g => g.Key));
            // Paging comes before grouping here: page 2 of the Amount order is 4 and 3, which are
            // then split into even and odd. The plain call would page the grouped order instead,
            // giving 2 and 5.
            Assert.Equal(new[] { 4, 3 }, groups.SelectMany(g => g.Items.Cast<CodeRow>()).Select(c => c.Id));
        }

        [Fact]
        public async Task Widgets_RenderSearchWindowAndSearchBoxes()
        {
            var (body, _) = await app.Send("/Test/Widgets");
            Assert.StartsWith("<div id=\"winCust\" name=\"winCust\"><div class=\"form-horizontal\">", body);
            Assert.Contains("<input id=Cust_Search ", body);
            Assert.Contains("<input id=Cust1_Search ", body);
            Assert.Contains("<div id=\"gridCust\" name=\"gridCust\"></div><script>jQuery(function(){jQuery(\"#gridCust\").kendoGrid({\"dataBound\":gridWindowSelectSingle});});</script>", body);
            // The grid's dataBound and the window's activate handler names are fixed strings built
            // from the given names.
            Assert.Contains("jQuery(\"#winCust\").kendoWindow({\"visible\":false,\"draggable\":true,\"modal\":true,\"activate\":Cust_SearchFocus});", body);

            // With no read options, the data source reads /Test/Codes by GET. CustFieldData and
            // CustFieldSelect are named from the field, and custChanged is the change handler
            // passed in.
            Assert.Contains("<input class=\"k-input-group\" id=\"Cust\" name=\"Cust\" onkeydown=\"CustKey(event)\" value=\"\" /><script>jQuery(function(){jQuery(\"#Cust\").kendoAutoComplete({\"dataTextField\":\"Description\","
                + "\"dataSource\":{\"serverFiltering\":true,\"transport\":{\"read\":{\"url\":\"/Test/Codes\",\"data\":CustFieldData,\"type\":\"GET\"}}},\"select\":CustFieldSelect,\"change\":custChanged});});</script>", body);
            // The read options passed to talreniaSearchInfo switch the verb to POST.
            Assert.Contains("{\"url\":\"/Test/Codes\",\"data\":InfoFieldData,\"type\":\"POST\"}", body);
            Assert.Contains("onclick=\"infoOpen();\"", body);
            Assert.Contains("\"select\":GoFieldSelect,\"change\":goChanged", body);
            // The goto button opens the Orders Edit action with the OrderId field's value
            // appended, in a new tab.
            Assert.Contains("function btnGoGotoClick() {parent.window.open(Url.Action(\"Edit\", \"Orders\") + \"/\" + $(\"#OrderId\").val(), '_blank');", body);
        }
    }
}
