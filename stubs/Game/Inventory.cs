// Stand-in for the game: the resource inventory with its capped stacks, and the resource
// table. Written for this project from the plug-in's calls; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class ItemData : ScriptableObject
{
    public int maxStackSize = 10;
}

public static class ResourceStorage
{
    public const int ResourceCount = 6;
    private static readonly string[] Names = { "metal", "wood", "fabric", "plastic", "electronics", "gnomium" };

    public static string GetResourceName(int index)
    {
        return Names[index];
    }

    public class ResourceAmounts
    {
        private readonly int[] _amounts = new int[ResourceCount];

        public int this[int index]
        {
            get { return _amounts[index]; }
            set { _amounts[index] = value; }
        }
    }
}

public class InventoryBase : MonoBehaviour
{
    public struct InventoryItem
    {
        public string itemName;
        public int amount;
    }

    public List<ItemData> itemDatabase = new List<ItemData>();
    private readonly List<InventoryItem> _items = new List<InventoryItem>();

    public event Action<NetworkListEvent<InventoryItem>> inventoryChangeEvent;

    public ItemData GetItemData(string itemName, out int index)
    {
        index = itemDatabase.FindIndex(d => d != null && d.name == itemName);
        return index >= 0 ? itemDatabase[index] : null;
    }

    public int GetMaxStackSize(ItemData data)
    {
        return data.maxStackSize;
    }

    public ResourceStorage.ResourceAmounts FindResourceAmountsInInventory()
    {
        ResourceStorage.ResourceAmounts amounts = new ResourceStorage.ResourceAmounts();
        for (int i = 0; i < ResourceStorage.ResourceCount; i++) amounts[i] = Held(ResourceStorage.GetResourceName(i));
        return amounts;
    }

    private int Held(string itemName)
    {
        int slot = _items.FindIndex(it => it.itemName == itemName);
        return slot >= 0 ? _items[slot].amount : 0;
    }

    // Each resource is stacked up to its item's cap; whatever does not fit is dropped silently.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddResources(ResourceStorage.ResourceAmounts amounts)
    {
        for (int i = 0; i < ResourceStorage.ResourceCount; i++)
        {
            if (amounts[i] <= 0) continue;
            string itemName = ResourceStorage.GetResourceName(i);
            ItemData data = GetItemData(itemName, out _);
            int held = Held(itemName);
            int cap = data != null ? GetMaxStackSize(data) : int.MaxValue;
            int now = Math.Max(held, Math.Min(cap, held + amounts[i]));
            if (now == held) continue;
            InventoryItem item = new InventoryItem { itemName = itemName, amount = now };
            int slot = _items.FindIndex(it => it.itemName == itemName);
            if (slot >= 0) _items[slot] = item;
            else
            {
                slot = _items.Count;
                _items.Add(item);
            }
            inventoryChangeEvent?.Invoke(new NetworkListEvent<InventoryItem> { Type = NetworkListEvent<InventoryItem>.EventType.Value, Value = item, Index = slot });
        }
    }
}
