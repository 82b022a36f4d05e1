/*
 * Queues tokens and their localized texts in the base context's change tracker by setting entity
 * states: UpdateTokens handles each token's localized entries first, then marks the token added or
 * modified, while DeleteTokens marks tokens deleted.
 */
using FENVOZO.Entities;
using FENVOZO.Interfaces;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace FENVOZO.Infrastructure.Data;

public class TokenRepository<TContext> : EfRepository<Token, TContext>,
                                        ITokenRepository
                                        where TContext : DbContext
{
    public TokenRepository(IServiceProvider services) : base(services)
    {
    }

    public void UpdateTokens(params Token[] tokens)
    {
        foreach (var token in tokens)
        {
            if (token.LocalizedTokens?.Any() == true)
                UpdateLocalized(token);
            // An Id of 0 marks a token not yet stored, so it is added; any other Id is treated as
            // an existing row.
            _db.Entry(token).State = token.Id == 0 ? EntityState.Added : EntityState.Modified;
        }
    }

    private void UpdateLocalized(Token token)
    {
        // ToList copies the collection so Remove inside the loop does not alter the sequence being
        // enumerated.
        foreach (var localized in token.LocalizedTokens.ToList())
        {
            bool isDeleted = string.IsNullOrEmpty(localized.Text);
            bool isNewToken = localized.Id == 0;

            if (isNewToken)
            {
                localized.Id = token.Id;
            }

            // A new entry with empty text has no stored row, so it is dropped from the collection
            // rather than marked deleted.
            if (isNewToken && isDeleted)
            {
                token.LocalizedTokens.Remove(localized);
            }
            else
            {
                _db.Entry(localized).State = isNewToken
                    ? EntityState.Added
                    : isDeleted
                        ? EntityState.Deleted
                        : EntityState.Modified;
            }
        }
    }


    public void DeleteTokens(params Token[] tokens)
    {
        foreach (var token in tokens)
        {
            _db.Entry(token).State = EntityState.Deleted;
        }
    }
}
