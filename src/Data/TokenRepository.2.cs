/*
 * Marks tokens and their localized texts for insert, update or delete on the shared context, and
 * calls no save. A default Id means new. For texts, an empty Text means delete.
 */
using FENVOZO.Interfaces;
using FENVOZO.Entities;
using AutoMapper;
using Microsoft.EntityFrameworkCore;

namespace FENVOZO.Infrastructure.Data;

/// <summary>
/// Реализует интерфейс доступа к хранилищу токенов.
/// </summary>
public class TokenRepository: EfRepository<Token>, ITokenRepository
{
  public TokenRepository(IServiceProvider services, IMapper mapper)
    : base(services, mapper) { }

  public void UpdateTokens(params Token[] tokens)
  {
    foreach (var token in tokens)
    {
      if (token.LocalizedTokens?.Any() == true)
        UpdateLocalized(token);

      // A token with Id 0 is marked Added, and any other Id is marked Modified.
      _db.Entry(token).State = token.Id == default ? EntityState.Added : EntityState.Modified;
    }
  }

  private void UpdateLocalized(Token token)
  {
    // The loop runs over a copy because Remove changes the collection being enumerated.
    foreach (var text in token.LocalizedTokens!.ToList())
    {
      var remove = string.IsNullOrEmpty(text.Text);
      var add = text.Id  == default; // new
      // A new text takes its token's Id, which stays 0 while the token itself is new.
      if (add) text.Id = token.Id;

      // A new text with empty Text is dropped rather than tracked. An existing empty one is marked
      // Deleted.
      if (add && remove)
        token.LocalizedTokens.Remove(text);
      else
        _db.Entry(text).State = 
          add ? EntityState.Added : 
          remove ? EntityState.Deleted : EntityState.Modified;
    }
  }

  public void DeleteTokens(params Token[] tokens)
  {
    foreach (var token in tokens)
      _db.Entry(token).State = EntityState.Deleted;
  }
}
