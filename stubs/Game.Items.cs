// Stand-in for the game's items, inventory and item actions: plain slots, a static item registry. Not the game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

public class Item : MonoBehaviour
{
    public static List<Item> ALL_ITEMS = new List<Item>();
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();

    public ushort itemID;
    public Character holderCharacter;
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public float usingTimePrimary = 1f;
    public int carryWeight = 1;
    public ItemUIData UIData;
    public Action OnPrimaryStarted;
    public Action OnPrimaryFinishedCast;
    // Stand-in only: when the current primary use began.
    public float primaryStartedAt;

    public int CarryWeight
    {
        get { return carryWeight; }
    }

    private void Awake()
    {
        if (UIData == null) UIData = new ItemUIData { itemName = name };
        if (!ALL_ITEMS.Contains(this)) ALL_ITEMS.Add(this);
        if (!ALL_ACTIVE_ITEMS.Contains(this)) ALL_ACTIVE_ITEMS.Add(this);
    }

    private void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
        ALL_ACTIVE_ITEMS.Remove(this);
    }

    public bool CanUsePrimary()
    {
        return true;
    }

    public void StartUsePrimary()
    {
        if (!CanUsePrimary()) return;
        isUsingPrimary = true;
        primaryStartedAt = Time.time;
        if (OnPrimaryStarted != null) OnPrimaryStarted();
    }

    // Host side: the primary cast has run its time.
    public void FinishCastPrimary()
    {
        isUsingPrimary = false;
        if (OnPrimaryFinishedCast != null) OnPrimaryFinishedCast();
    }

    // Used up: leaves the holder's hand and first slot with this item, then is destroyed.
    public void Consume()
    {
        isUsingPrimary = false;
        Character h = holderCharacter;
        if (h != null)
        {
            if (h.data != null && h.data.currentItem == this) h.data.currentItem = null;
            Player p = h.player;
            if (p != null && p.itemSlots != null)
            {
                for (int i = 0; i < p.itemSlots.Length; i++)
                {
                    ItemSlot s = p.itemSlots[i];
                    if (s != null && !s.IsEmpty() && s.prefab.itemID == itemID)
                    {
                        s.EmptyOut();
                        break;
                    }
                }
            }
        }
        holderCharacter = null;
        Destroy(gameObject);
    }
}

// An item that goes into the backpack slot and carries a BackpackData.
public class Backpack : Item
{
    public int slotCount = 4;
}

// Behind Item.UIData.
public class ItemUIData
{
    public string itemName;
    public Texture2D icon;

    public Texture2D GetIcon()
    {
        return icon;
    }
}

// Static registry of item prefabs: by name (exact) and by itemID. The host fills it.
public static class ItemDatabase
{
    private static readonly Dictionary<string, Item> byName = new Dictionary<string, Item>();
    private static readonly Dictionary<ushort, Item> byId = new Dictionary<ushort, Item>();

    // Host side: registers under the prefab's name; an itemID of 0 gets the next free id.
    public static Item Add(Item prefab)
    {
        return Add(prefab.name, prefab);
    }

    // Host side: registers under a given name (an extra name for the same prefab is fine).
    public static Item Add(string itemName, Item prefab)
    {
        if (prefab.itemID == 0)
        {
            ushort next = 1;
            foreach (ushort id in byId.Keys) if (id >= next) next = (ushort)(id + 1);
            prefab.itemID = next;
        }
        byName[itemName] = prefab;
        byId[prefab.itemID] = prefab;
        return prefab;
    }

    public static Item GetItem(ushort itemID)
    {
        Item it;
        return byId.TryGetValue(itemID, out it) && it != null ? it : null;
    }

    public static bool TryGetItem(string itemName, ref Item item)
    {
        Item it;
        if (itemName != null && byName.TryGetValue(itemName, out it) && it != null)
        {
            item = it;
            return true;
        }
        return false;
    }

    public static IEnumerable<Item> Items
    {
        get { return byId.Values; }
    }

    public static void Clear()
    {
        byName.Clear();
        byId.Clear();
    }
}

public enum DataEntryKey
{
    BackpackData = 7
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, object> data = new Dictionary<DataEntryKey, object>();

    public ItemInstanceData() : this(Guid.NewGuid())
    {
    }

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : class
    {
        object o;
        if (data.TryGetValue(key, out o) && o is T)
        {
            value = (T)o;
            return true;
        }
        value = null;
        return false;
    }

    // Host side.
    public void SetDataEntry(DataEntryKey key, object value)
    {
        data[key] = value;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public bool IsEmpty()
    {
        return prefab == null;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID)
    {
    }
}

public class BackpackData
{
    public ItemSlot[] itemSlots;

    public BackpackData() : this(4)
    {
    }

    public BackpackData(int slotCount)
    {
        itemSlots = new ItemSlot[slotCount];
        for (int i = 0; i < slotCount; i++) itemSlots[i] = new ItemSlot((byte)i);
    }

    public bool HasFreeSlot()
    {
        for (int i = 0; i < itemSlots.Length; i++)
            if (itemSlots[i] != null && itemSlots[i].IsEmpty()) return true;
        return false;
    }

    public void AddItem(Item prefab, ItemInstanceData data, byte backpackSlotID)
    {
        ItemSlot s = itemSlots[backpackSlotID];
        s.prefab = prefab;
        s.data = data ?? new ItemInstanceData();
    }
}

// The game Player: one per Photon player, holding the inventory.
public class Player : MonoBehaviourPun
{
    public const byte BackpackSlotID = 3;
    public const byte TempFullSlotID = 250;

    public static Player localPlayer;

    public Character character;
    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
    // Stand-in only: the last inventory payload received.
    public byte[] lastSyncData;
    public int syncCount;

    private void Awake()
    {
        itemSlots = new ItemSlot[3];
        for (int i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot((byte)i);
        backpackSlot = new BackpackSlot(BackpackSlotID);
        tempFullSlot = new ItemSlot(TempFullSlotID);
        if (photonView != null && photonView.IsMine) localPlayer = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(localPlayer, this)) localPlayer = null;
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == BackpackSlotID) return backpackSlot;
        if (slotID == TempFullSlotID) return tempFullSlot;
        return null;
    }

    public bool HasEmptySlot(ushort itemID)
    {
        for (int i = 0; i < itemSlots.Length; i++)
            if (itemSlots[i].IsEmpty()) return true;
        return false;
    }

    // A backpack goes to the empty backpack slot; anything else to the first empty hand slot,
    // else (when HasEmptySlot still says yes) to tempFullSlot.
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        Item prefab = ItemDatabase.GetItem(itemID);
        if (prefab == null) return false;
        if (instanceData == null) instanceData = new ItemInstanceData();
        Backpack pack = prefab as Backpack;
        if (pack != null)
        {
            BackpackData bd;
            if (!instanceData.TryGetDataEntry(DataEntryKey.BackpackData, out bd))
                instanceData.SetDataEntry(DataEntryKey.BackpackData, new BackpackData(pack.slotCount));
            if (backpackSlot.IsEmpty())
            {
                Fill(backpackSlot, prefab, instanceData);
                slot = backpackSlot;
                return true;
            }
        }
        if (!HasEmptySlot(itemID)) return false;
        for (int i = 0; i < itemSlots.Length; i++)
        {
            if (itemSlots[i].IsEmpty())
            {
                Fill(itemSlots[i], prefab, instanceData);
                slot = itemSlots[i];
                return true;
            }
        }
        if (tempFullSlot.IsEmpty())
        {
            Fill(tempFullSlot, prefab, instanceData);
            slot = tempFullSlot;
            return true;
        }
        return false;
    }

    private static void Fill(ItemSlot s, Item prefab, ItemInstanceData data)
    {
        s.prefab = prefab;
        s.data = data;
    }

    // Another client's inventory: the payload (InventorySyncData) replaces this player's slots.
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        lastSyncData = data;
        syncCount++;
        InventorySyncData sync = new InventorySyncData();
        sync.Deserialize(new BinaryDeserializer(data));
        for (int i = 0; i < itemSlots.Length && i < sync.itemSlots.Length; i++) Copy(sync.itemSlots[i], itemSlots[i]);
        Copy(sync.backpackSlot, backpackSlot);
        Copy(sync.tempFullSlot, tempFullSlot);
    }

    private static void Copy(ItemSlot from, ItemSlot to)
    {
        to.prefab = from.prefab;
        to.data = from.data;
    }
}

// Inventory payload: item ids of the hand slots, the backpack slot (with its contents) and
// tempFullSlot; 0 is empty. Items are looked up again in ItemDatabase on reading.
public class InventorySyncData : IBinarySerializable
{
    public ItemSlot[] itemSlots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;

    public InventorySyncData()
    {
    }

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        this.itemSlots = itemSlots;
        this.backpackSlot = backpackSlot;
        this.tempFullSlot = tempFullSlot;
    }

    public void Serialize(BinarySerializer serializer)
    {
        int n = itemSlots != null ? itemSlots.Length : 0;
        serializer.WriteByte((byte)n);
        for (int i = 0; i < n; i++) serializer.WriteUshort(IdOf(itemSlots[i]));
        serializer.WriteUshort(IdOf(backpackSlot));
        BackpackData bp = null;
        if (backpackSlot != null && !backpackSlot.IsEmpty() && backpackSlot.data != null)
            backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out bp);
        int m = bp != null && bp.itemSlots != null ? bp.itemSlots.Length : 0;
        serializer.WriteByte((byte)m);
        for (int i = 0; i < m; i++) serializer.WriteUshort(IdOf(bp.itemSlots[i]));
        serializer.WriteUshort(IdOf(tempFullSlot));
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        int n = deserializer.ReadByte();
        itemSlots = new ItemSlot[n];
        for (int i = 0; i < n; i++)
        {
            itemSlots[i] = new ItemSlot((byte)i);
            Fill(itemSlots[i], deserializer.ReadUshort());
        }
        backpackSlot = new BackpackSlot(Player.BackpackSlotID);
        Fill(backpackSlot, deserializer.ReadUshort());
        int m = deserializer.ReadByte();
        BackpackData bp = new BackpackData(m);
        for (int i = 0; i < m; i++) Fill(bp.itemSlots[i], deserializer.ReadUshort());
        if (!backpackSlot.IsEmpty()) backpackSlot.data.SetDataEntry(DataEntryKey.BackpackData, bp);
        tempFullSlot = new ItemSlot(Player.TempFullSlotID);
        Fill(tempFullSlot, deserializer.ReadUshort());
    }

    private static ushort IdOf(ItemSlot s)
    {
        return s != null && !s.IsEmpty() ? s.prefab.itemID : (ushort)0;
    }

    private static void Fill(ItemSlot s, ushort id)
    {
        if (id == 0) return;
        s.prefab = ItemDatabase.GetItem(id);
        if (s.prefab != null) s.data = new ItemInstanceData();
    }
}

public class StickyItemComponent : MonoBehaviour
{
    public int addWeightToStuckPlayer;
    public int addThornsToStuckPlayer;
}

public class SFX_Instance
{
    public AudioClip[] clips;
}

// Base of the item action stand-ins: the owning item (found up the hierarchy) and a run counter.
public class ItemActionBase : MonoBehaviour
{
    public Item item;
    public int runCount;

    private void Awake()
    {
        if (item == null) item = GetComponentInParent<Item>();
    }
}

public class Action_PlayAnimation : ItemActionBase
{
    public string animationName;

    public void RunAction()
    {
        runCount++;
    }
}

public class Action_PlayItemAnimation : ItemActionBase
{
    public string animationName;

    public void RunAction()
    {
        runCount++;
    }
}

public class Action_ReduceUses : ItemActionBase
{
    public int usesLeft = 1;

    public void RunAction()
    {
        runCount++;
        if (usesLeft > 0) usesLeft--;
    }
}

public class Action_RaycastDart : ItemActionBase
{
    // Host side: the PhotonView id the next shot hits (-1 = miss).
    public int targetViewID = -1;
    public int lastImpactViewID = -1;
    public int impactCount;

    // Shoots: the impact runs locally for targetViewID.
    public void RunAction()
    {
        runCount++;
        RPC_DartImpact(targetViewID);
    }

    [PunRPC]
    public void RPC_DartImpact(int characterViewID)
    {
        lastImpactViewID = characterViewID;
        impactCount++;
    }
}

public class RescueHook : MonoBehaviour
{
    public float range = 10f;
    public float rangeDownward = 10f;
    public float maxLength = 20f;
    // Stand-in only.
    public int fireCount;
    public float lastHitRange;

    // The view ray from the main camera, else from this object.
    public Ray GetMiddleScreenRay()
    {
        Transform t = MainCamera.instance != null ? MainCamera.instance.transform : transform;
        return new Ray(t.position, t.forward);
    }

    public void Fire()
    {
        fireCount++;
        GetHit();
    }

    public void GetHit()
    {
        lastHitRange = range;
    }
}

namespace Peak
{
    public class Action_SacrificeFriend : ItemActionBase
    {
        public void RunAction()
        {
            runCount++;
        }
    }
}
