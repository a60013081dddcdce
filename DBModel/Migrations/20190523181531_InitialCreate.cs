/*
 * Creates and removes the database schema for items and their bonuses. Up builds tItems first,
 * then tBonuses with a foreign key to tItems and an index on that key. Down drops the same two
 * tables in reverse order. The order of steps in each direction follows the dependency of tBonuses
 * on tItems.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace DBModel.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// tItems is created before tBonuses because the foreign key in tBonuses names tItems as
        /// its principal table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row is one item. name and setName are required, the four req_ columns fall back
            // to 0 when an insert omits them, and seed and targetItem must be given, while the
            // other ID, seed and count columns may be null.
            migrationBuilder.CreateTable(
                name: "tItems",
                columns: table => new
                {
                    id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(nullable: false),
                    req_lvl = table.Column<long>(nullable: false, defaultValueSql: "0")
                        .Annotation("Sqlite:Autoincrement", true),
                    req_str = table.Column<long>(nullable: false, defaultValueSql: "0")
                        .Annotation("Sqlite:Autoincrement", true),
                    req_dex = table.Column<long>(nullable: false, defaultValueSql: "0")
                        .Annotation("Sqlite:Autoincrement", true),
                    req_int = table.Column<long>(nullable: false, defaultValueSql: "0")
                        .Annotation("Sqlite:Autoincrement", true),
                    setName = table.Column<string>(nullable: false),
                    baseItemID = table.Column<string>(nullable: true),
                    seed = table.Column<long>(nullable: false),
                    targetItem = table.Column<long>(nullable: false),
                    prefixID = table.Column<string>(nullable: true),
                    suffixID = table.Column<string>(nullable: true),
                    relicID = table.Column<string>(nullable: true),
                    augmentID = table.Column<string>(nullable: true),
                    transmuteID = table.Column<string>(nullable: true),
                    augmentSeed = table.Column<long>(nullable: true),
                    relicSeed = table.Column<long>(nullable: true),
                    modifierID = table.Column<string>(nullable: true),
                    stackSize = table.Column<long>(nullable: true),
                    rarity = table.Column<string>(nullable: true),
                    type = table.Column<string>(nullable: true),
                    unknown = table.Column<long>(nullable: true),
                    var1 = table.Column<long>(nullable: true),
                    relicBonusID = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // The key is id, which gets the SQLite autoincrement annotation so the
                    // database assigns it on insert.
                    table.PrimaryKey("PK_tItems", x => x.id);
                });

            // Each bonus row is a required name with an optional value, tied to one item through
            // the item column.
            migrationBuilder.CreateTable(
                name: "tBonuses",
                columns: table => new
                {
                    id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    item = table.Column<long>(nullable: false),
                    name = table.Column<string>(nullable: false),
                    value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tBonuses", x => x.id);
                    // With cascade, deleting an item row also deletes every bonus row whose item
                    // equals its id, so no bonus is left pointing at a missing item.
                    table.ForeignKey(
                        name: "FK_tBonuses_tItems_item",
                        column: x => x.item,
                        principalTable: "tItems",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index on item speeds up fetching all bonuses of one item and the lookups made by
            // the cascading delete.
            migrationBuilder.CreateIndex(
                name: "IX_tBonuses_item",
                table: "tBonuses",
                column: "item");
        }

        /// <summary>
        /// Down undoes Up, leaving neither table in the database.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // tBonuses is dropped first so the table holding the foreign key goes before the table
            // it references.
            migrationBuilder.DropTable(
                name: "tBonuses");

            migrationBuilder.DropTable(
                name: "tItems");
        }
    }
}
