/*
 * Tallies how often a weighted random pick lands on each of four weights, then logs the counts.
 * Get scales the weight total by 1000, draws an integer below it, and walks cumulative sums from
 * ArraySum and TakeSum to find the bucket holding the draw.
 */
using UnityEngine;
using System;

public class NewBehaviourScript : MonoBehaviour
{

    static System.Random rnd = new System.Random(); //乱数生成インスタンス

    void Main()
    {
        float[] probArray = new float[4] { 0.98f, 0.55f, 0.23f, 0.01f };
        int[] c = new int[4];

        // Draws many samples so each count in c ends up roughly proportional to its weight.
        for (int i = 0; i < 1770000; i++)
        {
            int p = Get(probArray);
            c[p]++;
        }

        Debug.Log("结果：");
        foreach (int v in c)
        {
            Debug.Log(v);
        }

    }

    private int Get(float[] prob)
    {
        int index = 0;                                     //（１）当選した配列の添字を格納する変数
        int sum = (int)(ArraySum(prob) * 1000);    //（２）配列の合計 x 1000
        float r = rnd.Next(0, sum) / 1000f;                //（３）配列の合計の値よりも少さい範囲から乱数を生成　生成する乱数を 1000 で除算して少数化する

        for (int i = 0; i < prob.Length; i++)
        {
            //（５）0 から所定の番号の値までをカウント 例 prave[0]=0 prave[1]=0+prave[0] prave[2]=0+prave[0]+prave[1] prave[3]~以下略
            float pb1 = TakeSum(i, prob);
            float pb2 = TakeSum(i + 1, prob);

            // Example: weights 0.98, 0.55, 0.23 and 0.01 give bounds 0, 0.98, 1.53, 1.76 and 1.77,
            // so r = 1.2 falls in [0.98, 1.53) and picks index 1; if no range matches, index stays
            // 0.
            if (r >= pb1 && r < pb2)
            {
                index = i;
                break;
            }
        }

        return index;
    }

    private float ArraySum(float[] prob)
    {
        float totalSum = 0f;

        for (int i = 0; i < prob.Length; i++)
        {
            totalSum += prob[i];
        }

        return totalSum;
    }
    /*****************************
　* 配列の先頭から指定した場所までの合計値を求める
　*****************************/
    private float TakeSum(int num, float[] prob)
    {
        float s = 0f;
        for (int i = 0; i < num; i++)
        {
            s += prob[i];
        }
        return s;
    }

    
}
