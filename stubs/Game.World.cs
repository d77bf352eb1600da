// Stand-in for the game's world, UI and run classes, plus host-side helpers (GameStandIn). Not the game.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

// The game's Center(this Component) extension.
public static class ComponentCenterExtensions
{
    public static Vector3 Center(this Component component)
    {
        return component.transform.position;
    }
}

public class Campfire : MonoBehaviour
{
    public float moraleBoostRadius = 5f;
    private PhotonView view;

    public bool Lit { get; set; }

    // Uses this object's PhotonView (one is added when missing).
    private void Awake()
    {
        view = GetComponent<PhotonView>();
        if (view == null) view = gameObject.AddComponent<PhotonView>();
    }

    // The game's own rule here is trivial: an unlit fire is lit for everyone.
    public void Interact_CastFinished(Character interactor)
    {
        if (Lit) return;
        if (view != null) view.RPC("Light_Rpc", RpcTarget.All, true, 0f);
        else Light_Rpc(true, 0f);
    }

    [PunRPC]
    public void Light_Rpc(bool updateSegment, float startTime)
    {
        Lit = true;
    }
}

public class Spawner : MonoBehaviour
{
    // Host side: the prefabs this spawner would spawn.
    public List<GameObject> objectsToSpawn = new List<GameObject>();

    // A fresh copy of objectsToSpawn.
    public List<GameObject> GetObjectsToSpawn()
    {
        return new List<GameObject>(objectsToSpawn);
    }
}

// A chest: opening it spawns its objects (kept in spawnedObjects).
public class Luggage : Spawner
{
    public float openTime = 1f;
    public bool opened;
    public List<GameObject> spawnedObjects = new List<GameObject>();

    public float GetInteractTime(Character interactor)
    {
        return openTime;
    }

    public void Interact_CastFinished(Character interactor)
    {
        OpenLuggageRPC();
    }

    [PunRPC]
    public void OpenLuggageRPC()
    {
        opened = true;
        spawnedObjects = GetObjectsToSpawn();
    }
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public float peakHeight = 1000f;

    public bool IsAtPeak(Vector3 position)
    {
        return position.y >= peakHeight;
    }
}

public class GameOverHandler : MonoBehaviour
{
    public void LoadAirportMaster()
    {
        SceneManager.LoadScene("Airport");
    }
}

public class EndScreen : MonoBehaviour
{
    public static EndScreen instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public void ReturnToAirport()
    {
        SceneManager.LoadScene("Airport");
    }
}

public class AirportCheckInKiosk : MonoBehaviour
{
    public bool islandLoadBegun;

    [PunRPC]
    public void BeginIslandLoadRPC()
    {
        islandLoadBegun = true;
    }
}

// Locks and hides the cursor each frame.
public class CursorHandler : MonoBehaviour
{
    public void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public InventoryItemUI[] items = new InventoryItemUI[0];

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

// Behind GUIManager.items.
public class InventoryItemUI : MonoBehaviour
{
    public RectTransform rectTransform;
}

public class MenuWindow : MonoBehaviour
{
    public static List<MenuWindow> AllActiveWindows = new List<MenuWindow>();
    public bool isOpen;

    private void Awake()
    {
        if (!AllActiveWindows.Contains(this)) AllActiveWindows.Add(this);
    }

    private void OnDestroy()
    {
        AllActiveWindows.Remove(this);
    }

    public void Open()
    {
        isOpen = true;
    }

    public void Close()
    {
        isOpen = false;
    }
}

public class PauseMainMenu : MonoBehaviour
{
    public MenuWindow mainMenu;
}

public static class Ascents
{
    public static int currentAscent;
    public static float hungerRateMultiplier = 1f;
    public static float climbStaminaMultiplier = 1f;
    public static float itemWeightModifier = 1f;
}

public class CursedSkullVFX : MonoBehaviour
{
}

public class CheckpointConstructable : MonoBehaviour
{
}

public class ScoutEffigy : MonoBehaviour
{
}

// Host side (stand-in only): wiring helpers and static reset.
public static class GameStandIn
{
    // Clears every static the game classes keep.
    public static void ResetStatics()
    {
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        Player.localPlayer = null;
        Item.ALL_ITEMS.Clear();
        Item.ALL_ACTIVE_ITEMS.Clear();
        ItemDatabase.Clear();
        GUIManager.instance = null;
        MainCamera.instance = null;
        EndScreen.instance = null;
        RunManager.Instance = null;
        MenuWindow.AllActiveWindows.Clear();
        Ascents.currentAscent = 0;
        Ascents.hungerRateMultiplier = 1f;
        Ascents.climbStaminaMultiplier = 1f;
        Ascents.itemWeightModifier = 1f;
        // Singleton<T> clears itself on destroy; this also clears it when nothing was destroyed.
        System.Reflection.FieldInfo f = typeof(Singleton<MountainProgressHandler>).GetField("_instance",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        if (f != null) f.SetValue(null, null);
    }

    // A Photon player's game Player and Character, linked, with PhotonViews owned by that actor
    // (view ids actor*1000+1 for the character, +2 for the player). The local actor's pair becomes
    // Character.localCharacter / Player.localPlayer.
    public static Character SpawnPlayer(int actorNumber, string nickName, Vector3 position)
    {
        GameObject pgo = new GameObject("Player " + nickName);
        PhotonView ppv = pgo.AddComponent<PhotonView>();
        ppv.ViewID = actorNumber * 1000 + 2;
        ppv.OwnerActorNr = actorNumber;
        Player player = pgo.AddComponent<Player>();

        GameObject cgo = new GameObject("Character [" + nickName + "]");
        cgo.transform.position = position;
        PhotonView cpv = cgo.AddComponent<PhotonView>();
        cpv.ViewID = actorNumber * 1000 + 1;
        cpv.OwnerActorNr = actorNumber;
        Character character = cgo.AddComponent<Character>();
        character.characterName = nickName;
        character.player = player;
        player.character = character;
        return character;
    }

    // An item prefab registered in ItemDatabase (a Backpack when T is Backpack).
    public static T CreateItem<T>(string itemName, ushort itemID, int carryWeight = 1) where T : Item
    {
        GameObject go = new GameObject(itemName);
        T item = go.AddComponent<T>();
        item.itemID = itemID;
        item.carryWeight = carryWeight;
        ItemDatabase.Add(item);
        return item;
    }

    public static Item CreateItem(string itemName, ushort itemID, int carryWeight = 1)
    {
        return CreateItem<Item>(itemName, itemID, carryWeight);
    }

    // Puts an item in the character's hand.
    public static void Hold(Character character, Item item)
    {
        if (character.data.currentItem != null && character.data.currentItem != item)
            character.data.currentItem.holderCharacter = null;
        character.data.currentItem = item;
        if (item != null) item.holderCharacter = character;
    }
}
