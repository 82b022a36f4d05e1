/*
 * Fixes the key type of the generic repository to int and passes services and mapper straight to
 * the base.
 */
using AutoMapper;
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace FENVOZO.Infrastructure.Data;

public class EfRepository<T> : EfRepository<T, int>, IRepository<T> where T : class, IEntity
{
  public EfRepository(IServiceProvider services, IMapper mapper)
    : base(services, mapper) { }
}
