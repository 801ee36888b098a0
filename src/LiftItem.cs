/*
 * One lift panel entry that copies its row's ids and name and places itself in an eight-row grid.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// 电梯面板的一项：子节点 0 是光标，文字显示电梯名；每列 8 项
/// </summary>
public class LiftItem : MonoBehaviour
{
    internal const int RowCount = 8;
    const float ColumnWidth = 240f;
    const float RowHeight = 40f;

    public string id;
    public string locId;
    public string tpId;

    public void Init(LiftData liftData, int index)
    {
        id = liftData.id;
        locId = liftData.locId;
        tpId = liftData.tpId;
        TextMeshProUGUI nameText = GetComponentInChildren<TextMeshProUGUI>(true);
        if (nameText != null)
        {
            nameText.text = liftData.name;
        }
        // Items fill columns top to bottom: index 10 sits in column 1, row 2, at (240, -80).
        transform.localPosition = new Vector3(index / RowCount * ColumnWidth, -(index % RowCount) * RowHeight, 0);
    }
}
