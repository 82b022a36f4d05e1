/*
 * Runs the example's repositories, settings and API logs against a real database. The class
 * fixture deletes and migrates the database once, and each test then works in its own DI scope on
 * that shared database. Rows from other tests remain, so each test uses a name prefix of its own
 * (d2-, d4-, d5-, d6-) or reaches its rows by id or URL.
 */
using FENVOZO.Entities;
using FENVOZO.Example;
using FENVOZO.Infrastructure.Data;
using FENVOZO.Interfaces;
using FENVOZO.Specifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace FENVOZO.Tests;

/// <summary>The example's services on a database made anew by MigrateDb.</summary>
public class DataFixture : IAsyncLifetime
{
    public ServiceProvider Services { get; } = new ServiceCollection()
        .AddLogging()
        .AddExample(ExampleServices.ConnectionString)
        .BuildServiceProvider();

    public bool Migrated { get; private set; }

    public async Task InitializeAsync()
    {
        // Deleting first makes MigrateDb build the schema on an empty database. Otherwise rows
        // left by an earlier run would break counts such as the 3 the query test expects.
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureDeletedAsync();
        Migrated = await Services.MigrateDb();
    }

    public Task DisposeAsync() => Services.DisposeAsync().AsTask();
}

public class DataTests(DataFixture fixture) : IClassFixture<DataFixture>, IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own scope and DbContext, which
    /// Dispose ends.
    /// </summary>
    private readonly IServiceScope _scope = fixture.Services.CreateScope();

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    private IRepository<Product> Products => Get<IRepository<Product>>();

    private static Specification<Product> Named(string prefix) => new Specification<Product>().Where(x => x.Name.StartsWith(prefix));

    /// <summary>
    /// Names each product as prefix plus price ("d2-" and 3 give "d2-3") and asks NextOrder just
    /// before each add, so prices 1, 2, 3 get orders 1, 2, 3.
    /// </summary>
    private async Task<Product[]> AddProducts(string prefix, params decimal[] prices)
    {
        var products = new List<Product>();
        foreach (var price in prices)
        {
            var product = new Product { Name = $"{prefix}{price}", Price = price, Order = await Products.NextOrder(Named(prefix)) };
            await Products.Add(product);
            products.Add(product);
        }
        return [.. products];
    }

    private Task<Product> Load(int id) => Products.FirstOrDefault(id, new Specification<Product>().Include("NameToken.LocalizedTokens"));

    public void Dispose() => _scope.Dispose();

    [Fact]
    public void AddEfRepositories_RegistersARepositoryForEachDbSet()
    {
        Assert.IsType<EfRepository<Product, int, ExampleDbContext>>(Get<IRepository<Product, int>>());
        Assert.IsType<EfRepository<Setting, ExampleDbContext>>(Get<IRepository<Setting>>());
        Assert.IsType<EfBaseRepository<LocalizedToken, ExampleDbContext>>(Get<IBaseRepository<LocalizedToken>>());
    }

    [Fact]
    public async Task Queries_ApplyCriteriaOrderAndPaging_AndProjectToTheDto()
    {
        var added = await AddProducts("d2-", 1, 2, 3, 4);
        // Prices 1 to 4: Price > 1 leaves 2, 3, 4, and descending order gives 4, 3, 2. The
        // asserted page d2-3, d2-2 means ApplyPaging(1, 2) skips one row and takes two.
        var spec = Named("d2-").Where(x => x.Price > 1).OrderByDescending(x => x.Price).ApplyPaging(1, 2);

        var page = await Products.List<ProductDto>(spec);

        Assert.Equal(["d2-3", "d2-2"], page.Select(x => x.Name));
        // Count ignores the paging (3 rows: 2, 3, 4), while Sum and Max see only the page: 3 + 2 =
        // 5, and a maximum of 3, not 4.
        Assert.Equal(3, await Products.Count(spec));
        Assert.Equal(5m, await Products.Sum(spec, x => x.Price));
        Assert.Equal(3m, await Products.Max<decimal>(spec, x => x.Price));
        // "Price" sorts ascending and puts d2-1 first. An unknown name such as "Nope" does not
        // fail, and the row then expected first is d2-4.
        Assert.Equal("d2-1", (await Products.FirstOrDefault(new Specification<Product> { OrderByString = "Price" }.Where(x => x.Name.StartsWith("d2-"))))!.Name);
        Assert.Equal("d2-4", (await Products.FirstOrDefault(new Specification<Product> { OrderByString = "Nope" }.Where(x => x.Name.StartsWith("d2-"))))!.Name);
        Assert.Equal("d2-4", (await Products.FirstOrDefault<ProductDto>(added[3].Id))!.Name);
        Assert.True(await Products.Any(added[0].Id));
        Assert.False(await Products.Any(Named("d2-").Where(x => x.Price > 4)));
    }

    [Fact]
    public async Task AddUpdateDelete_WriteTheLocalizedEntityWithItsTokens()
    {
        var product = new Product
        {
            Name = "d3", Price = 1,
            NameToken = new Token { LocalizedTokens = [new LocalizedToken { Language = "en", Text = "Tea" }, new LocalizedToken { Language = "fr", Text = "Thé" }] }
        };
        await Products.Add(product);

        var loaded = await Load(product.Id);
        loaded.Name = "d3 changed";
        loaded.NameToken!.LocalizedTokens.Single(x => x.Language == "fr").Text = "Du thé";
        loaded.NameToken.LocalizedTokens.Add(new LocalizedToken { Language = "de", Text = "Tee" });
        await Products.Update(loaded);

        loaded = await Load(product.Id);
        Assert.Equal("d3 changed", loaded.Name);
        Assert.Equal(["de:Tee", "en:Tea", "fr:Du thé"], loaded.NameToken!.LocalizedTokens.Select(x => $"{x.Language}:{x.Text}").Order());

        await Products.Delete(loaded);
        var db = Get<ExampleDbContext>();
        Assert.False(await Products.Any(product.Id));
        // Delete also removes the product's Token and every translation of it, since translations
        // are queried by the token's Id.
        Assert.False(await db.Tokens.AnyAsync(x => x.Id == product.NameTokenId));
        Assert.False(await db.LocalizedTokens.AnyAsync(x => x.Id == product.NameTokenId));
    }

    [Fact]
    public async Task TokenRepository_DeletesTranslationsWithEmptyText()
    {
        var product = new Product { Name = "d7", NameToken = new Token { LocalizedTokens = [new LocalizedToken { Language = "en", Text = "Tea" }, new LocalizedToken { Language = "fr", Text = "Thé" }] } };
        await Products.Add(product);

        var loaded = await Load(product.Id);
        loaded.NameToken!.LocalizedTokens.Single(x => x.Language == "fr").Text = "";
        loaded.NameToken.LocalizedTokens.Add(new LocalizedToken { Language = "es", Text = "" });
        // UpdateFixed drops translations with empty text: the emptied French one is deleted and
        // the new Spanish one is not kept, which leaves only en.
        await Products.UpdateFixed(loaded);

        Assert.Equal(["en"], await Get<ExampleDbContext>().LocalizedTokens.Where(x => x.Id == product.NameTokenId).Select(x => x.Language).ToListAsync());
    }

    [Fact]
    public async Task BulkUpdate_InsertsNewRowsAndUpdatesMatchingOnes()
    {
        var existing = (await AddProducts("d4-", 1))[0];
        existing.Price = 7;

        // The matched row is updated to price 7 and the new one, with no Id set, is inserted. The
        // new row still gets its name, so excluding Name spares only the matched row.
        await Products.BulkUpdate([existing, new Product { Name = "d4-new", Price = 8 }], propertiesToExclude: ["Name"]);

        Assert.Equal(["d4-1:7", "d4-new:8"], (await Products.List(Named("d4-").OrderBy(x => x.Name))).Select(x => $"{x.Name}:{x.Price}"));

        var product = new Product { Name = "d4-token", NameToken = new Token { LocalizedTokens = [new LocalizedToken { Language = "en", Text = "Tea" }] } };
        // Load(product.Id) finds the row only if BulkUpdate set the Id of a product added with its
        // Token graph.
        await Products.BulkUpdate([product]);
        var loaded = await Load(product.Id);
        loaded.Price = 9;
        await Products.Update(loaded);
        Assert.Equal(9, (await Load(product.Id)).Price);
    }

    [Fact]
    public async Task BatchUpdateAndBatchDelete_RunOnTheRowsTheSpecificationSelects()
    {
        await AddProducts("d5-", 1, 2);

        // Set takes either a value or an expression over the row. Orders 1 and 2 become 11 and 12,
        // and both prices become 9.
        await Products.BatchUpdate(Named("d5-"), new UpdateSpecification<Product>().Set(x => x.Price, 9m).Set(x => x.Order, x => x.Order + 10));

        Assert.Equal(["9:11", "9:12"], (await Products.List(Named("d5-").OrderBy(x => x.Order))).Select(x => $"{x.Price}:{x.Order}"));
        await Products.BatchDelete(Named("d5-"));
        Assert.Equal(0, await Products.Count(Named("d5-")));
    }

    [Fact]
    public async Task MoveOrder_SwapsOrdersWithinTheSpecification()
    {
        var items = await AddProducts("d6-", 1, 2, 3);
        async Task<string> Orders() => string.Join(",", (await Products.List(Named("d6-").OrderBy(x => x.Order))).Select(x => x.Price));

        Assert.Equal(new[] { 1, 2, 3 }, items.Select(x => x.Order));
        // Orders start at 1, 2, 3 for prices 1, 2, 3. Moving the first product by +2 puts it last
        // (2,3,1), and moving it by -1 brings it back one place (2,1,3). NextOrder stays at 4, so
        // the moves swap orders rather than adding new ones.
        Assert.True(await Products.MoveOrder(items[0].Id, 2, Named("d6-")));
        Assert.Equal("2,3,1", await Orders());
        Assert.True(await Products.MoveOrder(new Specification<Product>().Where(x => x.Id == items[0].Id), -1, Named("d6-")));
        Assert.Equal("2,1,3", await Orders());
        Assert.Equal(4, await Products.NextOrder(Named("d6-")));

        // A move by 0 still succeeds. An id or specification that matches no product gives false
        // and changes nothing.
        Assert.True(await Products.MoveOrder(items[0].Id, 0, Named("d6-")));
        Assert.False(await Products.MoveOrder(-1, 1, Named("d6-")));
        Assert.False(await Products.MoveOrder(new Specification<Product>().Where(x => x.Id == -1), 1));
        Assert.Equal("2,1,3", await Orders());
    }

    [Fact]
    public async Task Settings_SaveThenLoad_TheSecondLoadFromTheCache()
    {
        var settings = Get<ExampleSettings>();
        Assert.Equal("Hello", await settings.Greeting());

        await settings.SetGreeting("Hi");
        Assert.Equal("Hi", await settings.Greeting());

        // Writes every Settings row straight to the database, past ExampleSettings, with the value
        // as JSON text. Greeting still answering "Hi" shows it reads from the cache after
        // SetGreeting.
        await Get<ExampleDbContext>().Settings.ExecuteUpdateAsync(x => x.SetProperty(s => s.Value, "\"changed\""));
        Assert.Equal("Hi", await settings.Greeting());
    }

    [Fact]
    public async Task ApiLogRepository_InsertsRowsAndListsThem()
    {
        var logs = Get<IApiLogRepository>();
        var start = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        await logs.Update(
            new ApiLog { Start = start, End = start.AddSeconds(1), Type = "sms", Url = "/d9", Request = "req", Response = "res", StatusCode = 200 },
            new ApiLog { Start = start, End = start, Type = "sms", Url = "/d9", StatusCode = 500 });

        var rows = await logs.List(new Specification<ApiLog>().Where(x => x.Url == "/d9").OrderBy(x => x.StatusCode!));
        // A null Request and Response come out empty in the text, hence "500::".
        Assert.Equal(["200:req:res", "500::"], rows.Select(x => $"{x.StatusCode}:{x.Request}:{x.Response}"));
        Assert.Equal(start.AddSeconds(1), rows[0].End);
    }

    [Fact]
    public async Task MigrateDb_IsTrueOnTheExample_AndFalseWithALogEntryWhenTheDatabaseCannotBeReached()
    {
        Assert.True(fixture.Migrated);
        Assert.True(await fixture.Services.MigrateDb());

        var logs = new Logs();
        await using var unreachable = new ServiceCollection()
            .AddLogging(x => x.AddProvider(logs))
            .AddExample("Host=127.0.0.1;Port=1;Username=postgres;Password=postgres;Database=none")
            .BuildServiceProvider();

        Assert.False(await unreachable.MigrateDb());
        // When the database cannot be reached, MigrateDb answers false and logs an error instead
        // of throwing.
        Assert.Contains("MigrateDb exception", logs.Errors);
    }
}
