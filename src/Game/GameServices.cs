using Brinobex.Game.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace Brinobex.Game;

/// <summary>
/// Registers the shared game services; every singleton here must also appear in Singletons, or a
/// second server part built from this provider will construct its own copy.
/// </summary>
public static class GameServices
{
    public static IServiceCollection AddBrinobexGame(this IServiceCollection services)
    {
        // One HttpClient instance is shared by every client registered below, so its handler
        // settings apply to all of them.
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<SaveStore>();
        services.AddSingleton<System.Net.Http.HttpClient>(new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler
        {
            // Pooled connections are recycled so a moved provider is found again
            // without dropping the pool on every request.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        }));
        services.AddSingleton<RuntimeManager>();
        services.AddSingleton<HuggingFaceModels>();
        services.AddSingleton<SdCppClient>();
        services.AddSingleton<Compute.ComputePool>();
        services.AddSingleton<LlmClient>();
        services.AddSingleton<PackWriter>();
        services.AddSingleton<GameService>();
        // Scoped, so each player connection gets its own session and game view while the
        // singletons stay shared.
        services.AddScoped<PlayerSession>();
        services.AddScoped<PlayerGame>();
        services.AddSingleton<ComfyClient>();
        services.AddSingleton<AvatarService>();
        services.AddSingleton<Compute.WorkerClient>();
        services.AddSingleton<Dedicated.RemoteServers>();
        services.AddSingleton<ServerList.PublicListing>();
        return services;
    }

    /// <summary>
    /// Reuses the singleton instances of an existing provider, so a second server part shares
    /// the same runtime and saves. Only the scoped per-player services are built separately.
    /// </summary>
    public static IServiceCollection AddBrinobexGameFrom(this IServiceCollection services, IServiceProvider shared)
    {
        // Resolves each listed type from the shared provider and registers that instance, so both
        // parts see the same state. A type absent from the shared provider throws here.
        foreach (var type in Singletons)
            services.AddSingleton(type, shared.GetRequiredService(type));
        services.AddScoped<PlayerSession>();
        services.AddScoped<PlayerGame>();
        return services;
    }

    /// <summary>
    /// Must match the singleton registrations in AddBrinobexGame; the scoped per-player types are
    /// kept out on purpose.
    /// </summary>
    public static readonly Type[] Singletons =
    [
        typeof(SettingsStore), typeof(SaveStore), typeof(System.Net.Http.HttpClient),
        typeof(RuntimeManager), typeof(HuggingFaceModels), typeof(SdCppClient), typeof(Compute.ComputePool), typeof(LlmClient),
        typeof(PackWriter), typeof(GameService), typeof(ComfyClient), typeof(AvatarService),
        typeof(Compute.WorkerClient), typeof(Dedicated.RemoteServers), typeof(ServerList.PublicListing),
    ];
}
