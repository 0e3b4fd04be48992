/*
 * Sets up the example app: MVC with Newtonsoft JSON and two extra model binders, an in-memory EF
 * context registered with the library's start-up setup and its interfaces, and four seeded
 * colours, one of them inactive. Seeding resolves the context from its own scope, since
 * AddDbContext registers it as scoped.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc.DependencyInjection;
using Talrenia.Common.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews(options =>
{
    // Both providers go in at index 0, so the DateTime one, inserted last, is asked first, and
    // both are asked before MVC's built-in providers.
    options.ModelBinderProviders.Insert(0, new ZeroDecimalModelBinderProvider());
    options.ModelBinderProviders.Insert(0, new UtcDateTimeModelBinderProvider());
}).AddNewtonsoftJson();
builder.Services.AddDbContext<ExampleDb>(options => options.UseInMemoryDatabase("example"));
builder.Services.AddEFReflectionSetup<ExampleDb>();
builder.Services.AddDbContextInterfaces<ExampleDb>();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ExampleDb>();
    db.Colours.AddRange(
        new Colour { Id = 1, Code = "R", Description = "Red", Sequence = 1 },
        new Colour { Id = 2, Code = "G", Description = "Green", Sequence = 2 },
        new Colour { Id = 3, Code = "B", Description = "Blue", Sequence = 3 },
        new Colour { Id = 4, Code = "X", Description = "Retired", Active = false });
    db.SaveChanges();
}
app.UseEFReflectionSetup<ExampleDb>();
app.MapDefaultControllerRoute();
app.Run();

public interface IExampleDb
{
    DbSet<Colour> Colours { get; }
}

public class ExampleDb : DbContext, IExampleDb
{
    public ExampleDb(DbContextOptions<ExampleDb> options) : base(options) { }
    public DbSet<Colour> Colours => Set<Colour>();
}

public class Colour : ICode
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string Description { get; set; } = "";
    public bool Active { get; set; } = true;
    public int Sequence { get; set; }
}
