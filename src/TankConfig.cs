/*
 * A chassis table row held as a component: base stats, cargo size, factory parts and walking
 * sprites.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 战车底盘表的一行（底盘 prefab：行走图、战斗载体 hole1..holeN）
/// </summary>
public class TankConfig : MonoBehaviour
{
    public string id;
    public int spMax;//底盘基础装甲
    public int def;
    public int hit;
    public int miss;
    public int itemMax = 4;//货仓格数
    /// <summary>
    /// TankStat fills the slots in list order. An empty id leaves its slot empty, and entries
    /// beyond the slot count are dropped.
    /// </summary>
    public List<string> initHoles = new List<string>();//原装孔位武器
    public List<string> initComputer = new List<string>();
    public List<string> initEngine = new List<string>();

    //行走动画
    public Sprite[] spriteArrUp;
    public Sprite[] spriteArrDown;
    public Sprite[] spriteArrLeft;
    public Sprite[] spriteArrRight;
}
