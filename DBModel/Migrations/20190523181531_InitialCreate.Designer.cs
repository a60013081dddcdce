using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DBModel.Migrations
{
    [DbContext(typeof(NTQVContext))]
    [Migration("20190523181531_InitialCreate")]
    partial class InitialCreate
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.4-servicing-10062");

            modelBuilder.Entity("DBModel.TBonuses", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<long>("Item")
                        .HasColumnName("item");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnName("name");

                    b.Property<string>("Value")
                        .HasColumnName("value");

                    b.HasKey("Id");

                    b.HasIndex("Item");

                    b.ToTable("tBonuses");
                });

            modelBuilder.Entity("DBModel.TItems", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("id");

                    b.Property<string>("AugmentId")
                        .HasColumnName("augmentID");

                    b.Property<long?>("AugmentSeed")
                        .HasColumnName("augmentSeed");

                    b.Property<string>("BaseItemId")
                        .HasColumnName("baseItemID");

                    b.Property<string>("ModifierId")
                        .HasColumnName("modifierID");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnName("name");

                    b.Property<string>("PrefixId")
                        .HasColumnName("prefixID");

                    b.Property<string>("Rarity")
                        .HasColumnName("rarity");

                    b.Property<string>("RelicBonusId")
                        .HasColumnName("relicBonusID");

                    b.Property<string>("RelicId")
                        .HasColumnName("relicID");

                    b.Property<long?>("RelicSeed")
                        .HasColumnName("relicSeed");

                    b.Property<long>("ReqDex")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("req_dex")
                        .HasDefaultValueSql("0");

                    b.Property<long>("ReqInt")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("req_int")
                        .HasDefaultValueSql("0");

                    b.Property<long>("ReqLvl")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("req_lvl")
                        .HasDefaultValueSql("0");

                    b.Property<long>("ReqStr")
                        .ValueGeneratedOnAdd()
                        .HasColumnName("req_str")
                        .HasDefaultValueSql("0");

                    b.Property<long>("Seed")
                        .HasColumnName("seed");

                    b.Property<string>("SetName")
                        .IsRequired()
                        .HasColumnName("setName");

                    b.Property<long?>("StackSize")
                        .HasColumnName("stackSize");

                    b.Property<string>("SuffixId")
                        .HasColumnName("suffixID");

                    b.Property<long>("TargetItem")
                        .HasColumnName("targetItem");

                    b.Property<string>("TransmuteId")
                        .HasColumnName("transmuteID");

                    b.Property<string>("Type")
                        .HasColumnName("type");

                    b.Property<long?>("Unknown")
                        .HasColumnName("unknown");

                    b.Property<long?>("Var1")
                        .HasColumnName("var1");

                    b.HasKey("Id");

                    b.ToTable("tItems");
                });

            modelBuilder.Entity("DBModel.TBonuses", b =>
                {
                    b.HasOne("DBModel.TItems", "ItemNavigation")
                        .WithMany("TBonuses")
                        .HasForeignKey("Item")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
