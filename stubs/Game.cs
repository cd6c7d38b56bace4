// Stand-in for the game that loads ImprovedShop, which no registry serves: its managers, players, items,
// shop and stats, in the global namespace as the game has them. Private fields carry the names that
// ImprovedShop's GameAccess reads, and the patched methods the parameter names that its patches bind.
// Each member does the plain work its name says; a few calls (level changes, spawning a player, equipping)
// let the host's part play the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// 0: single player; 1: multiplayer.
    public int gameMode;

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;

    private void Awake() => instance = this;
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public enum gameState
    {
        Load,
        Main
    }

    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public enum Level
    {
        Shop,
        Truck,
        Arena,
        Play
    }

    public Level levelCurrent;
    private bool restarting;

    private void Awake() => instance = this;

    /// Loads the level's scene, with a new LevelGenerator, and starts it.
    public void ChangeLevel(Level level)
    {
        restarting = true;
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        SceneManager.LoadScene(level.ToString());
        levelCurrent = level;
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        restarting = false;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
    }

    /// Starts the run over: nothing bought is kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress() => StatsManager.instance.item.Clear();
}

/// One a level.
public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    private void Awake() => Instance = this;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;

    private void Awake() => instance = this;
}

public enum InputKey
{
    Grab
}

public static class SemiFunc
{
    public enum itemType
    {
        tool,
        item_upgrade,
        cart,
        power_crystal
    }

    public static bool RunIsShop() => RunManager.instance.levelCurrent == RunManager.Level.Shop;
    public static bool RunIsLobby() => RunManager.instance.levelCurrent == RunManager.Level.Truck;
    public static bool RunIsLevel() => RunManager.instance.levelCurrent == RunManager.Level.Play;
    public static bool RunIsArena() => RunManager.instance.levelCurrent == RunManager.Level.Arena;

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) =>
        GameDirector.instance.PlayerList.Find(player => player.steamID == steamID);

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        GameDirector.instance.PlayerList.Find(player => player.photonView.ViewID == photonID);

    /// Grab is on the left mouse button.
    public static bool InputDown(InputKey key) => Input.GetKeyDown(KeyCode.Mouse0);

    /// This stand-in has no text fields, so none is ever being typed in.
    public static bool NoTextInputsActive() => true;
}

/// A player is one object with a PhotonView, PlayerAvatar, PlayerHealth and PhysGrabber, and a death head
/// of its own.
public sealed class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public string steamID;
    public PlayerHealth playerHealth;
    private bool isDisabled;
    private PlayerDeathHead playerDeathHead;

    /// Adds a player to the game; the local one also gets the PlayerController and PhysGrabber.instance.
    public static PlayerAvatar Spawn(Player owner, int viewId, string steamId, bool local)
    {
        var body = new GameObject(owner.NickName);
        Object.DontDestroyOnLoad(body);
        var view = body.AddComponent<PhotonView>();
        view.ViewID = viewId;
        view.Owner = owner;
        var avatar = body.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.steamID = steamId;
        avatar.playerHealth = body.AddComponent<PlayerHealth>();
        body.AddComponent<PhysGrabber>().playerAvatar = avatar;
        var head = new GameObject(owner.NickName + " Head");
        Object.DontDestroyOnLoad(head);
        avatar.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        GameDirector.instance.PlayerList.Add(avatar);

        if (local)
        {
            body.AddComponent<PlayerController>().playerAvatarScript = avatar;
            PhysGrabber.instance = body.GetComponent<PhysGrabber>();
        }

        return avatar;
    }

    /// The body goes; the death head is triggered where it was.
    public void PlayerDeath()
    {
        isDisabled = true;
        playerDeathHead.Trigger(transform.position);
    }

    /// The body comes back where the head is.
    public void Revive(bool _revivedByTumble)
    {
        transform.position = playerDeathHead.transform.position;
        isDisabled = false;
        playerDeathHead.Trigger(null);
    }
}

public sealed class PlayerDeathHead : MonoBehaviour
{
    private PhysGrabObject physGrabObject;
    private bool triggered;

    private void Awake() => physGrabObject = gameObject.AddComponent<PhysGrabObject>();

    internal void Trigger(Vector3? at)
    {
        triggered = at != null;
        transform.position = at ?? transform.position;
    }
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    private int maxHealth = 100;
    private float invincibleUntil;

    public void InvincibleSet(float time) => invincibleUntil = Time.time + time;

    /// Takes damage unless invincible; at none left the player dies.
    public void Hurt(int damage)
    {
        if (Time.time < invincibleUntil || health <= 0)
        {
            return;
        }

        health = System.Math.Max(health - damage, 0);

        if (health == 0)
        {
            GetComponent<PlayerAvatar>().PlayerDeath();
        }
    }
}

public sealed class PhysGrabber : MonoBehaviour
{
    /// The local player's.
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    private LayerMask mask = new LayerMask { value = 1 };

    /// The local player's grab: fails while the item's grab is disabled, else asks the host, which is this
    /// player when it is the master client. True when the request went out.
    public bool Grab(PhysGrabObject item)
    {
        if (Time.time < item.grabDisabledUntil)
        {
            return false;
        }

        if (PhotonNetwork.IsMasterClient)
        {
            item.GrabStartedRPC(playerAvatar.photonView.ViewID);
        }

        return true;
    }
}

public sealed class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private PlayerAvatar lastPlayerGrabbing;
    internal float grabDisabledUntil;

    public Vector3 centerPoint => transform.position;

    /// The local player can't grab this for that long.
    public void OverrideGrabDisable(float time) => grabDisabledUntil = Time.time + time;

    /// Runs on the host for anyone's grab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int playerPhotonID) => GrabPlayerAddRPC(playerPhotonID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        var grabber = PhotonView.Find(photonViewID)?.GetComponent<PhysGrabber>();

        if (grabber != null)
        {
            playerGrabbing.Add(grabber);
            lastPlayerGrabbing = grabber.playerAvatar;
        }
    }
}

public sealed class Item : Object
{
    public string itemName;
    public SemiFunc.itemType itemType;
}

public sealed class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string instanceName;

    internal void SetInstanceName(string name) => instanceName = name;
}

public sealed class ItemUpgrade : MonoBehaviour
{
    private bool upgradeDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade() => upgradeDone = true;
}

public sealed class ItemToggle : MonoBehaviour
{
    public bool toggleState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItem(bool toggle, int player) => ToggleItemLogic(toggle, player);

    /// An upgrade turned on applies itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;

        if (toggle)
        {
            GetComponent<ItemUpgrade>()?.PlayerUpgrade();
        }
    }
}

public sealed class ItemEquippable : MonoBehaviour
{
    private bool isEquipped;
    private PlayerAvatar owner;

    public PlayerAvatar GetOwnerPlayerAvatar() => owner;

    /// Puts the item in the player's inventory.
    public void Equip(PlayerAvatar player)
    {
        isEquipped = true;
        owner = player;
    }
}

public sealed class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    private List<ItemAttributes> shoppingList = new List<ItemAttributes>();

    private void Awake() => instance = this;

    /// An item entered the checkout.
    public void AddToShoppingList(ItemAttributes item) => shoppingList.Add(item);

    internal List<ItemAttributes> ShoppingList => shoppingList;
}

public sealed class ExtractionPoint : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInShopList()
    {
        if (ShopManager.instance.ShoppingList.Count > 0)
        {
            Buy(ShopManager.instance.ShoppingList[0]);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList()
    {
        foreach (var item in ShopManager.instance.ShoppingList.ToArray())
        {
            Buy(item);
        }
    }

    private static void Buy(ItemAttributes item)
    {
        StatsManager.instance.ItemPurchase(item.item.name);
        ShopManager.instance.ShoppingList.Remove(item);
        Object.Destroy(item.gameObject);
    }
}

public sealed class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// Item name to item.
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// Instance name ("item/number") to count.
    public Dictionary<string, int> item = new Dictionary<string, int>();

    private void Awake() => instance = this;

    /// Adds a new instance of the item, under the first free number.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemPurchase(string itemName)
    {
        var number = 1;

        while (item.ContainsKey(itemName + "/" + number))
        {
            number++;
        }

        item[itemName + "/" + number] = 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName) => item.Remove(instanceName);
}

public sealed class PunManager : MonoBehaviour
{
    public static PunManager instance;

    private void Awake() => instance = this;

    /// Gives the item on that view its instance name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemNameLOGIC(string _name, int photonViewID) =>
        PhotonView.Find(photonViewID)?.GetComponent<ItemAttributes>()?.SetInstanceName(_name);
}
