/*
 * Serves the example page and JSON endpoints: colour codes with a blank entry requested, a grid
 * request's rows of colours read through the injected database interface, and an echo of the
 * posted amount and time, or ModelState.ToJson's output when the model state is invalid.
 */
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc.KendoExtensions;

public class HomeController : Controller
{
    private readonly IExampleDb db;

    public HomeController(IExampleDb db)
    {
        this.db = db;
    }

    public IActionResult Index() => View();

    public IActionResult Codes() => new JsonNetResult(ExtensionMethods.GetCodes(db.Colours, ShowBlank: true));

    public async Task<IActionResult> Grid(DataSourceRequest request, CancellationToken cancellationToken)
        => new JsonNetResult(await db.Colours.ToDataSourceResultAsync(request, cancellationToken));

    [HttpPost]
    public IActionResult Save(decimal amount, DateTime? when)
        => ModelState.IsValid ? new JsonNetResult(new { amount, when }) : ModelState.ToJson();
}
