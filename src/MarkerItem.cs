using RoR2;
using UnityEngine;

namespace MiniMult
{
    public partial class MiniMultPlugin
    {
        // Hidden and of no tier, so nothing drops it and no list shows it.
        private static void CreateMarkerItem()
        {
            MarkerItem = ScriptableObject.CreateInstance<ItemDef>();
            MarkerItem.name = Name + "Marker";
            MarkerItem.nameToken = "ITEM_MINIMULTMARKER_NAME";
            MarkerItem.hidden = true;
            MarkerItem.tier = ItemTier.NoTier;
        }
    }
}
