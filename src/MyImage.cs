/*
 * An Image whose raycast hit test is decided by the Collider2D on the same object, via
 * OverlapPoint.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

//需要对图片像素透明也进行过滤，而只有Physics2DRaycaster支持collider检测，所以需要添加基于Image做的collider接口
public class MyImage : Image
{
    public override bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        Collider2D collider2D = GetComponent<Collider2D>();
        return collider2D.OverlapPoint(screenPoint);
    }
}
