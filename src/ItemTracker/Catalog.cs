/*
 * Keeps a sorted list of the game's visible items with English and Russian names, a
 * case-insensitive lookup by id, and a list of visible survivors, and loads item icons on demand.
 * Refresh must run before any lookup; it rebuilds the item list whenever the game's item count
 * changes and then increments Revision. Icons load through Addressables into a capped
 * first-in-first-out cache of handles, which Dispose releases. InventoryTracker follows the local
 * player's inventory and increments its own Revision on changes. It recomputes the set of items
 * the active build still needs whenever the build library, the inventory or the catalogue revision
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AeroLTPlus.Core;
using AeroLTPlus.Compatibility;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace AeroLTPlus.ItemTracker;

internal sealed class Catalog : System.IDisposable
{
    /// <summary>
    /// Maximum number of icon load handles kept at once.
    /// </summary>
    const int IconLimit = 160;
    readonly Dictionary<ItemIndex, AsyncOperationHandle<Sprite>> icons = new();
    /// <summary>
    /// Load order of cached icons, oldest first, used for eviction.
    /// </summary>
    readonly Queue<ItemIndex> iconOrder = new();
    /// <summary>
    /// Item count seen at the last rebuild; 0 means the list has never been built.
    /// </summary>
    int cachedItemCount;
    /// <summary>
    /// Incremented after each rebuild so consumers such as InventoryTracker can tell that the item
    /// list changed.
    /// </summary>
    internal int Revision { get; private set; }
    internal void Refresh()
    {
        int itemCount = ItemCatalog.itemCount;
        // Rebuilds only when the count has changed and the names array already matches it, so a
        // partly initialised catalogue is skipped and retried on a later call.
        if (itemCount != cachedItemCount && itemCount > 0 && ItemCatalog.itemNames.Length == itemCount)
        {
            // Both languages' string tables are loaded so names can be read in either language,
            // whatever the current one is.
            Language.FindLanguageByName("en")?.LoadStrings();
            Language.FindLanguageByName("RU")?.LoadStrings();
            Items.Clear();
            byId.Clear();
            for (int index = 0; index < itemCount; index++)
            {
                ItemDef item = ItemCatalog.GetItemDef((ItemIndex)index);
                if (!item)
                    continue;
                string id = ItemCatalog.itemNames[index];
                // The Russian name falls back to the English name, which falls back to the
                // internal id.
                Entry entry =
                new() { Id = id, Item = item, English = LocalName(item.nameToken, "en", id), Russian = LocalName(item.nameToken, "RU", LocalName(item.nameToken, "en", id)), Dlc = item.requiredExpansion ? item.requiredExpansion.name : null };
                // Hidden items stay findable by id but are left out of the visible, sorted list.
                byId[id] = entry;
                if (!item.hidden)
                    Items.Add(entry);
            }
            Items.Sort((a, b) => System.StringComparer.OrdinalIgnoreCase.Compare(a.English, b.English));
            cachedItemCount = itemCount;
            Revision++;
        }
        // Survivors are collected only once, on the first call where the survivor catalogue has
        // entries.
        if (Survivors.Count == 0 && SurvivorCatalog.survivorCount > 0)
        {
            foreach (SurvivorDef survivor in SurvivorCatalog.allSurvivorDefs)
                if (survivor && survivor.bodyPrefab && !survivor.hidden)
                    Survivors.Add(new Survivor { Def = survivor, Id = survivor.bodyPrefab.name, Alias = survivor.cachedName });
            Survivors.Sort((a, b) => System.StringComparer.OrdinalIgnoreCase.Compare(a.Id, b.Id));
        }
    }
    static string LocalName(string token, string language, string fallback)
    {
        if (string.IsNullOrEmpty(token))
            return fallback;
        // A lookup that returns the token unchanged is treated as untranslated and yields the
        // fallback.
        string value = Language.GetString(token, language); return value != token ? value : fallback;
    }
    internal Entry Find(string id)
        => id != null && byId.TryGetValue(id, out Entry entry) ? entry : null;
    internal Survivor FindSurvivor(string id)
    {
        // Matches the body prefab name, the cached name, or the id plus "Body", all ignoring case,
        // so "Foo" finds a survivor whose Id is "FooBody".
        return string.IsNullOrWhiteSpace(id) ? null : Survivors.Find(s =>
            id.Equals(s.Id, System.StringComparison.OrdinalIgnoreCase) ||
            id.Equals(s.Alias, System.StringComparison.OrdinalIgnoreCase) ||
            (id + "Body").Equals(s.Id, System.StringComparison.OrdinalIgnoreCase));
    }
    internal string Export() => JsonFiles.Encode(Items.Select(item => new ExportRow
    {
        Id = item.Id,
        English = item.English,
        Russian = item.Russian,
        Tier = item.Item.tier.ToString(),
        Dlc = item.Dlc,
        Tags = (item.Item.tags ?? System.Array.Empty<ItemTag>()).Select(tag => tag.ToString()).ToArray()
    }).ToArray(), JsonFiles.LibraryLimit);
    /// <summary>
    /// Returns a sprite immediately when one is available; otherwise it starts or reuses an async
    /// load and returns null, and can fill recipient once the load finishes.
    /// </summary>
    internal Sprite Icon(Entry entry, Image recipient = null)
    {
        if (entry == null) return null;
        Sprite sprite = entry.Item.GetIcon();
        if (sprite)
            return sprite;
        var reference = entry.Item.GetIconReference();
        // With no direct icon and no valid addressable key, there is no icon.
        if (reference?.RuntimeKeyIsValid() != true)
            return null;
        ItemIndex index = entry.Item.itemIndex;
        if (!icons.TryGetValue(index, out var handle))
        {
            // Evicts the oldest handles once the cache is full; if the oldest is still loading,
            // the call returns null without starting a new load, so a pending handle is never
            // released.
            while (icons.Count >= IconLimit && iconOrder.Count > 0)
            {
                var oldest = iconOrder.Peek();
                if (!icons[oldest].IsDone)
                    return null;
                iconOrder.Dequeue(); Addressables.Release(icons[oldest]); icons.Remove(oldest);
            }
            handle = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey); icons.Add(index, handle); iconOrder.Enqueue(index);
        }
        // A finished handle yields its sprite, or null on failure; a failed handle stays cached
        // and is not retried until it is evicted.
        if (handle.IsDone)
            return handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;
        if (recipient)
            handle.Completed += result =>
            {
                // The recipient is checked again because it may have been destroyed while the load
                // was pending.
                if (recipient && result.IsValid() && result.Status == AsyncOperationStatus.Succeeded)
                {
                    recipient.sprite = result.Result;
                    recipient.enabled = true;
                }
            };
        return null;
    }
    public void Dispose() { foreach (var handle in icons.Values) if (handle.IsValid()) Addressables.Release(handle); icons.Clear(); iconOrder.Clear(); }
    internal sealed class Entry
    {
        internal ItemDef Item; internal string Id, English, Russian, Dlc;
        /// <summary>
        /// Passes the item's name token, with the cached name in the chosen language as the
        /// fallback.
        /// </summary>
        internal string Name(Localization locale) => locale.Token(Item.nameToken, locale.Pick(English, Russian));
        internal bool DlcDisabled
            => Item.requiredExpansion && Run.instance && Run.instance.IsItemExpansionLocked(Item.itemIndex);
    }
    internal sealed class Survivor
    {
        internal string Id, Alias; internal SurvivorDef Def;
        internal string Name(Localization text) => text.Token(Def.displayNameToken, Id);
    }
    internal List<Entry> Items { get; } = new();
    internal List<Survivor> Survivors { get; } = new();
    /// <summary>
    /// Case-insensitive index by id, which also holds hidden items.
    /// </summary>
    readonly Dictionary<string, Entry> byId = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Export row; the DataMember names and order fix the JSON field names and their sequence.
    /// </summary>
    [DataContract]
    sealed class ExportRow
    {
        [DataMember(Name = "itemId", Order = 0)] public string Id;
        [DataMember(Name = "nameEn", Order = 1)] public string English;
        [DataMember(Name = "nameRu", Order = 2)] public string Russian;
        [DataMember(Name = "tier", Order = 3)] public string Tier;
        [DataMember(Name = "dlc", Order = 4)] public string Dlc;
        [DataMember(Name = "tags", Order = 5)] public string[] Tags;
    }
}

internal sealed class InventoryTracker(Catalog catalog, Configuration settings, PersistentState state)
{
    /// <summary>
    /// inventory is the inventory currently subscribed to; it changes only in Tick and Reset.
    /// </summary>
    private readonly Catalog catalog = catalog; private readonly Configuration settings = settings; private readonly PersistentState state = state; Inventory inventory;
    Library trackedLibrary;
    readonly HashSet<ItemIndex> priorityItems = new();
    readonly Dictionary<string, GoalProgress> progress = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts dirty so the first Tick increments Revision.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// Revisions seen by the last priority recompute; -1 forces the first recompute.
    /// </summary>
    int trackedInventoryRevision = -1, trackedCatalogRevision = -1;
    internal int Revision { get; private set; }
    internal bool HasInventory => inventory;
    internal bool HasPriorityItems => settings.ShowBuildPriorities.Value && HasInventory && priorityItems.Count > 0;
    internal void Tick()
    {
        // Tracks the local player's inventory only during a run with builds and the tracker
        // enabled; otherwise the value is null, which removes the subscription.
        Inventory current = settings.EnableBuilds.Value && settings.EnableTracker.Value && Run.instance
            ? LocalGameplay.User?.cachedMaster?.inventory : null;
        if (current != inventory)
        {
            if (inventory)
                inventory.onInventoryChanged -= MarkDirty;
            inventory = current;
            if (inventory)
                inventory.onInventoryChanged += MarkDirty;
            dirty = true;
        }
        // Inventory events only set the flag, so Revision advances once per Tick however many
        // changes arrived.
        if (dirty) { dirty = false; Revision++; }
        RefreshPriorities();
    }
    void MarkDirty() => dirty = true;
    void RefreshPriorities()
    {
        Library current = state.Builds;
        // Recomputes only when the build library object, the inventory revision or the catalogue
        // revision differs from the last pass.
        if (ReferenceEquals(current, trackedLibrary) && Revision == trackedInventoryRevision && catalog.Revision == trackedCatalogRevision)
            return;
        trackedLibrary = current;
        trackedInventoryRevision = Revision;
        trackedCatalogRevision = catalog.Revision;
        priorityItems.Clear();
        // Without an inventory, null is passed in place of the active build; Count supplies item
        // counts for the progress.
        BuildProgress.Refresh(inventory ? current.Active : null, Count, progress);
        foreach ((string id, GoalProgress goal) in progress)
        {
            // Items whose goal is still needed, known to the catalogue and not locked by DLC
            // become priorities.
            Catalog.Entry entry = goal.PriorityNeeded ? catalog.Find(id) : null;
            if (entry != null && !entry.DlcDisabled)
                priorityItems.Add(entry.Item.itemIndex);
        }
    }
    internal bool IsPriority(ItemIndex item) => HasPriorityItems && priorityItems.Contains(item);
    internal int Count(string id)
    {
        var entry = catalog.Find(id);
        // The count is 0 without an inventory or for an id the catalogue does not know.
        return inventory && entry != null ? inventory.GetItemCountTotal(entry.Item.itemIndex) : 0;
    }
    /// <summary>
    /// Drops the subscription and the priorities; the dirty flag and the new Revision make the next
    /// Tick recompute.
    /// </summary>
    internal void Reset()
    {
        if (inventory)
            inventory.onInventoryChanged -= MarkDirty;
        inventory = null;
        priorityItems.Clear();
        dirty = true;
        Revision++;
    }
}
