using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace DBModel
{
    public class NTQVContext : DbContext
    {
        public virtual DbSet<TBonus> TBonuses { get; set; }
        public virtual DbSet<TItem> TItems { get; set; }
        public virtual DbSet<TSuit> TSuits { get; set; }

        public NTQVContext(DbContextOptions options) : base(options) { }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<TBonus>(entity =>
            {
                entity.ToTable("tBonuses");

                entity.Property(e => e.Id).HasColumnName("id");

                entity.Property(e => e.ItemId).HasColumnName("item");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnName("name");

                entity.Property(e => e.Var).HasColumnName("var");

                entity.Property(e => e.Value).HasColumnName("value");

                entity.HasOne(b => b.Item)
                    .WithMany(i => i.Bonuses)
                    .HasForeignKey(b => b.ItemId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<TItem>(entity =>
            {
                entity.ToTable("tItems");

                entity.Property(e => e.Id).HasColumnName("id");

                entity.Property(e => e.AugmentId).HasColumnName("augmentID");

                entity.Property(e => e.AugmentSeed).HasColumnName("augmentSeed");

                entity.Property(e => e.BaseItemId).HasColumnName("baseItemID");

                entity.Property(e => e.ModifierId).HasColumnName("modifierID");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnName("name");

                entity.Property(e => e.PrefixId).HasColumnName("prefixID");

                entity.Property(e => e.Rarity).HasColumnName("rarity");

                entity.Property(e => e.RelicId).HasColumnName("relicID");

                entity.Property(e => e.RelicBonusId).HasColumnName("relicBonusID");

                entity.Property(e => e.RelicSeed).HasColumnName("relicSeed");

                entity.Property(e => e.Var1).HasColumnName("var1");

                entity.Property(e => e.ReqDex)
                    .HasColumnName("req_dex")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ReqInt)
                    .HasColumnName("req_int")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ReqLvl)
                    .HasColumnName("req_lvl")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ReqStr)
                    .HasColumnName("req_str")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Seed).HasColumnName("seed");

                entity.Property(e => e.SetName)
                    .IsRequired()
                    .HasColumnName("setName");

                entity.Property(e => e.StackSize).HasColumnName("stackSize");

                entity.Property(e => e.SuffixId).HasColumnName("suffixID");

                entity.Property(e => e.TargetItem).HasColumnName("targetItem");

                entity.Property(e => e.TransmuteId).HasColumnName("transmuteID");

                entity.Property(e => e.Type).HasColumnName("type");

                entity.Property(e => e.Unknown).HasColumnName("unknown");

                entity.Property(e => e.Dump).HasColumnName("dump");

                entity.Property(e => e.Relic2Id).HasColumnName("relic2ID");

                entity.Property(e => e.Relic2BonusId).HasColumnName("relic2BonusID");

                entity.Property(e => e.Var2).HasColumnName("var2");

                entity.Property(e => e.DLC).HasColumnName("dlc");
            });

            modelBuilder.Entity<TSuit>(entity =>
            {
                entity.ToTable("tSuits");

                entity.Property(e => e.Id).HasColumnName("id");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnName("name");

                entity.Property(e => e.Items)
                    .IsRequired()
                    .HasDefaultValueSql("{}")
                    .HasColumnName("items");
            });
        }
    }
}
