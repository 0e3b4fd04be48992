/*
 * Adds registrations that make a service resolvable both through an interface and through its
 * concrete type. Each public method adds its descriptors to the collection and calls
 * CloneServiceDescriptorWithImplementation, which copies a descriptor's implementation and
 * lifetime onto the TImplementation service type. AddAsImplementedInterfaces acts only on TService
 * descriptors added before it is called.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Common.DependencyInjection;

namespace Talrenia.AspNetCore.Mvc.DependencyInjection
{
	/// <summary>
	/// Extention on IServiceColection
	/// </summary>
	public static class ServiceCollectionServiceExtensions
	{
		/// <summary>
		/// Register specific interface with implementation as SCOPED, saving references to concerete type
		/// </summary>
		/// <param name="addAllInterfaces">Also registers the implementation's interfaces marked with ServiceInterfaceAttribute as scoped</param>
		public static IServiceCollection AddScopedWithImplementation<TService, TImplementation>(
			this IServiceCollection services, bool addAllInterfaces = false)
			where TService : class
			where TImplementation : class, TService
		{
			var serviceDescriptor = new ServiceDescriptor(typeof(TService), typeof(TImplementation), ServiceLifetime.Scoped);
			services.Add(serviceDescriptor);
			// The clone is its own descriptor, so resolving TService and TImplementation in one
			// scope creates two separate instances.
			var concrete = CloneServiceDescriptorWithImplementation<TImplementation>(serviceDescriptor);
			services.Add(concrete);
			if (addAllInterfaces)
			{
				Type serviceInterfaceAttribute = typeof(ServiceInterfaceAttribute);
				Type[] interfaces = typeof(TImplementation).GetInterfaces();
				foreach (var ainterface in interfaces)
				{
					object[] attributes = ainterface.GetCustomAttributes(serviceInterfaceAttribute, true);
					// Only interfaces carrying ServiceInterfaceAttribute are added, and each
					// forwards to the TImplementation registration, so within a scope they share
					// its instance.
					if (attributes.Length > 0)
					{
						services.AddScoped(ainterface, sp => sp.GetRequiredService<TImplementation>());
					}
				}
			}
			return services;
		}

		/// <summary>
		/// Register specific interface with implementation as SCOPED 
		/// </summary>
		public static IServiceCollection AddScopedWithImplementation<TService, TImplementation>(
			this IServiceCollection services,
			Func<IServiceProvider, TImplementation> implementationFactory
			)
			where TService : class
			where TImplementation : class, TService
		{
			var serviceDescriptor = new ServiceDescriptor(typeof(TService), implementationFactory, ServiceLifetime.Scoped);
			services.Add(serviceDescriptor);
			// The copy reuses the same factory, which then runs separately for the TService and
			// the TImplementation registration.
			var concrete = CloneServiceDescriptorWithImplementation<TImplementation>(serviceDescriptor);
			services.Add(concrete);
			return services;
		}

		public static IServiceCollection AddAsImplementedInterfaces<TService, TImplementation>(this IServiceCollection services)
		{
			// ToList snapshots the matches so that adding descriptors inside the loop does not
			// change the sequence being enumerated; with no match, nothing is added.
			var existingServices = services.Where(a => a.ServiceType == typeof(TService))
				.ToList();
			foreach (var service in existingServices)
			{
				var serviceDescriptor = CloneServiceDescriptorWithImplementation<TImplementation>(service);
				services.Add(serviceDescriptor);
			}
			return services;
		}

		private static ServiceDescriptor CloneServiceDescriptorWithImplementation<TImplementation>(ServiceDescriptor service)
		{
			ServiceDescriptor serviceDescriptor;
			if (service.ImplementationType is not null)
			{
				serviceDescriptor = new ServiceDescriptor(typeof(TImplementation), service.ImplementationType, service.Lifetime);
			}
			else if (service.ImplementationFactory is not null)
			{
				serviceDescriptor = new ServiceDescriptor(typeof(TImplementation), service.ImplementationFactory, service.Lifetime);
			}
			else
			{
				// When neither a type nor a factory is set, this is an instance registration; this
				// constructor always makes a singleton, whatever the source lifetime.
				serviceDescriptor = new ServiceDescriptor(typeof(TImplementation), service.ImplementationInstance!);
			}

			return serviceDescriptor;
		}
	}
}
