/*
 * Persists entities together with their localized tokens: before the base repository updates or
 * deletes a batch, every token of each entity that implements ILocalizedEntity is updated or
 * deleted through the token repository. Entities without that interface pass straight to the base
 * behaviour. The second class fixes the key type to int.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FENVOZO.Infrastructure.Data
{
    public class EfLocalizedRepository<T, TId> : EfRepository<T, TId>, IRepository<T, TId> where T : class, IEntity<TId>
    {
        /// <summary>
        /// Token repository that handles the tokens separately from the entities that own them.
        /// </summary>
        protected readonly ITokenRepository _tokens;
        public EfLocalizedRepository(IServiceProvider services, IMapper mapper, ITokenRepository tokens)
            : base(services, mapper)
        {
            _tokens = tokens;
        }

        public override async Task Update(params T[] entities)
        {
            // Tokens from all localized entities in the batch are flattened and updated one at a
            // time, before the entities are saved.
            foreach (var token in entities.OfType<ILocalizedEntity>().SelectMany(x => x.Tokens))
                await _tokens.Update(token);
            await base.Update(entities);
        }

        public override async Task Delete(params T[] entities)
        {
            // Tokens are removed before their owning entities are deleted.
            foreach (var token in entities.OfType<ILocalizedEntity>().SelectMany(x => x.Tokens))
                _tokens.Delete(token);
            await base.Delete(entities);
        }
    }

    public class EfLocalizedRepository<T> : EfLocalizedRepository<T, int>, IRepository<T> where T : class, IEntity
    {
        public EfLocalizedRepository(IServiceProvider services, IMapper mapper, ITokenRepository tokens)
            : base(services, mapper, tokens)
        { }
    }
}
