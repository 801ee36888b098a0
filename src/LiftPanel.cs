/*
 * A lift selection panel that lists destinations in a grid and teleports to the chosen one. Open
 * pauses the game, registers the panel as the active UI and rebuilds the list, then shows it after
 * a 0.1 s delay. Update reads controller input each frame. Up and down step through items with
 * wrap-around, and left and right jump by a column of lieMaxCount. A or B ends in OnPressOk, which
 * hides the panel, unpauses and calls GameManager.OnTP with the chosen item's location and
 * teleport ID.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LiftPanel : MonoBehaviour
{
    static LiftPanel instance;
    List<LiftItem> liftItems = new List<LiftItem>();
    string curId;
    int cursorIndex;
    /// <summary>
    /// Column height used for left and right moves, which is RowCount capped at the item count.
    /// </summary>
    int lieMaxCount;

    public static LiftPanel GetInstance()
    {
        return instance;
    }

    void Awake()
    {
        instance = this;

        //隐藏界面
        gameObject.SetActive(false);
    }

    public void Open(string curId, List<LiftData> liftDatas)
    {
        this.curId = curId;

        // Pausing and claiming the active UI happen right away, while the panel only becomes
        // visible after the delay.
        GameManager.GetInstance().isPause = true;
        MenuPanel.GetInstance().activeUI = gameObject;

        RenderList(liftDatas);

        StoryHelper.Wait(0.1f, () => {
            RefreshCursor();
            gameObject.SetActive(true);
        });
    }

    void RenderList(List<LiftData> liftDatas)
    {
        liftItems = new List<LiftItem>();

        Transform listPanel = transform.GetChild(0);
        Transform template = TransformUtil.Clear(listPanel);

        int index = 0;
        foreach (LiftData liftData in liftDatas)
        {
            GameObject newItem = Instantiate(template.gameObject);
            newItem.transform.SetParent(listPanel);
            newItem.transform.localScale = Vector3.one;
            newItem.SetActive(true);

            LiftItem liftItem = newItem.GetComponent<LiftItem>();
            liftItem.Init(liftData, index);
            liftItems.Add(liftItem);

            if (liftItem.id.Equals(curId))
            {
                // If no item matches curId, cursorIndex keeps its value from the last time the
                // panel was open.
                cursorIndex = index;
            }

            index++;
        }

        lieMaxCount = Math.Min(LiftItem.RowCount, liftItems.Count);
    }

    void RefreshCursor()
    {
        for (int i = 0; i < liftItems.Count; i++)
        {
            // Children are read at i + 1, so item i is expected one slot after the list panel's
            // first child.
            Transform targetUI = transform.GetChild(0).GetChild(i + 1);

            if (i == cursorIndex)
            {
                targetUI.GetChild(0).gameObject.SetActive(true);
            }
            else
            {
                targetUI.GetChild(0).gameObject.SetActive(false);
            }
        }
    }

    void Update()
    {
        if (!MenuPanel.GetInstance().IsUIEnable(gameObject))
        {
            return;
        }

        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        //按B取消
        if (InputManager.GetInstance().myJoystickController.bBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorCancel();

            // Cancelling still goes through OnPressOk, passing the current lift's ID.
            OnPressOk(curId);
            return;
        }

        //按方向上
        if (InputManager.GetInstance().myJoystickController.arrowUpBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorMove();

            // The up button increases the index and down decreases it, each wrapping at the ends.
            cursorIndex++;
            if (cursorIndex >= liftItems.Count)
            {
                cursorIndex = 0;
            }

            RefreshCursor();
            return;
        }
        //按方向下
        if(InputManager.GetInstance().myJoystickController.arrowDownBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorMove();

            cursorIndex--;
            if (cursorIndex < 0)
            {
                cursorIndex = liftItems.Count - 1;
            }

            RefreshCursor();
            return;
        }
        //按方向左
        if (InputManager.GetInstance().myJoystickController.arrowLeftBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorMove();

            // Example with lieMaxCount 4 and 7 items: from index 1, 1 - 4 = -3, then +8 = 5, which
            // is valid, so the cursor moves to 5.
            cursorIndex -= lieMaxCount;
            if (cursorIndex < 0)
            {
                cursorIndex += lieMaxCount*2;
                if(cursorIndex >= liftItems.Count)
                {
                    cursorIndex -= lieMaxCount;
                }
            }

            RefreshCursor();
            return;
        }
        //按方向右
        if (InputManager.GetInstance().myJoystickController.arrowRightBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorMove();

            // Example with lieMaxCount 4 and 7 items: from index 5, 9 is out of range, and 9 - 8 =
            // 1. From index 3, 7 is out of range, 7 - 8 = -1, and adding 4 returns to 3, so the
            // cursor stays put.
            cursorIndex += lieMaxCount;
            if (cursorIndex >= liftItems.Count)
            {
                cursorIndex -= lieMaxCount*2;
                if (cursorIndex < 0)
                {
                    cursorIndex += lieMaxCount;
                }
            }

            RefreshCursor();
            return;
        }

        //按A确定
        if (InputManager.GetInstance().myJoystickController.aBtn.IsClick())
        {
            OnPressOk(liftItems[cursorIndex].id);
        }
    }

    void OnPressOk(string id)
    {
        gameObject.SetActive(false);
        MenuPanel.GetInstance().activeUI = null;
        GameManager.GetInstance().isPause = false;

        LiftItem liftItem = null;
        foreach (LiftItem oneItem in liftItems)
        {
            if (oneItem.id.Equals(id))
            {
                liftItem = oneItem;
                break;
            }
        }

        GameManager.GetInstance().OnTP(liftItem.locId, liftItem.tpId, true);
    }
}
