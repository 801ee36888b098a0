/*
 * Sets the text of a head-above name plate. If no text field is assigned, it searches child
 * objects (including inactive ones) for one, and adds one as a last resort.
 */
using TMPro;
using UnityEngine;

/// <summary>角色头顶的名牌。</summary>
public class HeadNamePlate : MonoBehaviour
{
    public TextMeshProUGUI nameText;

    public void SetName(string name)
    {
        if (nameText == null)
        {
            nameText = GetComponentInChildren<TextMeshProUGUI>(true);
            if (nameText == null)
            {
                nameText = gameObject.AddComponent<TextMeshProUGUI>();
            }
        }
        nameText.text = name ?? "";
    }
}
