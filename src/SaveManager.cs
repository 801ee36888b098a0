/*
 * Keeps the one active save, a SavePlayer, in the static instance and reads and writes it as
 * BinaryFormatter files. Offline, slots 0–2 map to Data.save, Data1.save and Data2.save under
 * Application.dataPath. In online mode every slot maps to one per-account file under
 * persistentDataPath, and Save applies position sync before writing and schedules a cloud push
 * after. Loads deserialize through SaveBinder, which rejects any type outside an allowed set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

public class SaveManager
{
    // ── 联机模式：登录后切到云存档，Save 写本地后顺便 push ──
    internal static bool OnlineMode = false;
    /// <summary>
    /// Zero means no account is bound, and SaveBelongsToCurrentAccount treats only positive ids as
    /// bound.
    /// </summary>
    internal static long OnlineAccountId = 0;

    /// <summary>云档内存里的数据属于哪个账号（与 OnlineAccountId 分离：预热积分时两者不同）</summary>
    internal static long SaveOwnerAccountId = 0;

    /// <summary>
    /// Null until New, Load or EnterOnlineCloud runs; BindOnlineAccount clears it on an account
    /// change and DeleteSave clears it too. GetSavePlayer returns null while it is null.
    /// </summary>
    public static SaveManager instance;

    internal int saveIndex;

    private static string GetOnlineSaveFile()
    {
        // Example: account 42 gives persistentDataPath + "/DataOnline_42.save".
        return Application.persistentDataPath + "/DataOnline_" + OnlineAccountId + ".save";
    }

    /// <summary>启动时提前绑定账号，使排行/榜单预热只读本地积分，不被 Title 进度覆盖</summary>
    internal static void BindOnlineAccount(long accountId)
    {
        if (OnlineAccountId != accountId)
        {
            // Switching accounts drops the in-memory save and clears its owner, so data loaded for
            // the previous account is neither read nor saved as the new account's.
            OnlineAccountId = accountId;
            SaveOwnerAccountId = 0;
            instance = null;
        }
    }

    internal static bool SaveBelongsToCurrentAccount()
    {
        return OnlineAccountId > 0 && SaveOwnerAccountId == OnlineAccountId;
    }

    /// <summary>登录/进游戏时调用：切到云存档模式</summary>
    internal static void EnterOnlineCloud(SavePlayer sp)
    {
        OnlineMode = true;
        RuntimeTuning.ClampSaveToMaxLevel(sp);
        // Index -1 is never used for a path, because OnlineMode is already true and GetSaveFile
        // then ignores the index.
        instance = new SaveManager(-1);
        instance.savePlayer = sp;
        SaveOwnerAccountId = OnlineAccountId;
    }

    private static string GetSaveFile(int saveIndex)
    {
        string saveFile0 = Application.dataPath + "/Data.save";
        string saveFile1 = Application.dataPath + "/Data1.save";
        string saveFile2 = Application.dataPath + "/Data2.save";

        // 联机模式：不论 saveIndex 是几，统一落到与账号绑定的云档文件
        if (OnlineMode)
        {
            return GetOnlineSaveFile();
        }

        if (saveIndex == 0)
        {
            return saveFile0;
        }
        else if (saveIndex == 1)
        {
            return saveFile1;
        }
        else if (saveIndex == 2)
        {
            return saveFile2;
        }
        // Offline, any index other than 0, 1 or 2 (such as -1) falls back to Data.save.
        return saveFile0;
    }

    internal SavePlayer savePlayer = new SavePlayer();

    public SaveManager(int saveIndex)
    {
        this.saveIndex = saveIndex;
    }

    internal static SavePlayer GetSavePlayer()
    {
        if (instance == null)
        {
            return null;
        }
        return instance.savePlayer;
    }

    public static void Save()
    {
        // Position sync runs before serialization, so whatever it changes in the save is part of
        // what gets written and pushed.
        if (OnlineMode && instance != null && instance.savePlayer != null)
            PositionSync.Apply(instance.savePlayer);

        // With no instance, nothing is written and nothing is pushed.
        if (instance != null)
            SaveToIndex(instance.saveIndex);

        if (OnlineMode && instance != null && instance.savePlayer != null)
            HunterNet.CloudSaveManager.MarkDirtyAndPushSoon();
    }

    private static void SaveToIndex(int saveIndex)
    {
        BinaryFormatter formatter = new BinaryFormatter();
        // File.Create overwrites any existing file for the slot.
        FileStream fs = File.Create(GetSaveFile(saveIndex));
        formatter.Serialize(fs, instance.savePlayer);
        fs.Close();
    }

    internal static void Load(int saveIndex)
    {
        BinaryFormatter formatter = new BinaryFormatter();
        formatter.Binder = new SaveBinder();
        FileStream fs = File.Open(GetSaveFile(saveIndex), FileMode.Open);
        try
        {
            // The instance is replaced before deserializing, so if reading fails the previous save
            // is lost and a default SavePlayer with this index stays active.
            instance = new SaveManager(saveIndex);
            SavePlayer sp = formatter.Deserialize(fs) as SavePlayer;
            // A deserialized save with no renownDic gets an empty one, so callers can use it
            // without a null check.
            if (sp.renownDic == null)
            {
                sp.renownDic = new Dictionary<string, int>();
            }
            instance.savePlayer = sp;
            // Item instance ids are normalized only after the save has been installed on the live
            // instance.
            ItemInstanceIdNormalizer.Apply(instance.savePlayer);
        }
        finally
        {
            fs.Close();
        }
    }

    internal static List<(string, string)> LoadList()
    {
        BinaryFormatter formatter = new BinaryFormatter();
        formatter.Binder = new SaveBinder();
        List<(string, string)> list = new List<(string, string)>();
        // Always returns three entries in slot order; a slot with no file gets "n." and "LV:" with
        // no values.
        for (int i = 0; i < 3; i++)
        {
            if (IsSaveFileExist(i))
            {
                FileStream fs = File.Open(GetSaveFile(i), FileMode.Open);
                try
                {
                    SavePlayer sp = formatter.Deserialize(fs) as SavePlayer;
                    string name;
                    // Example: slot 0 whose "main1" name is "Hero" shows "1.Hero"; with no such
                    // name it shows "1.main1".
                    string nameText = (i + 1) + "." + (sp.nameDic != null && sp.nameDic.TryGetValue("main1", out name) && !string.IsNullOrEmpty(name) ? name : "main1");
                    // The level shown is the first actor's.
                    string levelText = "LV:" + sp.actors[0].level;
                    list.Add((nameText, levelText));
                }
                finally
                {
                    fs.Close();
                }
            }
            else
            {
                string nameText = (i + 1) + ".";
                string levelText = "LV:";
                list.Add((nameText, levelText));
            }
        }
        return list;
    }

    public static bool IsSaveFileExist(int saveIndex)
    {
        if (File.Exists(GetSaveFile(saveIndex)))
        {
            return true;
        }
        return false;
    }

    public static bool IsAllSaveEmpty()
    {
        for (int i = 0; i < 3; i++)
        {
            if (IsSaveFileExist(i))
            {
                return false;
            }
        }
        return true;
    }

    internal static void New(int saveIndex)
    {
        instance = new SaveManager(saveIndex);
        instance.savePlayer.saveVersion = ConstantSet.SAVE_VERSION_LIMIT;
    }

    internal static void DeleteSave(int saveIndex)
    {
        // Unlike Delete, this also clears the active save.
        File.Delete(GetSaveFile(saveIndex));
        instance = null;
    }

    public static int GetPPValue(string id)
    {
        if (PlayerPrefs.HasKey(id))
        {
            return PlayerPrefs.GetInt(id);
        }
        return 0;
    }

    public static void SetPPValue(string id, int value)
    {
        PlayerPrefs.SetInt(id, value);
    }

    /// <summary>
    /// Keeps the highest value: with 50 stored, 40 is ignored and 60 replaces it; a missing key
    /// takes any value.
    /// </summary>
    public static void SetScoreValue(string id, int value)
    {
        if (PlayerPrefs.HasKey(id))
        {
            if (value > PlayerPrefs.GetInt(id))
            {
                PlayerPrefs.SetInt(id, value);
            }
        }
        else
        {
            PlayerPrefs.SetInt(id, value);
        }
    }

    internal static int FindFirstEmptySaveIndex()
    {
        // Returns -1 when all three slots have files.
        int firstEmpty = -1;
        for (int i = 0; i < 3; i++)
        {
            if (!IsSaveFileExist(i))
            {
                firstEmpty = i;
                break;
            }
        }
        return firstEmpty;
    }

    internal static void Delete(int saveIndex)
    {
        File.Delete(GetSaveFile(saveIndex));
    }

    internal static void Copy(int originIndex, int newIndex)
    {
        // Copy goes through Load, so the source slot becomes the active save, which is then
        // written to newIndex. In online mode both indices resolve to the same file.
        Load(originIndex);
        SaveToIndex(newIndex);
    }

    /// <summary>读档只认存档里会出现的类型：本游戏的类型、基础值类型与字符串，以及由它们组成的数组和集合。</summary>
    private sealed class SaveBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // An unresolved or disallowed type throws SerializationException, which aborts the
            // whole deserialization.
            Type t = Type.GetType(typeName + ", " + assemblyName);
            if (t == null || !Allowed(t))
            {
                throw new SerializationException("存档里有不认识的类型：" + typeName);
            }
            return t;
        }

        private static bool Allowed(Type t)
        {
            if (t.IsArray)
            {
                // Arrays are judged by their element type, so int[] passes and an array of a
                // rejected type fails.
                return Allowed(t.GetElementType());
            }
            if (t.IsGenericType)
            {
                Type g = t.GetGenericTypeDefinition();
                // Only List, Dictionary, HashSet, KeyValuePair and the runtime's generic equality
                // comparer, which dictionaries serialize with their contents, are accepted as
                // generic definitions, and each type argument must pass too.
                if (g != typeof(List<>) && g != typeof(Dictionary<,>) && g != typeof(HashSet<>) && g != typeof(KeyValuePair<,>)
                    && g.FullName != "System.Collections.Generic.GenericEqualityComparer`1")
                {
                    return false;
                }
                foreach (Type a in t.GetGenericArguments())
                {
                    if (!Allowed(a)) return false;
                }
                return true;
            }
            // A non-generic type passes only if it is in SavePlayer's assembly, is a primitive or
            // an enum, or is string; for example, DateTime and decimal are rejected.
            return t.Assembly == typeof(SavePlayer).Assembly || t.IsPrimitive || t.IsEnum || t == typeof(string);
        }
    }
}
