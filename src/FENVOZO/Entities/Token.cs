/*
 * Defines the translation tables and the API log row. A Token is an id that groups LocalizedToken
 * rows, one per language, and an entity refers to a Token to make a text translatable. ApiLog
 * keeps one call's start and end times, type, URL, request, response and status code.
 */
using System.ComponentModel.DataAnnotations.Schema;
using FENVOZO.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace FENVOZO.Entities;

public class Token : IEntity
{
    public int Id { get; set; }

    /// <summary>Translations, keyed by this token's Id and their language.</summary>
    [ForeignKey(nameof(LocalizedToken.Id))]
    public ICollection<LocalizedToken> LocalizedTokens { get; set; } = new List<LocalizedToken>();
}

/// <summary>
/// The key is the token id plus the language, and Id is never generated. Implementing only
/// IBaseEntity makes registration give this type an IBaseRepository and no id-based repository.
/// </summary>
[PrimaryKey(nameof(Id), nameof(Language))]
public class LocalizedToken : IBaseEntity
{
    /// <summary>The Id of the token it translates.</summary>
    public int Id { get; set; }

    public string Language { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a language row can exist without a text.
    /// </summary>
    public string? Text { get; set; }
}

public class ApiLog : IEntity
{
    public int Id { get; set; }

    public DateTime Start { get; set; }

    public DateTime End { get; set; }

    public string? Type { get; set; }

    public string? Url { get; set; }

    public string? Request { get; set; }

    public string? Response { get; set; }

    public int? StatusCode { get; set; }
}
