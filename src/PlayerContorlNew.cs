/*
 * Drives the party leader on a unit grid. Update ignores input while a step is animating, while
 * the game is paused or while a UI holds input; otherwise A looks for an event in front and then
 * underfoot, and arrows start a one-cell step. Each step moves followers into the cell freed ahead
 * of them, and its end counts down the encounter counter, runs any event underfoot and may start a
 * random battle. Followers reuse the static stepping and sprite helpers.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 地图上的玩家（队长）：摇杆方向键一次走一格，A 键调查面前（或脚下）的事件，走到格上触发脚下的事件。
/// 队员跟在后面一格一格走。行走图显示在子节点 0 的 SpriteRenderer 上。
/// </summary>
public class PlayerContorlNew : MonoBehaviour
{
    const float AnimFrameInterval = 0.15f;
    /// <summary>
    /// Random.Range with ints excludes the upper bound, so the countdown is 10 to 29 steps.
    /// </summary>
    const int MinStepForEnemy = 10;
    const int MaxStepForEnemy = 30;

    public ActorStat actorStat;
    public Vector3 targetPosition;
    public string directionRecord = "Down";
    public float moveSpeed = 4f;

    public Sprite[] spriteArrUp;
    public Sprite[] spriteArrDown;
    public Sprite[] spriteArrLeft;
    public Sprite[] spriteArrRight;

    // 距离下次遇敌的步数
    internal int stepForEnemy;
    /// <summary>
    /// True from StartMove until the target cell is reached; input is not read meanwhile.
    /// </summary>
    bool moving;
    /// <summary>
    /// Grows without wrapping; ShowWalkSprite takes it modulo the frame count.
    /// </summary>
    int spriteIndex;
    float animTimer;

    /// <summary>
    /// 格子边长为 1，格子中心在 x.5
    /// </summary>
    public static float SnapCellCenter(float v)
    {
        // Examples: 3.2 gives 3.5 and -0.3 gives -0.5, since Floor rounds toward negative
        // infinity.
        return Mathf.Floor(v) + 0.5f;
    }

    void Start()
    {
        targetPosition = transform.position;
        InitStepForEnemy();
        UpdateSprite();
    }

    /// <summary>
    /// 战斗后重新计算遇敌步数
    /// </summary>
    public void InitStepForEnemy()
    {
        stepForEnemy = Random.Range(MinStepForEnemy, MaxStepForEnemy);
    }

    void Update()
    {
        if (moving)
        {
            MoveStep();
            return;
        }
        GameManager gm = GameManager.GetInstance();
        if (gm == null || gm.isPause || MenuPanel.GetInstance().activeUI != null)
        {
            return;
        }
        MyJoystickController joystick = InputManager.GetInstance().myJoystickController;
        //按A调查
        if (joystick.aBtn.IsClick())
        {
            // The faced cell is checked first, then the cell underfoot; input handling ends here
            // even when nothing is found.
            I_Event ev = FindEvent(targetPosition + DirVector(directionRecord));
            if (ev == null)
            {
                ev = FindEvent(targetPosition);
            }
            if (ev != null)
            {
                ev.ExcuteEvent(() => { });
            }
            return;
        }
        if (joystick.arrowUpBtn.IsClick()) Walk("Up");
        else if (joystick.arrowDownBtn.IsClick()) Walk("Down");
        else if (joystick.arrowLeftBtn.IsClick()) Walk("Left");
        else if (joystick.arrowRightBtn.IsClick()) Walk("Right");
    }

    void Walk(string direction)
    {
        // The facing changes even when overloading blocks the step, so the sprite turns in place.
        directionRecord = direction;
        if (GameManager.GetInstance().tankMoveLimit)
        {
            UpdateSprite();
            HunterNet.HotfixBridge.Tip("货仓超载，战车无法行驶！");
            return;
        }
        StartMove(targetPosition + DirVector(direction));
    }

    /// <summary>
    /// 走向相邻一格；超过一格视为瞬移，直接放到目标格，队员一并放过去
    /// </summary>
    void StartMove(Vector3 newPosition)
    {
        GameManager gm = GameManager.GetInstance();
        Vector3 oldPosition = targetPosition;
        List<GameObject> followers = gm != null ? gm.teamFollower : new List<GameObject>();
        // The 1.01 tolerance absorbs float error for a one-cell step; anything farther is placed
        // directly.
        if (Vector3.Distance(newPosition, oldPosition) > 1.01f)
        {
            //瞬移
            PlaceAt(newPosition);
            return;
        }
        targetPosition = newPosition;
        moving = true;
        // 每个队员走到前一位让出的格
        Vector3 freeCell = oldPosition;
        foreach (GameObject follower in followers)
        {
            TeamFollowerControl tfc = follower.GetComponent<TeamFollowerControl>();
            tfc.SwitchMoveable(true);
            // Each follower's returned cell becomes the target handed to the next follower in the
            // list.
            freeCell = tfc.MoveToPos(freeCell);
        }
    }

    /// <summary>
    /// 直接放到 pos 停下，队员一并放过去（进图、传送）
    /// </summary>
    public void PlaceAt(Vector3 pos)
    {
        moving = false;
        transform.position = pos;
        targetPosition = pos;
        spriteIndex = 0;
        UpdateSprite();
        // 同屏：瞬移后下一帧按进图重报位置
        SameScreenAgent.ResetReportedCell();
        GameManager gm = GameManager.GetInstance();
        if (gm == null)
        {
            return;
        }
        foreach (GameObject follower in gm.teamFollower)
        {
            TeamFollowerControl tfc = follower.GetComponent<TeamFollowerControl>();
            follower.transform.position = pos;
            tfc.targetPosition = pos;
            // Followers are stopped and settled on the same cell as the leader.
            tfc.SwitchMoveable(false);
            tfc.OnPlayerMoveEnd();
        }
    }

    void MoveStep()
    {
        animTimer += Time.deltaTime;
        // A new walking frame every 0.15 s while moving.
        if (animTimer > AnimFrameInterval)
        {
            animTimer = 0;
            spriteIndex++;
            UpdateSprite();
        }
        if (!StepTowards(transform, targetPosition, moveSpeed))
        {
            return;
        }
        moving = false;
        OnMoveEnd();
    }

    /// <summary>
    /// 以 speed 向 target 走一帧，到达返回 true（队员共用）
    /// </summary>
    internal static bool StepTowards(Transform t, Vector3 target, float speed)
    {
        Vector3 delta = target - t.position;
        float distance = delta.magnitude;
        float step = speed * Time.deltaTime;
        // Snapping onto the target when within one frame's step avoids overshoot: at speed 4 and
        // 0.02 s frames the step is 0.08, so one cell takes 12 partial frames and lands on the
        // 13th.
        if (distance > step)
        {
            t.position = t.position + delta / distance * step;
            return false;
        }
        t.position = target;
        return true;
    }

    void OnMoveEnd()
    {
        spriteIndex = 0;
        UpdateSprite();
        GameManager gm = GameManager.GetInstance();
        if (gm == null)
        {
            return;
        }
        foreach (GameObject follower in gm.teamFollower)
        {
            // Followers are notified before any event or battle runs.
            follower.GetComponent<TeamFollowerControl>().OnPlayerMoveEnd();
        }
        // The counter falls on every completed step, including steps that trigger an event.
        stepForEnemy--;
        // 踩上的事件（地雷、敌人等）
        if (!gm.isPause)
        {
            I_Event ev = FindEvent(targetPosition);
            if (ev != null)
            {
                ev.ExcuteEvent(() => { });
            }
        }
        // 遇敌步数走完：本地图有随机敌群时随机一组开战，步数重新计算
        if (stepForEnemy <= 0 && !gm.isPause)
        {
            // When paused, the counter stays at zero or below, so the check fires again on the
            // next step taken while unpaused.
            InitStepForEnemy();
            List<string> groups;
            // Maps without an entry or with an empty list only reset the counter; otherwise one
            // group is picked uniformly.
            if (DataUtil.mapEnemyGroupDic.TryGetValue(gm.activeGameSceneId, out groups) && groups.Count > 0)
            {
                gm.OnBattleForEnemyGroup(PrefabUtil.GetEnemyGroupObj(groups[Random.Range(0, groups.Count)]));
            }
        }
    }

    I_Event FindEvent(Vector3 cell)
    {
        GameManager gm = GameManager.GetInstance();
        if (gm == null || gm.gameSceneRoot == null)
        {
            return null;
        }
        // Comparing snapped centres with == is exact because both sides come from the same Floor +
        // 0.5 computation.
        float x = SnapCellCenter(cell.x);
        float y = SnapCellCenter(cell.y);
        // Only active components are returned, and the first event on the cell in hierarchy order
        // wins.
        foreach (MonoBehaviour mb in gm.gameSceneRoot.GetComponentsInChildren<MonoBehaviour>())
        {
            if (mb is I_Event && mb.isActiveAndEnabled
                && SnapCellCenter(mb.transform.position.x) == x && SnapCellCenter(mb.transform.position.y) == y)
            {
                return (I_Event)mb;
            }
        }
        return null;
    }

    static Vector3 DirVector(string direction)
    {
        switch (direction)
        {
            case "Up": return Vector3.up;
            case "Left": return Vector3.left;
            case "Right": return Vector3.right;
            // Any unknown direction is treated as down, matching WalkSprites.
            default: return Vector3.down;
        }
    }

    void UpdateSprite()
    {
        ShowWalkSprite(transform, WalkSprites(directionRecord, spriteArrUp, spriteArrDown, spriteArrLeft, spriteArrRight), spriteIndex);
    }

    /// <summary>
    /// 按朝向取行走图（队员、停放的战车共用）
    /// </summary>
    internal static Sprite[] WalkSprites(string direction, Sprite[] up, Sprite[] down, Sprite[] left, Sprite[] right)
    {
        switch (direction)
        {
            case "Up": return up;
            case "Left": return left;
            case "Right": return right;
            default: return down;
        }
    }

    /// <summary>
    /// 行走图第 index 帧显示在子节点 0 的 SpriteRenderer 上
    /// </summary>
    internal static void ShowWalkSprite(Transform t, Sprite[] arr, int index)
    {
        // Nothing changes when the array is null or empty or the object has no child.
        if (arr == null || arr.Length == 0 || t.childCount == 0)
        {
            return;
        }
        SpriteRenderer sr = t.GetChild(0).GetComponent<SpriteRenderer>();
        if (sr != null)
        {
            sr.sprite = arr[index % arr.Length];
        }
    }
}
