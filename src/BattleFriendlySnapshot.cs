/*
 * Capture records actor HP, tank SP, ammo in tank holes, and the item list with each item's count.
 * Restore writes those values back once and rebuilds the item list. Ammo and item counts share one
 * dictionary keyed by item instance. Capture must run before Restore, or Restore does nothing.
 */
using System.Collections.Generic;

/// <summary>
/// 友谊战：开战时记下队伍现状（角色 HP、战车 SP 与弹药、背包物品），战后原样回滚，战斗不留任何消耗。
/// </summary>
public static class BattleFriendlySnapshot
{
    private static readonly Dictionary<ActorStat, int> _hp = new Dictionary<ActorStat, int>();
    private static readonly Dictionary<TankStat, int> _sp = new Dictionary<TankStat, int>();
    private static readonly Dictionary<ItemInstance, int> _itemNum = new Dictionary<ItemInstance, int>();
    private static List<ItemInstance> _items;
    private static bool _captured;

    public static void Capture()
    {
        SavePlayer sp = SaveManager.GetSavePlayer();
        _hp.Clear();
        _sp.Clear();
        _itemNum.Clear();
        foreach (ActorStat a in sp.actors)
        {
            _hp[a] = a.hp;
        }
        foreach (TankStat t in sp.tanks)
        {
            _sp[t] = t.sp;
            foreach (ItemInstance ii in t.holes)
            {
                if (ii != null)
                {
                    _itemNum[ii] = ii.ammoNum;
                }
            }
        }
        // The list copy keeps the items present at capture. Restore rebuilds sp.items from it,
        // dropping items gained during the battle and bringing back ones used up.
        _items = new List<ItemInstance>(sp.items);
        foreach (ItemInstance ii in sp.items)
        {
            _itemNum[ii] = ii.num;
        }
        _captured = true;
    }

    public static void Restore()
    {
        if (!_captured)
        {
            return;
        }
        // The flag is cleared first, so a second Restore without a new Capture does nothing.
        _captured = false;
        SavePlayer sp = SaveManager.GetSavePlayer();
        // Keys are object references, so actors and tanks added after Capture are left untouched.
        foreach (KeyValuePair<ActorStat, int> p in _hp)
        {
            p.Key.hp = p.Value;
        }
        foreach (KeyValuePair<TankStat, int> p in _sp)
        {
            p.Key.sp = p.Value;
            foreach (ItemInstance ii in p.Key.holes)
            {
                if (ii != null && _itemNum.TryGetValue(ii, out int ammo))
                {
                    ii.ammoNum = ammo;
                }
            }
        }
        sp.items.Clear();
        foreach (ItemInstance ii in _items)
        {
            // The indexer is used because every item in _items was given an entry in _itemNum
            // during Capture.
            ii.num = _itemNum[ii];
            sp.items.Add(ii);
        }
    }
}
