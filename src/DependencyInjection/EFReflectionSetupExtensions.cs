/*
 * Registers a singleton setup service for an Entity Framework context type and runs it once
 * against a context at startup, so AddEFReflectionSetup must come before UseEFReflectionSetup. It
 * also exposes the context under each interface it implements.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.Helpers;

namespace Talrenia.AspNetCore.Mvc.DependencyInjection
{
	public static class EFReflectionSetupExtensions
	{
		public static IServiceCollection AddEFReflectionSetup<TDbContext>(this IServiceCollection services)
			where TDbContext : DbContext
		{
			services.AddSingleton<IEFReflectionSetup<TDbContext>, EFReflectionSetup<TDbContext>>();
			return services;
		}
		public static IApplicationBuilder UseEFReflectionSetup<TDbContext>(
			this IApplicationBuilder app)
			where TDbContext : DbContext
		{
			var setup = app.ApplicationServices.GetRequiredService<IEFReflectionSetup<TDbContext>>();

			// TDbContext is scoped, so it comes from a temporary scope; the context and the scope
			// are disposed after ConfigureContext returns.
			using (var scope = app.ApplicationServices.CreateScope())
			using (TDbContext dbContext = scope.ServiceProvider.GetRequiredService<TDbContext>())
			{
				setup.ConfigureContext(dbContext);
			}
			return app;
		}


		public static IServiceCollection AddDbContextInterfaces<TDbContext>(this IServiceCollection services)
			where TDbContext : DbContext
		{
			Type type = typeof(TDbContext);
			Type[] interfaces = type.GetInterfaces();
			foreach (var i in interfaces)
			{
				// Each interface, inherited ones included, forwards to the scoped TDbContext, so
				// within one scope they all share one instance.
				services.AddScoped(i, serviceProvider => serviceProvider.GetRequiredService<TDbContext>());
			}
			return services;
		}
	}
}
