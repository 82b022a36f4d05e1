/*
 * Creates the schema of ExampleDbContext in PostgreSQL and removes it again. Up builds ApiLogs,
 * Settings, Tokens, LocalizedTokens and Products, with identity ids on every table except
 * LocalizedTokens, whose key is a token id plus a language. Tokens is created before the two
 * tables that refer to it. Down drops those two before Tokens. EF Core runs this through MigrateDb
 * or the migrations tooling.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace FENVOZO.Example.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ApiLogs refers to no other table, so its place in the order is free.
            migrationBuilder.CreateTable(
                name: "ApiLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Start = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    End = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: true),
                    Url = table.Column<string>(type: "text", nullable: true),
                    Request = table.Column<string>(type: "text", nullable: true),
                    Response = table.Column<string>(type: "text", nullable: true),
                    StatusCode = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Tokens holds only an identity id. Its rows exist for LocalizedTokens and Products to
            // point at, so it must exist before both of those tables are created with their
            // foreign keys.
            migrationBuilder.CreateTable(
                name: "Tokens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tokens", x => x.Id);
                });

            // LocalizedTokens.Id has no identity annotation. It is both part of the key and the
            // foreign key to Tokens, so its value comes from the token it translates.
            migrationBuilder.CreateTable(
                name: "LocalizedTokens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Language = table.Column<string>(type: "text", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows a token at most one text per language. For example,
                    // token 5 can have rows (5, "fr") and (5, "en"), but a second (5, "fr") row
                    // violates the key.
                    table.PrimaryKey("PK_LocalizedTokens", x => new { x.Id, x.Language });
                    // With Cascade, deleting a Tokens row also deletes all of its translations.
                    table.ForeignKey(
                        name: "FK_LocalizedTokens_Tokens_Id",
                        column: x => x.Id,
                        principalTable: "Tokens",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Price = table.Column<decimal>(type: "numeric", nullable: false),
                    NameTokenId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Products", x => x.Id);
                    // No onDelete is given, so MigrationBuilder's default of no action applies.
                    // PostgreSQL then refuses to delete a Tokens row while a product's NameTokenId
                    // still points at it.
                    table.ForeignKey(
                        name: "FK_Products_Tokens_NameTokenId",
                        column: x => x.NameTokenId,
                        principalTable: "Tokens",
                        principalColumn: "Id");
                });

            // Indexes NameTokenId so that joins and lookups from products to their name token do
            // not scan Products.
            migrationBuilder.CreateIndex(
                name: "IX_Products_NameTokenId",
                table: "Products",
                column: "NameTokenId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ApiLogs and Settings have no foreign keys, so they can go in any order.
            migrationBuilder.DropTable(
                name: "ApiLogs");

            // LocalizedTokens and Products both hold foreign keys to Tokens, so they must be
            // dropped before Tokens, or the drop of Tokens would fail.
            migrationBuilder.DropTable(
                name: "LocalizedTokens");

            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "Settings");

            // Dropped last, once nothing refers to it.
            migrationBuilder.DropTable(
                name: "Tokens");
        }
    }
}
