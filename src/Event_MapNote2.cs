/*
 * A glowing ground note with no saved state. It cycles through spriteArr every 0.3 s and hides
 * itself after its talk ends, without recording anything in the save.
 */
using UnityEngine;
using UnityEngine.Events;

//地面发光笔记
public class Event_MapNote2 : MonoBehaviour, I_Event
{
    private UnityAction onFinish;
    public Sprite[] spriteArr;
    private int spriteIndex;

    private float timer;

    void Start()
    {
    }

    private void FixedUpdate()
    {
        // The timer resets to 0 rather than subtracting 0.3, so time past the threshold is
        // dropped.
        timer += Time.deltaTime;
        if (timer > 0.3f)
        {
            timer = 0;
            spriteIndex++;
            spriteIndex %= spriteArr.Length;
            GetComponent<SpriteRenderer>().sprite = spriteArr[spriteIndex];
        }
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        TalkManager.GetInstance().StartTalk(gameObject, () =>
        {
            gameObject.SetActive(false);
        });
    }
}
