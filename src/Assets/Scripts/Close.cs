/*
 * Click handler that hides the assigned tutorial by setting its alpha to 0; nothing happens when
 * no tutorial is assigned.
 */
using UnityEngine;

public class Close : MonoBehaviour
{
    public AnimatedAlpha tutorial;
    public GameObject plan;
    // Use this for initialization
    void Start()
    {

    }

    void OnClick()
    {
        if (tutorial != null)
        {
            tutorial.alpha = 0;
        }
        if (plan != null)
        {

        }

    }
}
