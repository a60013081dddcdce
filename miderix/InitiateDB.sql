CREATE TABLE "tItems" ("id" INTEGER NOT NULL CONSTRAINT "PK_tItems" PRIMARY KEY AUTOINCREMENT, "name" TEXT NOT NULL,
 "req_lvl" INTEGER NOT NULL DEFAULT 0, "req_str" INTEGER NOT NULL DEFAULT 0, "req_dex" INTEGER NOT NULL DEFAULT 0,
 "req_int" INTEGER NOT NULL DEFAULT 0, "setName" TEXT NOT NULL, "baseItemID" TEXT, "seed" INTEGER NOT NULL,
 "targetItem" INTEGER NOT NULL, "prefixID" TEXT, "suffixID" TEXT, "relicID" TEXT, "augmentID" TEXT, "transmuteID" TEXT,
 "augmentSeed" INTEGER, "relicSeed" INTEGER, "modifierID" TEXT, "stackSize" INTEGER, "rarity" TEXT, "type" TEXT,
 "unknown" INTEGER, "var1" INTEGER, "relicBonusID" TEXT, "dump" BLOB, "relic2ID" TEXT, "relic2BonusID" TEXT,
 "var2" INTEGER, "dlc" TEXT DEFAULT '');
CREATE TABLE "tBonuses" ("id" INTEGER NOT NULL CONSTRAINT "PK_tBonuses" PRIMARY KEY AUTOINCREMENT, "item" INTEGER NOT NULL,
 "name" TEXT NOT NULL, "value" TEXT, "var" TEXT DEFAULT '',
 CONSTRAINT "FK_tBonuses_tItems_item" FOREIGN KEY ("item") REFERENCES "tItems" ("id") ON DELETE CASCADE);
CREATE INDEX "IX_tBonuses_item" ON "tBonuses" ("item");
CREATE TABLE "tSuits" ("id" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, "name" TEXT NOT NULL UNIQUE, "items" TEXT NOT NULL DEFAULT '{}');
CREATE TABLE "__EFMigrationsHistory" ("MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY, "ProductVersion" TEXT NOT NULL);
INSERT INTO "__EFMigrationsHistory" VALUES ('20190523181531_InitialCreate', '2.2.4-servicing-10062'), ('20190524181101_PlusDump', '2.2.4-servicing-10062');
