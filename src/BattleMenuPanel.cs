/*
 * Drives a three-level command menu for one player battler at a time: main options, then a paged
 * command list, then a target list. All three levels share one options list, one cursor and one
 * Render call. Update reads one joystick button per frame and routes it to OnMove, OnPage,
 * OnConfirm or OnCancel, and the level field decides what confirm and cancel mean. mainCursor and
 * listCursor remember positions so that backing out restores them, and ShowList reloads the
 * current page from the battler each time it runs. A finished choice goes through Submit, which
 * hides the menu and hands the battler and command to BattleManager.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// 战斗指令菜单：为当前点名的我方单位选指令。主菜单 → 指令页（上下选、左右翻页）→ 选目标，
/// 全程用虚拟摇杆（方向键、A 确认、B 返回）。底栏显示我方各单位的 HP/SP。
/// </summary>
public class BattleMenuPanel : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
    /// later panel is not unset by an earlier one being destroyed.
    /// </summary>
    private static BattleMenuPanel instance;

    /// <summary>
    /// Page size passed to every page call in LoadPage.
    /// </summary>
    public const int PageCount = 4;

    /// <summary>
    /// Order is the index space of mainCursor. LoadPage and ConfirmMain match these exact strings,
    /// so renaming an entry here must be mirrored there.
    /// </summary>
    internal static readonly string[] MainOptions = { "攻击", "特技", "炮弹", "道具", "其他", "上下车", "逃跑" };

    public GameObject root;
    public TextMeshProUGUI menuText;
    public TextMeshProUGUI bottomText;

    internal enum Level
    {
        Main,
        List,
        Target,
    }

    internal Battler battler;
    internal Level level;
    internal int cursor;
    /// <summary>
    /// Shared by all three levels. OnMove wraps cursor within its count, and Render draws it.
    /// </summary>
    internal readonly List<string> options = new List<string>();

    private int mainCursor;
    private int listCursor;
    private int pageIndex;
    private int totalPage;
    /// <summary>
    /// Commands of the current page. OnConfirm indexes it with listCursor, so it must stay aligned
    /// with options while at the List level.
    /// </summary>
    private List<BattleCommand> pageCommands = new List<BattleCommand>();
    /// <summary>
    /// Command waiting for a target pick at the Target level; OnConfirm fills its targets.
    /// </summary>
    private BattleCommand pendingBc;
    private List<Battler> targetChoices = new List<Battler>();

    public static BattleMenuPanel GetInstance()
    {
        return instance;
    }

    private void Awake()
    {
        instance = this;
        if (menuText == null)
        {
            menuText = NewText("MenuText");
        }
        if (bottomText == null)
        {
            bottomText = NewText("BottomText");
        }
        if (root == null)
        {
            // Defaults root to the menu text only, so hiding root leaves bottomText visible.
            root = menuText.gameObject;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private TextMeshProUGUI NewText(string name)
    {
        GameObject t = new GameObject(name);
        t.transform.SetParent(transform, false);
        return t.AddComponent<TextMeshProUGUI>();
    }

    internal bool IsActive
    {
        // Update ignores input unless a battler is set and root is shown. ConfirmMain relies on
        // this by hiding root during a board change.
        get { return battler != null && root != null && root.activeSelf; }
    }

    /// <summary>开战时：收起菜单，刷新底栏。</summary>
    public void Init()
    {
        battler = null;
        root.SetActive(false);
        RefreshBottom();
    }

    /// <summary>点名一个我方单位出招：从主菜单开始。传 null 收起菜单。</summary>
    public void Active(Battler b)
    {
        battler = b;
        // Drops any half-chosen target command and starts from the first main option each time a
        // battler is called up.
        pendingBc = null;
        if (b == null)
        {
            root.SetActive(false);
            return;
        }
        level = Level.Main;
        mainCursor = 0;
        root.SetActive(true);
        ShowMain();
        RefreshBottom();
    }

    public void Hide()
    {
        battler = null;
        root.SetActive(false);
    }

    /// <summary>底栏：我方每个单位一行 名字 HP（乘车时带 SP）。</summary>
    public void RefreshBottom()
    {
        BattleManager bm = BattleManager.GetInstance();
        StringBuilder sb = new StringBuilder();
        if (bm != null && bm.battlers != null)
        {
            foreach (Battler b in bm.battlers)
            {
                // Only player units with stats get a line, and SP is added only for a unit with
                // tankStat. With no BattleManager, the bar becomes empty.
                if (b == null || b.battlerTeam != BattlerTeam.Player || b.actorStat == null)
                {
                    continue;
                }
                sb.Append(b.battlerName).Append("  HP ").Append(b.actorStat.hp).Append('/').Append(b.actorStat.GetHpMax());
                if (b.tankStat != null)
                {
                    sb.Append("  SP ").Append(b.tankStat.sp);
                }
                sb.Append('\n');
            }
        }
        // TrimEnd drops the final newline so no blank line trails.
        bottomText.text = sb.ToString().TrimEnd('\n');
    }

    private void Update()
    {
        if (!IsActive)
        {
            return;
        }
        InputManager im = InputManager.GetInstance();
        MyJoystickController js = im != null ? im.myJoystickController : null;
        if (js == null)
        {
            return;
        }
        // Because of the else-if chain, at most one button is handled per frame: up takes priority
        // over down, then left, right, A and B.
        if (js.arrowUpBtn.IsClick())
        {
            OnMove(-1);
        }
        else if (js.arrowDownBtn.IsClick())
        {
            OnMove(1);
        }
        else if (js.arrowLeftBtn.IsClick())
        {
            OnPage(-1);
        }
        else if (js.arrowRightBtn.IsClick())
        {
            OnPage(1);
        }
        else if (js.aBtn.IsClick())
        {
            OnConfirm();
        }
        else if (js.bBtn.IsClick())
        {
            OnCancel();
        }
    }

    internal void OnMove(int delta)
    {
        if (options.Count == 0)
        {
            return;
        }
        // Adding count before the modulo makes moving up from 0 wrap around: with count 7, cursor
        // 0 and delta -1, (0-1+7)%7 = 6.
        cursor = (cursor + delta + options.Count) % options.Count;
        Render();
    }

    internal void OnPage(int delta)
    {
        // Paging works only in the command list, and only when there is more than one page.
        if (level != Level.List || totalPage <= 1)
        {
            return;
        }
        // Wraps the same way: with 3 pages, index 2 and delta 1, the result is 0. The row resets
        // to the first one, and ShowList reloads that page.
        pageIndex = (pageIndex + delta + totalPage) % totalPage;
        listCursor = 0;
        ShowList();
    }

    internal void OnConfirm()
    {
        if (level == Level.Main)
        {
            // Remembering the choice lets ShowMain put the cursor back here after a cancel, and
            // lets ShowList reload the same category.
            mainCursor = cursor;
            ConfirmMain(MainOptions[mainCursor]);
        }
        else if (level == Level.List)
        {
            listCursor = cursor;
            // ConfirmMain enters the list only when pageCommands is non-empty, and ShowList builds
            // options from that same list, so the cursor indexes a real command.
            ConfirmCommand(pageCommands[listCursor]);
        }
        else
        {
            // The picked battler becomes the only target, replacing any earlier targets on the
            // command.
            pendingBc.targets = new List<Battler> { targetChoices[cursor] };
            Submit(pendingBc);
        }
    }

    internal void OnCancel()
    {
        if (level == Level.Target)
        {
            // Going back from targets reloads the list and restores the listCursor saved at
            // confirm.
            ShowList();
        }
        else if (level == Level.List)
        {
            ShowMain();
        }
        else
        {
            // 主菜单再退：撤回上一个单位的指令，让他重选
            BattleManager bm = BattleManager.GetInstance();
            // BattleManager returns the battler whose command was withdrawn. With none, or with no
            // manager, cancel on the main menu does nothing.
            Battler prev = bm != null ? bm.CancelLastPlayerCommond() : null;
            if (prev != null)
            {
                // The idle timer is restarted before the menu reopens for that battler.
                bm.StartIdleTimer(prev);
                Active(prev);
            }
        }
    }

    private void ConfirmMain(string option)
    {
        if (option == "上下车")
        {
            // Copies battler because the callback runs later. Root is hidden meanwhile, so Update
            // takes no input until Active reopens the main menu.
            Battler b = battler;
            root.SetActive(false);
            b.OnChangeUpdown(() =>
            {
                Active(b);
            });
            return;
        }
        if (option == "逃跑")
        {
            // Escape needs no page or target pick; it is submitted at once with the user as its
            // own target.
            BattleCommand escape = new BattleCommand
            {
                user = battler,
                originType = BattleCommanType.Escape,
                originRange = AttackRange.Self,
                targets = new List<Battler> { battler },
            };
            Submit(escape);
            return;
        }
        // A category always opens at page 0, row 0.
        pageIndex = 0;
        listCursor = 0;
        // An unknown option or an empty first page keeps the main menu and shows a message naming
        // the option, which closes itself after 1 second.
        if (!LoadPage(option) || pageCommands.Count == 0)
        {
            BattleMsgPanel.GetInstance().OpenAuto("没有可以使用的" + option, true, () => { }, 1f, false);
            return;
        }
        ShowList();
    }

    private bool LoadPage(string option)
    {
        (List<BattleCommand>, int) page;
        switch (option)
        {
            case "攻击":
                page = battler.GetBattleCommandPageAtk(pageIndex, PageCount);
                break;
            case "特技":
                page = battler.GetBattleCommandPageSkill(pageIndex, PageCount);
                break;
            case "炮弹":
                page = battler.GetBattleCommandPageAmmo(pageIndex, PageCount);
                break;
            case "道具":
                page = battler.GetBattleCommandPageItem(pageIndex, PageCount);
                break;
            case "其他":
                page = battler.GetBattleCommandPageOthers(pageIndex, PageCount);
                break;
            default:
                // Returns false for main options that have no list, leaving pageCommands and
                // totalPage unchanged.
                return false;
        }
        // A null list becomes empty, so callers can read Count without checks.
        pageCommands = page.Item1 ?? new List<BattleCommand>();
        totalPage = page.Item2;
        return true;
    }

    private void ConfirmCommand(BattleCommand bc)
    {
        // A command that fails CheckCanUse leaves the menu on the list with nothing changed.
        if (bc == null || !bc.CheckCanUse(true))
        {
            return;
        }
        BattleManager bm = BattleManager.GetInstance();
        AttackRange range = bc.originRange;
        // These ranges need one target picked by the player; all other ranges get their targets
        // straight from BattleManager.
        if (range == AttackRange.SingleEnemy || range == AttackRange.SectorEnemy || range == AttackRange.CircleEnemy
            || range == AttackRange.ThroughEnemy || range == AttackRange.SingleFriend)
        {
            bool friend = range == AttackRange.SingleFriend;
            targetChoices = new List<Battler>();
            foreach (Battler b in bm.battlers)
            {
                // Skips null, inactive and dead battlers.
                if (b == null || !b.gameObject.activeInHierarchy || b.GetHp() <= 0)
                {
                    continue;
                }
                // friend is true only for SingleFriend. Team equality must match it, so enemy
                // ranges list the other team and SingleFriend lists the user's own team.
                if ((b.battlerTeam == battler.battlerTeam) == friend)
                {
                    targetChoices.Add(b);
                }
            }
            // With nobody to pick, the command is dropped silently and the list stays open.
            if (targetChoices.Count == 0)
            {
                return;
            }
            pendingBc = bc;
            ShowTargets();
            return;
        }
        bc.targets = bm.GetTargetListByRange(battler, range);
        Submit(bc);
    }

    private void Submit(BattleCommand bc)
    {
        // Hide clears battler, so it is read first.
        Battler b = battler;
        Hide();
        BattleManager.GetInstance().OnNewBattleCommand(b, bc);
    }

    private void ShowMain()
    {
        level = Level.Main;
        options.Clear();
        options.AddRange(MainOptions);
        cursor = mainCursor;
        Render();
    }

    private void ShowList()
    {
        level = Level.List;
        // Reloads from the battler on every show, so the list is rebuilt from whatever the battler
        // returns now.
        LoadPage(MainOptions[mainCursor]);
        options.Clear();
        foreach (BattleCommand bc in pageCommands)
        {
            options.Add(bc.bcText);
        }
        // Clamps the remembered row to the last entry, and an empty page gives 0. For example,
        // listCursor 3 on a page of 2 gives 1.
        cursor = Mathf.Min(listCursor, Mathf.Max(0, options.Count - 1));
        Render();
    }

    private void ShowTargets()
    {
        level = Level.Target;
        options.Clear();
        foreach (Battler b in targetChoices)
        {
            options.Add(b.GetBattlerName());
        }
        // Target picking always starts at the first candidate.
        cursor = 0;
        Render();
    }

    private void Render()
    {
        StringBuilder sb = new StringBuilder();
        if (battler != null)
        {
            // The header line is the battler's name, and the cursor row is marked with ▶.
            sb.Append(battler.GetBattlerName()).Append('\n');
        }
        for (int i = 0; i < options.Count; i++)
        {
            sb.Append(i == cursor ? "▶" : "  ").Append(options[i]).Append('\n');
        }
        if (level == Level.List && totalPage > 1)
        {
            // Shows a 1-based page counter such as 2/3, only in the list and only when there are
            // several pages.
            sb.Append(pageIndex + 1).Append('/').Append(totalPage);
        }
        menuText.text = sb.ToString().TrimEnd('\n');
    }
}
