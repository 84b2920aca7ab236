/*
 * Hooks through which a module adds services, maps endpoints and reacts after startup of a hosted
 * web app.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Services;

namespace Talletix.HostedApi;

public interface IHostedApiWebHostModule
{
    /// <summary>
    /// Receives the collection being filled alongside an existing provider that registrations can
    /// consult.
    /// </summary>
    void ConfigureServices(IServiceCollection services, IServiceProvider appServices, TalletixLaunchOptions launchOptions);
    void MapEndpoints(WebApplication app);
    void OnStarted(IServiceProvider appServices, IConsoleLogger logger);
}
