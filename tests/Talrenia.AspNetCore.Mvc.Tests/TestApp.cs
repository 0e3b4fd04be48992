/*
 * Shared setup for the tests. It holds a CodeRow entity and an Identity-backed TestDb that can
 * seed seven rows into its own in-memory database. It also holds the models for HTML-helper tests,
 * controllers whose actions render library helpers or drive sign-in, and TestApp, which hosts them
 * on an ASP.NET Core test server. Tests either use TestDb.Seeded directly or call TestApp.Send,
 * which keeps cookies between requests so a sign-in carries over to later calls. Actions return
 * content rather than views, so they build their HTML helpers by hand through Html.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Claims;
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.AspNetCore.Mvc.DependencyInjection;
using Talrenia.AspNetCore.Mvc.Security;
using Talrenia.Common.Models;
using Talrenia.Common.Security;

namespace Talrenia.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// The same rows feed GetCodes through Code and GetSysCodes through SysValue. Kind and Amount
    /// are used for grouping and aggregates.
    /// </summary>
    public class CodeRow : ICode, ISysCode
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? SysValue { get; set; }
        public string Description { get; set; } = "";
        public bool Active { get; set; } = true;
        public int Sequence { get; set; }
        public string Kind { get; set; } = "";
        public decimal Amount { get; set; }
    }

    public interface ITestDb
    {
        DbSet<CodeRow> Codes { get; }
    }

    public class TestDb : IdentityDbContext, ITestDb
    {
        public TestDb(DbContextOptions<TestDb> options) : base(options) { }
        public DbSet<CodeRow> Codes => Set<CodeRow>();

        public static TestDb Seeded()
        {
            // A new GUID name gives each call its own in-memory database, so seeded tests never
            // see each other's rows.
            var db = new TestDb(new DbContextOptionsBuilder<TestDb>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
            for (var i = 1; i <= 7; i++)
                db.Codes.Add(new CodeRow { Id = i, Code = "C" + i, SysValue = "S" + i, Description = "Code " + (8 - i), Sequence = i % 3, Kind = i % 2 == 0 ? "even" : "odd", Amount = i, Active = i != 7 });
            db.SaveChanges();
            // The caller owns the returned context and disposes it.
            return db;
        }
    }

    public class Order
    {
        /// <summary>
        /// Defaults give each property a value when a new Order is rendered. Name and Note carry
        /// read-only and read-write Acl marks, CustomerId a ForeignKey mark, and Secret none.
        /// </summary>
        public int Id { get; set; } = 7;
        [Acl(AclType.ReadOnly)] public string Name { get; set; } = "n";
        [Acl(AclType.ReadWrite)] public string Note { get; set; } = "w";
        [ForeignKey("Customer")] public int CustomerId { get; set; } = 3;
        public List<int> Lines { get; set; } = new();
        public string Secret { get; set; } = "s";
    }

    /// <summary>
    /// Helper expressions reach the order through m =&gt; m.Order.
    /// </summary>
    public class Page
    {
        public Order Order { get; set; } = new();
    }

    /// <summary>
    /// A ViewContext needs an IView; this one has no path and renders nothing.
    /// </summary>
    class NoView : IView
    {
        public string Path => "";
        public Task RenderAsync(ViewContext context) => Task.CompletedTask;
    }

    [Authorize(Roles = "Admin")]
    public class SecureController : Controller
    {
        /// <summary>
        /// Report requires the Clerk role in addition to the controller's Admin role.
        /// </summary>
        [Authorize(Roles = "Clerk")]
        public IActionResult Report() => Ok();
        public IActionResult Index() => Ok();
    }

    public class TestController : Controller
    {
        [HttpPost]
        public IActionResult Bind(decimal amount, DateTime? when) => new JsonNetResult(new { amount, when, errors = ModelState.ModelStateErrors() });

        public IActionResult Dates(JsonNetResult.DateFormatMode mode)
        {
            var node = new Node { At = new DateTime(2024, 3, 5, 13, 4, 5, DateTimeKind.Utc) };
            // The node refers to itself, so serializing it meets a reference loop. The date mode
            // comes from the request, and the custom format is dd.MM.yyyy.
            node.Self = node;
            return new JsonNetResult(node) { DateFormat = mode, CustomDateFormat = "dd.MM.yyyy" };
        }

        /// <summary>
        /// Read target for the search widgets' data sources; it returns an empty 200.
        /// </summary>
        public IActionResult Codes() => Ok();

        public IActionResult Widgets()
        {
            var html = Html(new Page());
            var grid = html.Kendo().Grid<CodeRow>();
            var options = new ExtensionMethods.GridWindowOptions { secondarySearchFields = { new() { fieldName = "Kind", labelText = "Kind" } } };
            return Page(html.GridWindow("Cust", "Code", grid, options),
                html.talreniaSearch("Cust", "Description", "Codes", "Test", "custChanged", "winCust"),
                html.talreniaSearchInfo("Info", "Description", "Codes", "Test", "infoChanged", "winCust", "infoOpen", new() { Type = Kendo.Mvc.HttpVerbs.Post }),
                html.talreniaSearchGoto("Go", "Description", "Codes", "Test", "goChanged", "goSelected", "winCust", "Orders", "OrderId"));
        }

        public IActionResult Hidden()
        {
            // The request user is named u1, the same name passed to SecureHiddenEncrypt below, so
            // the two outputs can be compared.
            HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "u1") }, "test"));
            var html = Html(new Page());
            html.ViewData.TemplateInfo.HtmlFieldPrefix = "Outer";
            var all = html.HiddenForAll(m => m.Order, m => m.Order.Secret);
            // The prefix is captured after HiddenForAll to show whether Outer is still set. It is
            // then cleared, so the later helpers run with no prefix.
            var prefix = new HtmlString("|prefix " + html.ViewData.TemplateInfo.HtmlFieldPrefix + "|");
            html.ViewData.TemplateInfo.HtmlFieldPrefix = "";
            return Page(all, prefix,
                html.SecureHidden("Amount", 42).DisableIf(() => true),
                html.SecureHiddenFor(m => m.Order.Id),
                new HtmlString("|" + ExtensionMethods.SecureHiddenEncrypt("u1", "9")));
        }

        public IActionResult Scripts() => Page(JwtHelper.GetScriptTags(Html(new Page())));

        /// <summary>
        /// Creates u1 without a password and signs in with a non-persistent cookie, which Send
        /// keeps for later requests.
        /// </summary>
        public async Task<IActionResult> SignIn([FromServices] UserManager<IdentityUser> users, [FromServices] SignInManager<IdentityUser> signIn)
        {
            var user = new IdentityUser("u1");
            await users.CreateAsync(user);
            await signIn.SignInAsync(user, false);
            return Ok();
        }

        public async Task<IActionResult> DeleteUser([FromServices] UserManager<IdentityUser> users)
        {
            // The client can still hold a sign-in cookie for u1 after this, so later requests
            // carry it for a user that no longer exists.
            await users.DeleteAsync((await users.FindByNameAsync("u1"))!);
            return Ok();
        }

        public async Task<IActionResult> Refresh()
        {
            await HttpContext.RefreshLoginAsync<IdentityUser>();
            // Returns the session value logincookielastrefresh, or an empty string when the
            // session has none.
            return Content(HttpContext.Session.GetString("logincookielastrefresh") ?? "");
        }

        /// <summary>
        /// The cast needs the concrete UrlHelper, which MVC hands out when endpoint routing is off,
        /// as TestApp(false) sets up.
        /// </summary>
        public IActionResult Absolute() => Content(((Microsoft.AspNetCore.Mvc.Routing.UrlHelper)Url).AbsoluteAction("Report", "Secure", new { id = 5 }));

        private HtmlHelper<T> Html<T>(T model)
        {
            // The helper is resolved from request services and cast to the concrete type, and it
            // must be contextualized before use.
            var html = (HtmlHelper<T>)HttpContext.RequestServices.GetRequiredService<IHtmlHelper<T>>();
            // The view data wraps the controller's ViewData around the given model. Output goes to
            // TextWriter.Null, since the helpers return their content.
            html.Contextualize(new ViewContext(ControllerContext, new NoView(), new ViewDataDictionary<T>(ViewData, model), TempData, TextWriter.Null, new HtmlHelperOptions()));
            return html;
        }

        /// <summary>
        /// Each part is rendered to a string, and the parts are joined with no separator into one
        /// text/html response.
        /// </summary>
        private ContentResult Page(params IHtmlContent[] parts) => Content(string.Concat(parts.Select(p => p.ToHtmlString())), "text/html");
    }

    public class Node
    {
        public DateTime At { get; set; }
        public Node? Self { get; set; }
    }

    /// <summary>
    /// An app that joins the library as an ASP.NET Core app does, on a test server, and a client
    /// that keeps its cookies.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public readonly WebApplication App;
        private readonly HttpClient client;
        /// <summary>
        /// Maps each cookie name to its value from Set-Cookie headers; a later header for the same
        /// name overwrites the earlier value.
        /// </summary>
        private readonly Dictionary<string, string> cookies = new();

        public TestApp() : this(true)
        {
        }

        /// <summary>
        /// With endpointRouting false, the app uses UseMvcWithDefaultRoute without UseRouting and
        /// UseAuthorization.
        /// </summary>
        internal TestApp(bool endpointRouting)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            builder.Services.AddControllersWithViews(o =>
            {
                o.EnableEndpointRouting = endpointRouting;
                o.ModelBinderProviders.Insert(0, new ZeroDecimalModelBinderProvider());
                // Each Insert at index 0 goes ahead of the built-in providers, so this one,
                // inserted second, ends up first and the decimal provider second.
                o.ModelBinderProviders.Insert(0, new UtcDateTimeModelBinderProvider());
            }).AddNewtonsoftJson().AddApplicationPart(typeof(TestApp).Assembly);
            // The name is fixed once, so every context the container creates shares one in-memory
            // database, unlike TestDb.Seeded.
            var dbName = Guid.NewGuid().ToString();
            builder.Services.AddDbContext<TestDb>(o => o.UseInMemoryDatabase(dbName));
            builder.Services.AddDbContextInterfaces<TestDb>();
            builder.Services.AddEFReflectionSetup<TestDb>();
            // Identity stores users in TestDb; the SignIn and DeleteUser actions use this.
            builder.Services.AddIdentity<IdentityUser, IdentityRole>().AddEntityFrameworkStores<TestDb>();
            // Session state needs a distributed cache, and this one keeps it in process.
            builder.Services.AddDistributedMemoryCache();
            builder.Services.AddSession();
            builder.Services.Configure<JwtHelper.Options>(o => o.PortalUrl = "https://portal.test/");
            App = builder.Build();
            App.UseEFReflectionSetup<TestDb>();
            // Session and authentication are added before routing, so both are in place when a
            // controller action runs.
            App.UseSession();
            App.UseAuthentication();
            if (endpointRouting)
            {
                App.UseRouting();
                App.UseAuthorization();
                App.MapDefaultControllerRoute();
            }
            else
            {
                App.UseMvcWithDefaultRoute();
            }
            // A constructor cannot await, so it blocks until the server has started.
            App.StartAsync().Wait();
            client = App.GetTestClient();
        }

        /// <summary>
        /// Sends the request with the cookies kept so far; gives the body and the cookies set.
        /// </summary>
        public async Task<(string Body, string[] SetCookies)> Send(string url, HttpContent? form = null)
        {
            var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = form };
            // Sends every kept cookie in one header; with none kept, the header is empty.
            request.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value)));
            var response = await client.SendAsync(request);
            var setCookies = response.Headers.TryGetValues("Set-Cookie", out var values) ? values.ToArray() : Array.Empty<string>();
            // Only the name=value part before the first semicolon is kept. Splitting on the first
            // equals sign leaves any equals sign inside the value intact.
            foreach (var pair in setCookies.Select(c => c.Split(';')[0].Split('=', 2)))
                cookies[pair[0]] = pair[1];
            return (await response.Content.ReadAsStringAsync(), setCookies);
        }

        /// <summary>
        /// Blocks on async disposal of the app, which also stops the server.
        /// </summary>
        public void Dispose() => App.DisposeAsync().AsTask().Wait();
    }
}
