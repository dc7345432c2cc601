/*
 * Computes the head's angle relative to the body and the rotated head offset. The body angle is
 * subtracted from a target angle, wrapped, and folded softly into a range, and the result rotates
 * head.headPosition into position.
 */
using UnityEngine;

[System.Serializable]
public class HeadAnimation
{
    public HeadSkinPart head;
    public Vector2 position;
    public float rotation;
    /// <summary>
    /// Values are in radians. The target is about 11.5°, above the allowed range of about -75° to
    /// 5°, so a level body always takes the soft clamp below.
    /// </summary>
    public float wantedRotation = 0.20071286f;
    public float maxRotation = 0.08726646f;
    public float minRotation = -1.3089969f;

    public HeadAnimation(HeadSkinPart head)
    {
        this.head = head;
    }

    public void Update(Vector2 ass, Vector2 shoulder)//传身体和脖子，臀部和肩位置，满足这条直线
    {
        Vector2 vec = shoulder - ass;
        float rad = Mathf.Atan2(vec.y, vec.x);//计算身体角度

        Update(rad);
    }

    public void Update(float bodyAngle)//传身体角度
    {
        //计算头部角度
        rotation = wantedRotation - bodyAngle;

        //角度的clamp，防止穿出
        if (rotation <= -Mathf.PI)
        {
            rotation += Mathf.PI*2f; // trigonometry 360 degrees trick
        }
        else if (rotation > Mathf.PI)
        {
            rotation -= Mathf.PI * 2f;
        }

        if (rotation < minRotation || rotation > maxRotation)
        {
            // lerping for soft transition
            float clamp_min = maxRotation;
            float clamp_max = minRotation + Mathf.PI * 2;
            if (rotation < 0) { rotation += Mathf.PI * 2; }
            // Maps the out-of-range arc, which runs from maxRotation up to minRotation+2π,
            // linearly onto max..min. For example, a rotation of 0.2007 gives t≈0.023 and a result
            // of ≈0.055.
            float t = (rotation - clamp_min) / (clamp_max - clamp_min);
            rotation = Mathf.Lerp(maxRotation, minRotation, t);
        }

        float cos = Mathf.Cos(rotation);
        float sin = Mathf.Sin(rotation);



        position.x = cos*head.headPosition.x - sin*head.headPosition.y;
        position.y = sin*head.headPosition.x + cos*head.headPosition.y;
    }
}
