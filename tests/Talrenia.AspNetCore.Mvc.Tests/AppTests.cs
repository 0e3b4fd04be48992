/*
 * Tests the MVC library end to end by sending requests to a test app and checking the body text
 * and cookie strings that TestApp.Send gives back, plus a few checks made straight on services.
 * Most tests share one app through the class fixture. The login refresh and absolute URL tests
 * build and dispose their own app. The EF and service-registration tests build their own providers
 * instead.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.AspNetCore.Mvc.DependencyInjection;
using Talrenia.Common.DependencyInjection;

namespace Talrenia.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// xUnit makes one TestApp for this class and hands it to each test, so anything a test leaves
    /// in it is seen by the rest.
    /// </summary>
    public class AppTests : IClassFixture<TestApp>
    {
        private readonly TestApp app;

        public AppTests(TestApp app)
        {
            this.app = app;
        }

        [Fact]
        public async Task Binders_TurnEmptyDecimalIntoZeroAndUtcIntoLocalTime()
        {
            var (body, _) = await app.Send("/Test/Bind", new FormUrlEncodedContent(new Dictionary<string, string> { ["amount"] = "", ["when"] = "2024-03-05T13:04:05Z" }));
            // The expected text is the posted UTC time turned into the machine's local zone, so
            // the test holds in any zone: 13:04:05Z shows as 14:04:05 on a UTC+1 machine.
            var local = new DateTime(2024, 3, 5, 13, 4, 5, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal("{\"amount\":0.0,\"when\":\"" + local.ToString("yyyy/MM/dd HH:mm:ss") + "\",\"errors\":{}}", body);

            (body, _) = await app.Send("/Test/Bind", new FormUrlEncodedContent(new Dictionary<string, string> { ["amount"] = "abc", ["when"] = "soon" }));
            // Input that can't be parsed gives its field one binder message instead.
            Assert.Contains("\"amount\":[\"Invalid decimal value\"]", body);
            Assert.Contains("\"when\":[\"DateTime not valid: soon\"]", body);
        }

        [Theory]
        [InlineData("ISO8601", "\"2024-03-05T13:04:05.0000000Z\"")]
        [InlineData("LocalDate", "\"2024/03/05\"")]
        [InlineData("LocalDateTime", "\"2024/03/05 13:04:05\"")]
        [InlineData("Custom", "\"05.03.2024\"")]
        public async Task JsonNetResult_WritesDatesInItsModeAndIgnoresLoops(string mode, string date)
        {
            // Each mode writes the same value in its own format; the body must hold the At
            // property and nothing else.
            var (body, _) = await app.Send("/Test/Dates?mode=" + mode);
            Assert.Equal("{\"At\":" + date + "}", body);
        }

        [Fact]
        public void GetControllerRoles_JoinsControllerAndActionRoles()
        {
            var sources = app.App.Services.GetServices<EndpointDataSource>();
            // A path reaching an action gives both roles joined by a comma, the controller's path
            // alone gives one, and routes with no roles give null.
            Assert.Equal("Admin,Clerk", MvcHelper.GetControllerRoles(sources, "/Secure/Report"));
            Assert.Equal("Admin", MvcHelper.GetControllerRoles(sources, "/Secure/"));
            Assert.Null(MvcHelper.GetControllerRoles(sources, "/"));
            Assert.Null(MvcHelper.GetControllerRoles(sources, "/Test/Codes"));
        }

        [Fact]
        public async Task GetScriptTags_WritesOneTagForEachPortalScript()
        {
            var (body, _) = await app.Send("/Test/Scripts");
            Assert.Matches("^<script src='https://portal.test/Typescript/WorkItemClientApplication/WorkItemClientApplicationCommon.js\\?v=\\d+'></script>\r\n"
                + "<script src='https://portal.test/Typescript/WorkItemClientApplication/WorkItemClientApplicationExternal.js\\?v=\\d+'></script>\r\n$", body);
        }

        [Fact]
        public async Task RefreshLogin_RefreshesOnceAMinuteAndSignsOutDeletedUsers()
        {
            // Its own app keeps this sign-in and user deletion out of the shared fixture.
            using var own = new TestApp();
            await own.Send("/Test/SignIn");
            var (first, cookies) = await own.Send("/Test/Refresh");
            Assert.NotEqual("", first);
            Assert.Contains(cookies, c => c.StartsWith(".AspNetCore.Identity.Application="));

            // A second refresh right after the first must return the same text and send no
            // identity cookie; both calls must fall inside one minute for this to hold.
            var (second, again) = await own.Send("/Test/Refresh");
            Assert.Equal(first, second);
            Assert.DoesNotContain(again, c => c.StartsWith(".AspNetCore.Identity.Application="));

            // Once the user is gone, refresh must send the identity cookie with an empty value and
            // an expiry in the past, which is how a deleted cookie is sent.
            await own.Send("/Test/DeleteUser");
            (_, cookies) = await own.Send("/Test/Refresh");
            Assert.Contains(cookies, c => c.StartsWith(".AspNetCore.Identity.Application=;") && c.Contains("1970"));
        }

        [Fact]
        public async Task SecureHidden_WritesInputAndTokenOfUserAndValue()
        {
            var (body, _) = await app.Send("/Test/Hidden");
            Assert.Contains("<input id=\"Amount\" name=\"Amount\" type=\"hidden\" value=\"42\" / disabled= \"disabled\">", body);
            Assert.Contains("<input id=\"Order_Id\" name=\"Order.Id\" type=\"hidden\" value=\"7\" />", body);

            // The private static DataProtection field is read by reflection so the tokens can be
            // opened with the provider and purpose string that wrote them.
            var provider = (IDataProtectionProvider)typeof(ExtensionMethods).GetField("DataProtection", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            var protector = provider.CreateProtector("Protected Hidden Input Token");
            string Unprotect(string token) => Encoding.Unicode.GetString(protector.Unprotect(Convert.FromBase64String(WebUtility.HtmlDecode(token))));
            // Each token holds the user and the value joined by an underscore, u1 and 42 giving
            // u1_42; the body's last |-separated part is a token for 9.
            Assert.Equal("u1_42", Unprotect(Regex.Match(body, "name=\"__AmountToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value));
            Assert.Equal("u1_7", Unprotect(Regex.Match(body, "name=\"__Order.IdToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value));
            Assert.Equal("u1_9", Unprotect(body.Split('|').Last()));
        }

        [Fact]
        public async Task HiddenForAll_WritesPlainAndReadOnlyPropertiesOnly()
        {
            var (body, _) = await app.Send("/Test/Hidden");
            // Only names before the "|prefix" marker are taken, and they must be exactly these
            // two, prefixed with Outer, in this order.
            var names = Regex.Matches(body.Split("|prefix")[0], "name=\"([^\"]+)\"").Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "Outer.Order.Id", "Outer.Order.Name" }, names);
            Assert.Contains("|prefix Outer|", body);
        }

        [Fact]
        public async Task AbsoluteAction_GivesSchemeHostAndPath()
        {
            // Built with endpointRouting false; the URL must carry scheme, host and path with the
            // route value 5.
            using var legacy = new TestApp(endpointRouting: false);
            var (body, _) = await legacy.Send("/Test/Absolute");
            Assert.Equal("http://localhost/Secure/Report/5", body);
        }

        [Fact]
        public void EFReflectionSetup_RunsAtStartAndFailsOnBrokenMapping()
        {
            using (var scope = app.App.Services.CreateScope())
            {
                Assert.Same(scope.ServiceProvider.GetRequiredService<TestDb>(), scope.ServiceProvider.GetRequiredService<ITestDb>());
            }

            var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder();
            builder.Services.AddDbContext<BrokenDb>(o => Microsoft.EntityFrameworkCore.InMemoryDbContextOptionsExtensions.UseInMemoryDatabase(o, "broken"));
            builder.Services.AddEFReflectionSetup<BrokenDb>();
            var broken = builder.Build();
            // NoKey has no key property, so EF's model validation throws when the setup reads the
            // model at start.
            Assert.Throws<InvalidOperationException>(() => broken.UseEFReflectionSetup<BrokenDb>());
        }

        public class BrokenDb : Microsoft.EntityFrameworkCore.DbContext
        {
            public BrokenDb(Microsoft.EntityFrameworkCore.DbContextOptions<BrokenDb> options) : base(options) { }
            public Microsoft.EntityFrameworkCore.DbSet<NoKey> Rows => Set<NoKey>();
        }

        public class NoKey
        {
            public string Name { get; set; } = "";
        }

        /// <summary>
        /// Only IMarked carries ServiceInterface, which is what separates it from IOther in the
        /// test below.
        /// </summary>
        [ServiceInterface] public interface IMarked { }
        public interface IService { }
        public interface IOther { }
        public class Service : IService, IMarked, IOther { }

        [Fact]
        public void ServiceExtensions_RegisterImplementationAndMarkedInterfaces()
        {
            var services = new ServiceCollection().AddScopedWithImplementation<IService, Service>(addAllInterfaces: true);
            using (var scope = services.BuildServiceProvider().CreateScope())
            {
                var concrete = scope.ServiceProvider.GetRequiredService<Service>();
                // The marked interface gives the same scoped Service instance, the requested
                // IService a separate one, and the unmarked IOther none.
                Assert.Same(concrete, scope.ServiceProvider.GetRequiredService<IMarked>());
                Assert.NotSame(concrete, scope.ServiceProvider.GetRequiredService<IService>());
                Assert.Null(scope.ServiceProvider.GetService<IOther>());
            }

            // The factory runs once for Service and once for IService, so made reaches 2.
            var made = 0;
            services = new ServiceCollection().AddScopedWithImplementation<IService, Service>(_ => { made++; return new Service(); });
            using (var scope = services.BuildServiceProvider().CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<Service>();
                scope.ServiceProvider.GetRequiredService<IService>();
                Assert.Equal(2, made);
            }

            services = new ServiceCollection();
            services.AddSingleton<IOther, Service>().AddAsImplementedInterfaces<IOther, Service>();
            Assert.IsType<Service>(services.BuildServiceProvider().GetRequiredService<Service>());
        }
    }
}
