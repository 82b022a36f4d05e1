/*
 * Pins the entity key type to int, so int-keyed repositories need only the entity and context
 * types; construction passes straight to the base.
 */
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using System;
using Microsoft.EntityFrameworkCore;

namespace FENVOZO.Infrastructure.Data;

public class EfRepository<T, TContext> : EfRepository<T, int, TContext>, IRepository<T>
                                        where T : class, IEntity
                                        where TContext : DbContext
{
    public EfRepository(IServiceProvider services) : base(services) { }
}
