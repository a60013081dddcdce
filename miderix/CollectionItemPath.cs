/*
 * Classifies a game database item into the type, class, index and set keys that place it in a
 * collection tree. A dummy item is built from the database record, then the four fields are filled
 * from it. Outside Diablo 2 mode the item class prefix picks the type and paths are normalised to
 * upper-case backslash form; in Diablo 2 mode the page tag becomes the type.
 */
using System;

namespace miderix
{
    public class CollectionItemPath
    {
        public String iType = null;
        public String iClass = null;
        public String iIndex = null;
        public String iSetId = null;

        public CollectionItemPath(String item, String gameName, String pageTag = "")
        {
            TQVaultData.Item titem = TQVaultData.Item.MakeDummyFromGameDB(item, true, String.Empty, String.Empty, pageTag);
            iType = null;

            if (!TQVaultData.TQData.IsDiablo2)
            {
                // The checks run in order and later matches overwrite earlier ones, so an
                // "ArmorJewelry..." class ends as "Jewelry" rather than "Armor". A class matching
                // no prefix leaves every field null.
                if (titem.ItemClass.StartsWith("Weapon")) iType = "Weapon";
                if (titem.ItemClass.StartsWith("Armor")) iType = "Armor";
                if (titem.ItemClass.StartsWith("ArmorJewelry")) iType = "Jewelry";
                if (titem.ItemClass.StartsWith("ItemArtifact")) iType = "Artifacts/Formulas/Components-Legendary";
                if (iType != null)
                {
                    iClass = titem.ItemClass;
                    iType = iType + "-" + titem.ItemStyle.ToString();
                    // An exact "ItemArtifact" class replaces the style-suffixed type and builds a
                    // class key from style and game name.
                    if (titem.ItemClass == "ItemArtifact")
                    {
                        iType = "Artifacts/Formulas/Components-Legendary";
                        iClass = "Artifact_" + titem.ItemStyle.ToString() + "_" + gameName;
                    }
                    iIndex = item.Replace("/", "\\").ToUpperInvariant();
                    iSetId = titem.SetName.Replace("/", "\\").ToUpperInvariant();
                }
            }
            else
            {
                iType = pageTag;
                iClass = titem.ItemClass;
                iIndex = item.ToUpperInvariant();
                iSetId = titem.SetName.ToUpperInvariant();
            }
        }
    }
}
