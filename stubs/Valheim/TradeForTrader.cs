// Stand-in for the game's traders at work (greeting a player who comes near, opening the store on use) and the store
// window's list of wares and its Buy button.
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : Hoverable, Interactable
{
    public float m_greetRange = 5f, m_byeRange = 6f;
    private bool m_didGreet;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    // A greeting when the local player comes near, a goodbye when they walk off.
    private void Update()
    {
        if (!Player.m_localPlayer) return;
        float d = Vector3.Distance(Player.m_localPlayer.transform.position, transform.position);
        bool near = d < (m_didGreet ? m_byeRange : m_greetRange);
        if (near == m_didGreet) return;
        m_didGreet = near;
        Say(m_didGreet ? m_randomGreets : m_randomGoodbye, "Greet");
        (m_didGreet ? m_randomGreetFX : m_randomGoodbyeFX).Create(transform.position, transform.rotation);
    }

    private void Say(List<string> lines, string trigger)
    {
        if (lines.Count > 0 && Chat.instance)
            Chat.instance.SetNpcText(gameObject, Vector3.up * m_dialogHeight, 20f, 5f, GetHoverName(), lines[Random.Range(0, lines.Count)]);
        if (m_animator) m_animator.SetTrigger(trigger);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Trade");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !StoreGui.instance) return false;
        StoreGui.instance.Show(this);
        Say(m_randomStartTrade, "Talk");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnBought(TradeItem item) => Say(m_randomBuy, "Buy");
}

public partial class StoreGui
{
    private List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();
    private Trader.TradeItem m_selectedItem;

    private static string CoinName => ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    private static int Coins => Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems(CoinName) : 0;
    private static string Title(ItemDrop item) => Localization.instance.Localize(item.m_itemData.m_shared.m_name);

    // The window's list: what the trader offers now, with the player's coins.
    private void FillList()
    {
        m_itemList = m_trader.GetAvailableItems();
        m_selectedItem = m_itemList.Count > 0 ? m_itemList[0] : null;
        // The game's StoreGui builds a UI row for each offer; this stub prints the list to
        // standard output instead.
        System.Console.WriteLine(Localization.instance.Localize(m_trader.m_name) + "'s store (you have " + Coins + " coins):");
        foreach (Trader.TradeItem i in m_itemList)
            System.Console.WriteLine("  " + i.m_prefab.name + " \"" + Title(i.m_prefab) + "\" x" + i.m_stack + ": " + i.m_price + " coins");
    }

    /// <summary>
    /// The center argument is ignored here; in the game it scrolls the list to bring the chosen row
    /// into view.
    /// </summary>
    public void SelectItem(int index, bool center) => m_selectedItem = index >= 0 && index < m_itemList.Count ? m_itemList[index] : null;

    // The Buy button: the coins go, the wares come, if they can.
    public void OnBuyItem()
    {
        Player p = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (!p || !m_trader || item == null || !item.m_prefab) return;
        Inventory inv = p.GetInventory();
        if (Coins < item.m_price) p.Message(MessageHud.MessageType.Center, "Not enough coins: " + item.m_price + " needed, you have " + Coins + ".");
        else if (!inv.CanAddItem(item.m_prefab.gameObject, item.m_stack)) p.Message(MessageHud.MessageType.Center, "Your inventory is full.");
        else
        {
            inv.RemoveItem(CoinName, item.m_price);
            inv.AddItem(item.m_prefab.gameObject, item.m_stack);
            p.Message(MessageHud.MessageType.Center, "Bought " + item.m_stack + " " + Title(item.m_prefab) + " for " + item.m_price + " coins.");
            m_trader.OnBought(item);
        }
    }
}
