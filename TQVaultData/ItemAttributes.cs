/*
 * Builds a case-insensitive lookup from item record variable names to their group, base effect and
 * variable suffix. Build pairs every name in a space-separated effect list with every suffix in a
 * variable array and adds a group prefix. For example, prefix 'offensive', effect 'Fire' and
 * suffix 'Min' give the key 'offensiveFireMin'. The same damage list feeds both the offensive and
 * the retaliation group, while skill names become keys with no prefix and no suffix.
 * GetAttributeData is the lookup entry point and returns null for names outside the table.
 */
using System;
using System.Collections.Generic;

namespace TQVaultData
{
    // группы атрибутов предметов (имена идут в группы фильтров)
    public enum ItemAttributesEffectType
    {
        Character,
        Defense,
        Offense,
        Retaliation,
        SkillEffect,
        other
    }

    /// <summary>
    /// One table entry. FullAttribute always equals Effect + Variable, and SubOrder is the suffix's
    /// index in its group's variable array, where 0 is the bare effect name.
    /// </summary>
    public class ItemAttributesData
    {
        public ItemAttributesEffectType EffectType { get; set; }
        public string Effect { get; set; }
        public string Variable { get; set; }
        public string FullAttribute { get; set; }
        public int SubOrder { get; set; }

        public ItemAttributesData(ItemAttributesEffectType effectType, string effect, string variable, string fullAttribute, int subOrder)
        {
            EffectType = effectType;
            Effect = effect;
            Variable = variable;
            FullAttribute = fullAttribute;
            SubOrder = subOrder;
        }
    }

    // таблица атрибутов записей предметов: эффект + переменная (Min, Max, Chance, ...) = имя переменной записи
    public static class ItemAttributes
    {
        /// <summary>
        /// Index 0 is the empty suffix, so every effect also gets an entry under its bare name.
        /// Each suffix's position becomes SubOrder, so reordering these arrays changes the order
        /// values stored in the entries.
        /// </summary>
        private static readonly string[] DamageVariables = { "", "Min", "Max", "Chance", "Modifier", "ModifierChance", "DurationMin", "DurationMax", "DurationModifier", "Global", "XOR" };
        private static readonly string[] CharacterVariables = { "", "Modifier" };
        private static readonly string[] DefenseVariables = { "", "Chance", "Modifier", "ModifierChance", "Duration", "DurationModifier" };

        private const string Damages = "Physical Pierce PierceRatio Fire Cold Lightning Poison Life Bleeding Elemental Aether Chaos ManaBurn ManaBurnRatio " +
            "Stun Freeze Petrify Confusion Fear Sleep Trap Disruption Convert Taunt Fumble ProjectileFumble LifeLeech TotalDamageReductionPercent " +
            "TotalDamageReductionAbsolute TotalResistanceReduction PercentCurrentLife SlowPhysical SlowPierce SlowFire SlowCold SlowLightning " +
            "SlowPoison SlowLife SlowBleeding SlowLifeLeach SlowManaLeach SlowDefensiveAbility SlowOffensiveAbility SlowAttackSpeed SlowRunSpeed " +
            "SlowSpellCastSpeed SlowTotalSpeed SlowDefensiveReduction SlowOffensiveReduction BasePhysical BasePierce BaseFire BaseCold BaseLightning " +
            "BasePoison BaseLife BaseAether BaseChaos";

        private const string Characters = "Strength Dexterity Intelligence Life Mana LifeRegen ManaRegen AttackSpeed SpellCastSpeed RunSpeed TotalSpeed " +
            "OffensiveAbility DefensiveAbility DodgePercent DeflectProjectile IncreasedExperience LevelReqReduction StrengthReqReduction " +
            "DexterityReqReduction IntelligenceReqReduction WeaponStrengthReqReduction WeaponDexterityReqReduction ArmorStrengthReqReduction " +
            "ArmorDexterityReqReduction JewelryStrengthReqReduction JewelryDexterityReqReduction JewelryIntelligenceReqReduction ManaLimitReserve " +
            "ManaLimitReserveReduction EnergyAbsorptionPercent GlobalReqReduction";

        private const string Defenses = "Protection Absorption Physical Pierce Fire Cold Lightning Poison Life Bleeding Elemental Aether Chaos " +
            "ElementalResistance Stun Freeze Petrify Confusion Fear Sleep Trap Disruption Taunt Convert SlowLifeLeach SlowManaLeach ManaBurnRatio " +
            "LifeLeech BlockModifier BlockRecovery ReflectPercent TotalSpeedResistance AllReduction";

        private const string Skills = "augmentAllLevel augmentMastery1 augmentMastery2 augmentMastery3 augmentMastery4 augmentMasteryLevel1 " +
            "augmentMasteryLevel2 augmentMasteryLevel3 augmentMasteryLevel4 augmentSkillName1 augmentSkillName2 augmentSkillName3 augmentSkillName4 " +
            "augmentSkillLevel1 augmentSkillLevel2 augmentSkillLevel3 augmentSkillLevel4 itemSkillName itemSkillLevel itemSkillAutoController " +
            "skillCooldownReduction skillManaCostReduction skillLifeBonus skillProjectileSpeedModifier skillActiveDuration petBonusName " +
            "racialBonusRace racialBonusPercentDamage racialBonusAbsoluteDamage racialBonusPercentDefense";

        /// <summary>
        /// Filled by Build while the class's static fields are initialized. This initializer must
        /// stay below the variable arrays: static fields initialize in textual order, and otherwise
        /// Build would see those arrays as null.
        /// </summary>
        public static IDictionary<string, ItemAttributesData> AttributeDictionary { get; } = Build();

        private static IDictionary<string, ItemAttributesData> Build()
        {
            // OrdinalIgnoreCase makes 'OFFENSIVEFIREMIN' and 'offensiveFireMin' find the same
            // entry.
            var dict = new Dictionary<string, ItemAttributesData>(StringComparer.OrdinalIgnoreCase);
            Action<ItemAttributesEffectType, string, string, string[]> add = (type, prefix, names, variables) =>
            {
                foreach (string name in names.Split(' '))
                    for (int i = 0; i < variables.Length; i++)
                    {
                        // Effect carries the group prefix, e.g. 'character' + 'Strength' =
                        // 'characterStrength'. With suffix 'Modifier' at index 1, the key becomes
                        // 'characterStrengthModifier' with SubOrder 1.
                        string effect = prefix == "" ? name : prefix + name;
                        // The indexer overwrites instead of throwing, so if a key is produced
                        // twice, the entry from the later add call is kept.
                        dict[effect + variables[i]] = new ItemAttributesData(type, effect, variables[i], effect + variables[i], i);
                    }
            };
            add(ItemAttributesEffectType.Character, "character", Characters, CharacterVariables);
            add(ItemAttributesEffectType.Defense, "defensive", Defenses, DefenseVariables);
            add(ItemAttributesEffectType.Offense, "offensive", Damages, DamageVariables);
            add(ItemAttributesEffectType.Retaliation, "retaliation", Damages, DamageVariables);
            // Skill names get one empty suffix, so each key is the name as listed and its SubOrder
            // is 0.
            add(ItemAttributesEffectType.SkillEffect, "", Skills, new[] { "" });
            return dict;
        }

        // null, если атрибут неизвестен
        public static ItemAttributesData GetAttributeData(string name)
        {
            // Dictionary.TryGetValue throws ArgumentNullException for a null name; it does not
            // return null in that case.
            ItemAttributesData data;
            return AttributeDictionary.TryGetValue(name, out data) ? data : null;
        }
    }
}
