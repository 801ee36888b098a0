/*
 * Moves a party member toward the cell handed to it by the member ahead, and plays walking frames
 * while it goes. MoveToPos sets a new target and returns the cell this member is leaving, so a
 * chain of followers can pass cells down the line. SwitchMoveable gates whether Update runs.
 * OnPlayerMoveEnd asks for a stop at the next arrival; Stop then resets the frame and turns to
 * face the followed object. Init has to run first, since it sets the followed object, the starting
 * target and the sprite arrays.
 */
using UnityEngine;

/// <summary>
/// 跟在队长后面的队员：走到前一位让出的格，队长停下时到格即停并面向前一位。
/// 行走图显示在子节点 0 的 SpriteRenderer 上。
/// </summary>
public class TeamFollowerControl : MonoBehaviour
{
    /// <summary>
    /// Seconds of walking per frame; with 0.15 a new frame shows once animTimer passes 0.15, so at
    /// most about 6 frames a second.
    /// </summary>
    const float AnimFrameInterval = 0.15f;

    public string actorId;
    public string tankId;
    /// <summary>
    /// Holds "Up", "Down", "Left" or "Right" as produced by DirectionOf, and picks which sprite
    /// array UpdateSprite uses.
    /// </summary>
    public string directionRecord = "Down";
    public float moveSpeed = 4f;
    /// <summary>
    /// Init sets this to the current position, so a member given no order has nowhere to walk.
    /// </summary>
    public Vector3 targetPosition;

    public Sprite[] spriteArrUp;
    public Sprite[] spriteArrDown;
    public Sprite[] spriteArrLeft;
    public Sprite[] spriteArrRight;

    // 跟随的对象（队长或上一个队员）
    GameObject faceTeamer;
    bool moveable;
    /// <summary>
    /// Set by OnPlayerMoveEnd and cleared by MoveToPos, so a new order after the leader stops
    /// cancels the pending stop.
    /// </summary>
    bool stopOnArrive;
    /// <summary>
    /// Only Stop resets this to 0; otherwise it keeps climbing and is handed unchanged to
    /// PlayerContorlNew.ShowWalkSprite.
    /// </summary>
    int spriteIndex;
    float animTimer;

    /// <summary>
    /// actorId/tankId 为空时沿用已有值；按配置取行走图，本地没有该角色配置时抛异常（跟随对象已设好）
    /// </summary>
    public void Init(GameObject faceTeamer, string actorId, string tankId)
    {
        this.faceTeamer = faceTeamer;
        targetPosition = transform.position;
        // Only null keeps the stored id; an empty string replaces it.
        if (actorId != null) this.actorId = actorId;
        if (tankId != null) this.tankId = tankId;
        // A tank id takes precedence, so a member in a tank shows the chassis sprites rather than
        // its own.
        if (!string.IsNullOrEmpty(this.tankId))
        {
            // The dictionary indexer throws KeyNotFoundException when the chassis id has no
            // config.
            TankConfig tankConfig = DataUtil.tankConfigDic[StringUtil.GetDipanIdByTankId(this.tankId)];
            spriteArrUp = tankConfig.spriteArrUp;
            spriteArrDown = tankConfig.spriteArrDown;
            spriteArrLeft = tankConfig.spriteArrLeft;
            spriteArrRight = tankConfig.spriteArrRight;
        }
        else
        {
            // This indexer also throws when the actor id is not configured, after faceTeamer and
            // targetPosition are already set.
            ActorConfig actorConfig = DataUtil.actorConfigDic[this.actorId];
            ActorAppearance appearance = ActorSkinResolver.Of(actorConfig.id);
            spriteArrUp = appearance.Up;
            spriteArrDown = appearance.Down;
            spriteArrLeft = appearance.Left;
            spriteArrRight = appearance.Right;
        }
        // Shows the current frame in the recorded direction right away, without waiting for
        // Update.
        UpdateSprite();
    }

    /// <summary>
    /// 走向 newPos，返回自己让出的格（给下一位队员）
    /// </summary>
    public Vector3 MoveToPos(Vector3 newPos)
    {
        // The old target is returned, not the current position, so even mid-walk the next member
        // gets the cell this one was heading for.
        Vector3 freeCell = targetPosition;
        Vector3 delta = newPos - targetPosition;
        // A move to the same cell, within 1e-6 on the squared length, keeps the old facing.
        if (delta.sqrMagnitude > 1e-6f)
        {
            directionRecord = DirectionOf(delta);
        }
        targetPosition = newPos;
        stopOnArrive = false;
        return freeCell;
    }

    public void SwitchMoveable(bool moveable)
    {
        this.moveable = moveable;
    }

    /// <summary>
    /// 队长停下：到格即停，面向跟随对象
    /// </summary>
    public void OnPlayerMoveEnd()
    {
        stopOnArrive = true;
        // Update does nothing while moveable is false, so a member already on its cell is stopped
        // here; otherwise Update stops it on arrival.
        if ((transform.position - targetPosition).sqrMagnitude < 1e-6f)
        {
            Stop();
        }
    }

    void Stop()
    {
        stopOnArrive = false;
        moveable = false;
        spriteIndex = 0;
        // Facing is skipped when following nothing or itself, and when standing on the same spot
        // as the followed object.
        if (faceTeamer != null && faceTeamer != gameObject)
        {
            Vector3 toLeader = faceTeamer.transform.position - transform.position;
            if (toLeader.sqrMagnitude > 1e-6f)
            {
                directionRecord = DirectionOf(toLeader);
            }
        }
        UpdateSprite();
    }

    void Update()
    {
        if (!moveable)
        {
            return;
        }
        // A false result is treated as still walking, which advances the frame timer; true is
        // treated as arrival.
        if (!PlayerContorlNew.StepTowards(transform, targetPosition, moveSpeed))
        {
            animTimer += Time.deltaTime;
            if (animTimer > AnimFrameInterval)
            {
                // The timer resets to 0 instead of subtracting the interval, so any leftover time
                // past 0.15 is dropped.
                animTimer = 0;
                spriteIndex++;
                UpdateSprite();
            }
            return;
        }
        // Arriving without a stop request leaves moveable on and the frame unchanged until the
        // next MoveToPos.
        if (stopOnArrive)
        {
            Stop();
        }
    }

    static string DirectionOf(Vector3 delta)
    {
        // Ties go horizontal: (1,1) gives "Right", (0,-1) gives "Down", and a zero delta would
        // give "Left", which is why callers skip it.
        if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.y))
        {
            return delta.x > 0 ? "Right" : "Left";
        }
        return delta.y > 0 ? "Up" : "Down";
    }

    public void UpdateSprite()
    {
        PlayerContorlNew.ShowWalkSprite(transform, PlayerContorlNew.WalkSprites(directionRecord, spriteArrUp, spriteArrDown, spriteArrLeft, spriteArrRight), spriteIndex);
    }
}
