/*
 * The app's licensing: the enforcing set from Calletec.Infrastructure (the licence entitlement
 * gate with its own-machine free tier, the licence file store, the machine fingerprint and the
 * activation client, whose address comes from CALLETEC_ACTIVATION_URL), then the app's watch over
 * the gate and the pass tab's view model.
 */
using Calletec.Infrastructure.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradeDor.Licensing;

public static class LicensingAppServiceCollectionExtensions
{
	public static IServiceCollection AddCalletecLicensingApp(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);
		services.AddCalletecLicensingEnforcement();
		services.TryAddSingleton<IEntitlementWatch, EntitlementWatch>();
		services.TryAddSingleton<ActivationViewModel>();
		services.TryAddSingleton<Func<ActivationViewModel>>(sp => sp.GetRequiredService<ActivationViewModel>);
		return services;
	}
}
