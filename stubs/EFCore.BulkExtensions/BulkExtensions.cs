// Stand-in for the EFCore.BulkExtensions package, which the registry does not serve: BulkConfig and
// BulkInsertOrUpdateAsync, done row by row with EF Core itself.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions;

public class BulkConfig
{
    /// <summary>The properties a row is matched on; the primary key when null.</summary>
    public List<string>? UpdateByProperties { get; set; }

    public List<string>? PropertiesToExclude { get; set; }

    public List<string>? PropertiesToInclude { get; set; }
}

public static class DbContextBulkExtensions
{
    /// <summary>
    /// Updates the rows that match an entity on UpdateByProperties, setting the included and not
    /// excluded properties, and inserts the entities that match no row.
    /// </summary>
    public static async Task BulkInsertOrUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig? config = null)
        where T : class
    {
        var entityType = context.Model.FindEntityType(typeof(T))!;
        var matchBy = config?.UpdateByProperties ?? entityType.FindPrimaryKey()!.Properties.Select(x => x.Name).ToList();
        var updated = entityType.GetProperties()
            .Where(x => !x.IsPrimaryKey() && !matchBy.Contains(x.Name) && x.PropertyInfo != null)
            .Where(x => config?.PropertiesToInclude == null || config.PropertiesToInclude.Contains(x.Name))
            .Where(x => config?.PropertiesToExclude == null || !config.PropertiesToExclude.Contains(x.Name))
            .ToList();
        var tracked = new List<object>();

        foreach (var entity in entities)
        {
            var row = Expression.Parameter(typeof(T));
            var match = matchBy
                .Select(name => Expression.Property(row, name))
                .Select(x => (Expression)Expression.Equal(x, Expression.Constant(((System.Reflection.PropertyInfo)x.Member).GetValue(entity), x.Type)))
                .Aggregate(Expression.AndAlso);
            var existing = await context.Set<T>().FirstOrDefaultAsync(Expression.Lambda<Func<T, bool>>(match, row));

            if (existing is null)
            {
                context.Entry(entity).State = EntityState.Added; // the row alone, not its graph
                tracked.Add(entity);
                continue;
            }

            var entry = context.Entry(existing);
            foreach (var property in updated)
                entry.Property(property.Name).CurrentValue = property.PropertyInfo!.GetValue(entity);
            tracked.Add(existing);
        }

        try
        {
            await context.SaveChangesAsync();
        }
        finally
        {
            foreach (var entity in tracked)
                context.Entry(entity).State = EntityState.Detached;
        }
    }
}
