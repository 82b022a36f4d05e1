/*
 * Sets up a sample back end: a Product entity with an order and a translatable name, a DTO for it,
 * a DbContext that exposes the library's Setting, Token, LocalizedToken and ApiLog tables next to
 * Products, and a settings class that stores one greeting. AddExample wires these into a service
 * collection. It must run before the provider is built, because the repositories and
 * ExampleSettings are resolved from those registrations.
 */
using System.ComponentModel.DataAnnotations.Schema;
using FENVOZO.Entities;
using FENVOZO.Infrastructure.Data;
using FENVOZO.Infrastructure.Services;
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;

namespace FENVOZO.Example;

public class Product : IEntity, IOrderedEntity, ILocalizedEntity
{
    public int Id { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int? NameTokenId { get; set; }
    public Token? NameToken { get; set; }
    /// <summary>
    /// Tokens is not a column. It lists the entity's translatable tokens, here only NameToken,
    /// which may be null.
    /// </summary>
    [NotMapped]
    public IEnumerable<Token?> Tokens => [NameToken];
}

public class ProductDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
}

public class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : DbContext(options)
{
    /// <summary>
    /// These DbSet properties matter beyond queries: AddEfRepositories scans the context's
    /// DbSet&lt;&gt; properties to decide which entity types get repositories, so an entity without
    /// a property here gets none.
    /// </summary>
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Token> Tokens => Set<Token>();
    public DbSet<LocalizedToken> LocalizedTokens => Set<LocalizedToken>();
    public DbSet<ApiLog> ApiLogs => Set<ApiLog>();
    public DbSet<Product> Products => Set<Product>();
}

public class ExampleSettings(IServiceProvider services, IDistributedCache cache, ILockService lockService)
    : BaseSettingRepository<ExampleDbContext>(services, cache, lockService)
{
    /// <summary>
    /// Greeting and SetGreeting both use nameof(Greeting) as the key, so the setter writes the
    /// entry that the getter reads. "Hello" is passed to Load with that key.
    /// </summary>
    public Task<string> Greeting() => Load(nameof(Greeting), "Hello");

    public Task SetGreeting(string value) => Save(nameof(Greeting), value);
}

public static class ExampleServices
{
    /// <summary>
    /// When the FENVOZO_DB environment variable is unset, falls back to a fixed local PostgreSQL
    /// connection string.
    /// </summary>
    public static string ConnectionString => Environment.GetEnvironmentVariable("FENVOZO_DB")
        ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=fenvozo";

    /// <summary>The registrations a back end makes.</summary>
    public static IServiceCollection AddExample(this IServiceCollection services, string connectionString) => services
        .AddDbContext<ExampleDbContext>(x => x.UseNpgsql(connectionString))
        .AddEfRepositories<ExampleDbContext>()
        .AddAutoMapper(x => x.CreateMap<Product, ProductDto>())
        .AddDistributedMemoryCache()
        .AddSingleton<ILockService, SemaphoreLockService>()
        .AddScoped<ITokenRepository, TokenRepository<ExampleDbContext>>()
        .AddScoped<IApiLogRepository, ApiLogRepository>()
        .AddScoped<ExampleSettings>();
}
