/*
 * Holds one GD item record as strings and numbers. read and write use the same fixed field order,
 * which has to match the file because the cipher key changes with every field.
 */
namespace TQVaultData
{
    // запись предмета Grim Dawn (сундук, инвентарь, экипировка)
    public class GDItem
    {
        /// <summary>
        /// Empty defaults let a new item be written without nulls; write_str also maps null to an
        /// empty string.
        /// </summary>
        public string baseName = "";
        public string prefixName = "";
        public string suffixName = "";
        public string modifierName = "";
        public string transmuteName = "";
        public uint seed;
        public string relicName = "";
        public string relicBonus = "";
        public uint relicSeed;
        public string augmentName = "";
        public uint unknown;
        public uint augmentSeed;
        public uint var1;
        public uint stackCount;
        // позиция: в сундуке float, в сумках инвентаря uint
        public float xOffset;
        public float yOffset;
        // экипировка
        public byte attached;

        public void read(GDCrypto gdc)
        {
            baseName = gdc.read_str();
            prefixName = gdc.read_str();
            suffixName = gdc.read_str();
            modifierName = gdc.read_str();
            transmuteName = gdc.read_str();
            seed = gdc.read_int();
            relicName = gdc.read_str();
            relicBonus = gdc.read_str();
            relicSeed = gdc.read_int();
            augmentName = gdc.read_str();
            unknown = gdc.read_int();
            augmentSeed = gdc.read_int();
            // Read as a raw uint and written back unchanged.
            var1 = gdc.read_int();
            stackCount = gdc.read_int();
        }

        public void write(GDCrypto gdc)
        {
            gdc.write_str(baseName);
            gdc.write_str(prefixName);
            gdc.write_str(suffixName);
            gdc.write_str(modifierName);
            gdc.write_str(transmuteName);
            gdc.write_int(seed);
            gdc.write_str(relicName);
            gdc.write_str(relicBonus);
            gdc.write_int(relicSeed);
            gdc.write_str(augmentName);
            gdc.write_int(unknown);
            gdc.write_int(augmentSeed);
            gdc.write_int(var1);
            gdc.write_int(stackCount);
        }
    }
}
