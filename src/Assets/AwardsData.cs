/// <summary>
/// Holds one turntable prize: its name, needle angle range and draw weight.
/// </summary>
public class AwardsData
{
    public int top;
    public string name;
    public float max;
    public float min;
    public float probability;
}
