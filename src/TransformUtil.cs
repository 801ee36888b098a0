/*
 * Unity Transform helpers. Clear resets a list container to its hidden template child.
 * SetTankInstance shows, in each hole of a tank model, the one part that matches the equipment
 * type in that slot, using FindHolePart to find it, and hides empty or unmatched holes.
 */
using UnityEngine;

public static class TransformUtil
{
    /// <summary>
    /// 清空列表：第 0 个子物体是模板，留着（隐藏），其余全部销毁。返回模板。
    /// </summary>
    internal static Transform Clear(Transform parent)
    {
        // The parent needs at least one child; GetChild(0) throws otherwise.
        Transform template = parent.GetChild(0);
        // Walking from the end keeps the indices of children not yet visited from shifting as each
        // one is detached.
        for (int i = parent.childCount - 1; i > 0; i--)
        {
            GameObject go = parent.GetChild(i).gameObject;
            // Destroy only takes effect at the end of the frame. Deactivating and unparenting
            // first removes the child from view and from childCount at once, so code refilling the
            // list in the same frame sees only the template.
            go.SetActive(false);
            go.transform.SetParent(null);
            Object.Destroy(go);
        }
        template.gameObject.SetActive(false);
        return template;
    }

    /// <summary>
    /// 孔位下找对应类型的部件：名字等于 tag，找不到再找名字以 tag 结尾的（如 "part_Main"）
    /// </summary>
    internal static Transform FindHolePart(Transform host, string itemTag)
    {
        // Transform.Find with a plain name searches direct children only.
        Transform t = host.Find(itemTag);
        if (t != null) return t;
        foreach (Transform c in host)
        {
            // This fallback takes the first direct child, in sibling order, whose name ends with
            // the tag.
            if (c.name.EndsWith(itemTag)) return c;
        }
        return null;
    }

    /// <summary>
    /// 拼装战车：hole1..holeN 按孔里装备的类型显示对应部件，空孔整个隐藏
    /// </summary>
    internal static void SetTankInstance(GameObject tankInstance, TankStat tankStat)
    {
        for (int i = 0; i < tankStat.holes.Length; i++)
        {
            // Holes are numbered from 1: slot 0 maps to "hole1". A slot with no matching child is
            // skipped and left as it was.
            Transform host = tankInstance.transform.Find("hole" + (i + 1));
            if (host == null) continue;
            ItemInstance item = tankStat.holes[i];
            string itemTag = null;
            if (item != null)
            {
                // Any other item type leaves itemTag null, so that hole is hidden like an empty
                // one.
                if (item.itemType == ItemType.TankMain) itemTag = "Main";
                else if (item.itemType == ItemType.TankSecond) itemTag = "Second";
                else if (item.itemType == ItemType.TankSpecial) itemTag = "Special";
            }
            // Every part is hidden first, so at most the one matching part ends up active.
            foreach (Transform c in host) c.gameObject.SetActive(false);
            Transform part = itemTag == null ? null : FindHolePart(host, itemTag);
            if (part == null)
            {
                host.gameObject.SetActive(false);
                continue;
            }
            part.gameObject.SetActive(true);
            host.gameObject.SetActive(true);
        }
    }
}
