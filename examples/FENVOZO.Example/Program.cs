/*
 * Runs the example end to end. It builds the services, migrates the database, and adds a product
 * with a French name. It then lists up to three products priced above 1 as DTOs, highest Order
 * first. Finally it stores and reads back a greeting that counts the products.
 */
using FENVOZO.Entities;
using FENVOZO.Example;
using FENVOZO.Infrastructure.Data;
using FENVOZO.Interfaces;
using FENVOZO.Specifications;
using Microsoft.Extensions.DependencyInjection;

await using var provider = new ServiceCollection()
    .AddLogging()
    .AddExample(ExampleServices.ConnectionString)
    .BuildServiceProvider();

// MigrateDb opens its own scope. It prints False if any context's migration threw; the exception
// itself goes to the log.
Console.WriteLine($"Migrated: {await provider.MigrateDb()}");

using var scope = provider.CreateScope();
var products = scope.ServiceProvider.GetRequiredService<IRepository<Product>>();
var settings = scope.ServiceProvider.GetRequiredService<ExampleSettings>();

await products.Add(new Product
{
    Name = "Tea",
    Price = 3.5m,
    Order = await products.NextOrder(),
    NameToken = new Token { LocalizedTokens = [new LocalizedToken { Language = "fr", Text = "Thé" }] }
});

// ApplyPaging(0, 3) means skip none and take three, so this is the first page of three.
var spec = new Specification<Product>().Where(x => x.Price > 1).OrderByDescending(x => x.Order).ApplyPaging(0, 3);
// Because spec is an ISpecification<Product>, this picks the overload that filters Products and
// yields ProductDto. AddExample registers a Product to ProductDto map for that type pair.
foreach (var product in await products.List<ProductDto>(spec))
    Console.WriteLine($"Product {product.Id}: {product.Name}, {product.Price}");

await settings.SetGreeting($"Hello, {await products.Count()} products");
Console.WriteLine($"Setting Greeting: {await settings.Greeting()}");
