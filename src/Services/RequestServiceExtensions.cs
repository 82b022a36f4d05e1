/*
 * Registers RequestService for IRequestService together with the named HttpClient
 * "RequestService", the name Run falls back to when an ApiRequest gives no client name. Both
 * overloads set a primary handler that picks client certificates automatically and then pass the
 * builder to the caller for further setup; the generic one also adds a DelegatingHandler of type T
 * to that client's pipeline.
 */
using Microsoft.Extensions.DependencyInjection;
using FENVOZO.Interfaces;
using FENVOZO.Infrastructure.Services.Sms;

namespace FENVOZO.Infrastructure.Services;

public static class RequestServiceExtensions
{
    public static IServiceCollection AddRequestService<T>(this IServiceCollection services,
        Action<IHttpClientBuilder>? configureClient = null)
        where T : DelegatingHandler
    {
        services.AddTransient<IRequestService, RequestService>();
        // AddHttpMessageHandler resolves T from the container, so T must be registered here.
        services.AddTransient<T>();
        var clientBuilder = services.AddHttpClient<RequestService>("RequestService")
            .AddHttpMessageHandler<T>()
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Automatic
            });

        configureClient?.Invoke(clientBuilder);
        
        return services;
    }

    public static IServiceCollection AddRequestService(this IServiceCollection services,
        Action<IHttpClientBuilder>? configureClient = null)
    {
        services.AddTransient<IRequestService, RequestService>();
        
        var clientBuilder = services.AddHttpClient<RequestService>("RequestService")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Automatic
            });

        configureClient?.Invoke(clientBuilder);
        
        return services;
    }
}
