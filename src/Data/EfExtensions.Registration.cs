/*
 * Registers EF Core repositories for every entity type that a DbContext exposes as a DbSet
 * property. It also remembers each registered context type in a static set. GetDbContext,
 * GetDbContexts and MigrateDb read that set, so AddEfRepositories must have run for a context
 * before they can find it.
 */
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace FENVOZO.Infrastructure.Data;

public static partial class EfExtensions
{
    /// <summary>
    /// Static, so it is shared by every service collection in the process. Being a set, a context
    /// registered twice is recorded once, although its repositories are added again.
    /// </summary>
    private static readonly HashSet<Type> _dbTypes = new();

    private static readonly Type _intType = typeof(int);

    private static readonly Type _dbSetType = typeof(DbSet<>);

    /// <summary>
    /// Default pairs, in order: repositories keyed by any id type, by int, and for entities without
    /// an id.
    /// </summary>
    public static IServiceCollection AddEfRepositories<TContext>(this IServiceCollection services)
        where TContext : DbContext
        =>
        services.AddEfRepositories<TContext>(
            typeof(IRepository<,>), typeof(EfRepository<,,>),
            typeof(IRepository<>), typeof(EfRepository<,>),
            typeof(IBaseRepository<>), typeof(EfBaseRepository<,>));

    public static IServiceCollection AddEfRepositories<TContext>(
        this IServiceCollection services,
        Type idRepository, Type efIdRepository,
        Type repository, Type efRepository,
        Type baseRepository, Type efBaseRepository)
        where TContext : DbContext
    {
        var db = typeof(TContext);

        _dbTypes.Add(db);

        return RegisterEfRepositories(
            services,
            db,
            idRepository, efIdRepository,
            repository, efRepository,
            baseRepository, efBaseRepository);
    }

    private static IServiceCollection RegisterEfRepositories(
        this IServiceCollection services,
        Type db,
        Type idRepository, Type efIdRepository,
        Type repository, Type efRepository,
        Type baseRepository, Type efBaseRepository)
    {
        // Keeps only properties whose type is exactly DbSet<X> and takes X. A property typed as
        // IQueryable<X> or similar gives no repository.
        var dbSetTypes =
            db.GetProperties()
            .Where(x => x.PropertyType.IsGenericType && x.PropertyType.GetGenericTypeDefinition() == _dbSetType)
            .Select(x => x.PropertyType.GenericTypeArguments.FirstOrDefault()).OfType<Type>();
        foreach (var type in dbSetTypes)
        {
            // Takes the first generic argument of an implemented generic interface whose name
            // contains "IEntity". For Product, IEntity extends IEntity<int>, which gives int. The
            // non-generic IEntity and ILocalizedEntity are skipped by IsGenericType.
            var idType = type.GetInterfaces()
                .Where(x => x.IsGenericType && x.Name.Contains("IEntity"))
                .SelectMany(x => x.GenericTypeArguments)
                .FirstOrDefault();
            if (idType is not null)
            {
                // For Product this registers IRepository<Product, int> to EfRepository<Product,
                // int, ExampleDbContext>.
                services.AddScoped(idRepository.MakeGenericType(type, idType), efIdRepository.MakeGenericType(type, idType, db));
                // Only int-keyed entities also get IRepository<T>, the form that Program resolves.
                if (idType == _intType)
                {
                    services.AddScoped(repository.MakeGenericType(type), efRepository.MakeGenericType(type, db));
                }
            }
            else if (type.GetInterfaces().Any(x => x.Name.Contains("IBaseEntity")))
            {
                services.AddScoped(baseRepository.MakeGenericType(type), efBaseRepository.MakeGenericType(type, db));
            }
        }
        return services;
    }

    /// <summary>
    /// The first context recorded by AddEfRepositories that is a T.
    /// </summary>
    public static T GetDbContext<T>(IServiceProvider services) where T : DbContext
        => (T)services.GetRequiredService(_dbTypes.First(typeof(T).IsAssignableFrom));

    /// <summary>
    /// Resolves each recorded context from the given provider, in the set's order.
    /// GetRequiredService throws if that provider cannot supply one.
    /// </summary>
    public static IEnumerable<DbContext> GetDbContexts(IServiceProvider services)
        => _dbTypes.Select(services.GetRequiredService).OfType<DbContext>();

    /// <summary>
    /// Returns true only if no selected context threw while migrating. An empty contexts array
    /// selects every recorded context.
    /// </summary>
    public static async Task<bool> MigrateDb(this IServiceProvider services, TimeSpan? timeout = default, params Type[] contexts)
    {
        // A scope of its own, so the scoped contexts resolved here are disposed when the method
        // returns.
        using var scope = services.CreateScope();
        var dbContexts = GetDbContexts(scope.ServiceProvider);

        var success = true;
        foreach (var dbContext in dbContexts)
        {
            // Matches on the exact runtime type, so passing a base context type does not select a
            // derived context.
            if (contexts.Length == 0 || contexts.Contains(dbContext.GetType()))
            {
                try
                {
                    // Non-relational providers are skipped and still count as success.
                    if (dbContext.Database.IsRelational())
                    {
                        // The default timeout is one hour. It applies to this context instance
                        // only.
                        dbContext.Database.SetCommandTimeout(timeout ?? TimeSpan.FromHours(1));

                        await dbContext.Database.MigrateAsync();
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop moves on, so one failing context does not
                    // stop the others from migrating.
                    var logger = scope.ServiceProvider.GetRequiredService<ILogger<DbContext>>();
                    logger.LogError(ex, "MigrateDb exception");

                    success = false;
                }
            }
        }

        return success;
    }
}
