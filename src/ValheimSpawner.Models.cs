/*
 * Plain serializable records for item kits, spawn history and catalogue entries. A kit holds a
 * list of parts, each naming a prefab with an optional custom name and description. Each new
 * record starts with empty strings, never null, and its count, quality and level start at 1.
 */
using System.Collections.Generic;

namespace SelnoVan.ValheimSpawner
{
    [System.Serializable]
    internal sealed class NexusKitPart
    { public string PrefabId = string.Empty, CustomName = string.Empty, CustomDescription = string.Empty; public int Count = 1, Quality = 1; }

    [System.Serializable]
    internal sealed class NexusKit
    { public string Name = string.Empty; public List<NexusKitPart> Items = new List<NexusKitPart>(); }

    [System.Serializable]
    internal sealed class NexusHistoryRecord
    { public string Kind = string.Empty, PrefabId = string.Empty, CustomName = string.Empty, CustomDescription = string.Empty, Utc = string.Empty; public int Count = 1, Quality = 1, Level = 1; }

    [System.Serializable]
    internal sealed class NexusCatalogueRecord
    { public string Id = string.Empty, Signature = string.Empty; }

    /// <summary>
    /// Every creature that is not a boss is Regular. The name goes into radar signatures.
    /// </summary>
    internal enum CreatureCategory { Regular, Boss }
}
