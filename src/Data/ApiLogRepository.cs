/*
 * Reads API log rows without change tracking, filtered by an optional specification, and writes
 * logs through raw SQL. Update never modifies existing rows: it inserts one new row for each given
 * log.
 */
using FENVOZO.Infrastructure;
using FENVOZO.Interfaces;
using FENVOZO.Entities;
using Microsoft.EntityFrameworkCore;

namespace FENVOZO.Infrastructure.Data;

public class ApiLogRepository : IApiLogRepository
{
  private readonly DbContext _db;

  public ApiLogRepository(IServiceProvider services)
  {
    _db = EfExtensions.GetDbContext<DbContext>(services);
  }

  public async Task<List<ApiLog>> List(ISpecification<ApiLog>? spec = null)
  {
    return await _db.Set<ApiLog>().AsNoTracking().ApplySpec(spec, true).ToListAsync();
  }

  public async Task Update(params ApiLog[] entities) 
  {
    foreach (var item in entities)
    {
      // One statement runs per item, so an empty array runs none, and the interpolated values are
      // sent as SQL parameters.
      await _db.Database.ExecuteSqlInterpolatedAsync(
        $@"insert into ""ApiLogs"" (""Start"", ""End"", ""Type"", ""Url"", ""Request"", ""Response"", ""StatusCode"") values ({item.Start}, {item.End}, {item.Type}, {item.Url}, {item.Request}, {item.Response}, {item.StatusCode})"
      );
    }
  }


}
