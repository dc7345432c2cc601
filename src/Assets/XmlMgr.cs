/*
 * Serves as a lazily created singleton that holds the wheel's six prize records, built in code by
 * LoadXml and keyed 1 to 6. GetTopInfo returns one record by key, and GetProbabilityAll returns
 * all weights in dictionary enumeration order for the weighted draw. Both build the dictionary on
 * first use, so either can be called first.
 */
using System.Collections.Generic;
using UnityEngine;

public class XmlMgr : MonoBehaviour {
    
    /// <summary>
    /// Key:top
    /// Value:AwardsData
    /// </summary>
    private Dictionary<int, AwardsData> mNeedleDic;
    private Dictionary<int, AwardsData> mDishDic;
    private string path1 = "needle";

    private static XmlMgr mInstance = null;

    /// <summary>
    /// Creates a new GameObject named XmlMgr on the first request; later calls return the same
    /// instance.
    /// </summary>
    public static XmlMgr GetInstance()
    {
        if (mInstance == null)
        {
            mInstance = new GameObject("XmlMgr").AddComponent<XmlMgr>();
        }
        return mInstance;
    }

    /// <summary>
    /// Each record carries the prize name, the needle angle range the turntable lands in, and a
    /// draw weight. The weights total 1.395, so the 0.9 prize under key 6 is drawn about 65% of the
    /// time and the 0.005 prize under key 1 about 0.36%.
    /// </summary>
    private Dictionary<int, AwardsData> LoadXml()
    {
        Dictionary<int, AwardsData> dic = new Dictionary<int, AwardsData>();
        for (int i = 1; i <= 6; i++)
        {
            AwardsData data = new AwardsData();
            switch (i)
            {
                case 1:
                    data.name="10个体力";
                    data.max=float.Parse("-88");
                    data.min=float.Parse("-43");
                    data.probability=float.Parse("0.005");
                    if (!dic.ContainsKey(1))
                    {
                        dic.Add(1, data);
                    }
                    break;
                case 2:
                    data.name="20个火箭";
                    data.max=float.Parse("95");
                    data.min=float.Parse("147");
                    data.probability=float.Parse("0.01");
                    Debug.Log("22222222222222");
                    if (!dic.ContainsKey(2))
                    {
                        dic.Add(2, data);
                    }
                    break;
                case 3:
                    data.name="5个体力";
                    data.max=float.Parse("-149");
                    data.min=float.Parse("-180");
                    data.probability=float.Parse("0.08");
                    Debug.Log("333333333333");
                    if (!dic.ContainsKey(3))
                    {
                        dic.Add(3, data);
                    }
                    break;
                case 4:
                    data.name="1个体力";
                    data.max=float.Parse("87");
                    data.min=float.Parse("33");
                    data.probability=float.Parse("0.1");
                    Debug.Log("4444444444");
                    if (!dic.ContainsKey(4))
                    {
                        dic.Add(4, data);
                    }
                    break;
                case 5:
                    data.name="2个火箭";
                    data.max=float.Parse("25");
                    data.min=float.Parse("-30");
                    data.probability=float.Parse("0.3");
                    Debug.Log("555555555");
                    if (!dic.ContainsKey(5))
                    {
                        dic.Add(5, data);
                    }
                    break;
                case 6:
                    data.name="200个火箭";
                    data.max=float.Parse("-95");
                    data.min=float.Parse("-142");
                    data.probability=float.Parse("0.9");
                    Debug.Log("666666666666");
                    if (!dic.ContainsKey(6))
                    {
                        dic.Add(6, data);
                    }            
                    break;
                default:
                    break;
            }

        }
        return dic;
    }

    public AwardsData GetTopInfo(int top)
    {
        // Builds the dictionary on first use and reuses it on later calls.
        if (mNeedleDic == null)
        {
            mNeedleDic = LoadXml();
        }
        // Keys outside 1 to 6 make the dictionary indexer throw KeyNotFoundException.
        AwardsData data = mNeedleDic[top];
        return data;
    }

    public float[] GetProbabilityAll()
    {
        if (mNeedleDic == null)
        {
            mNeedleDic = LoadXml();
        }
        // Has one slot per record, six in all, filled in the dictionary's key enumeration order;
        // the draw's index positions follow that order.
        float[] probability = new float[mNeedleDic.Count];
        int i = 0;
        foreach (int key in mNeedleDic.Keys)
        {
            probability[i] = mNeedleDic[key].probability;
            i++;
        }
        return probability;
    }

}
