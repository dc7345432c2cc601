/*
 * Moves the overlay to positionOffset and sets the Animator's "start" flag either immediately or
 * after startDelay seconds, counted down in Update.
 */
using Linq = System.Linq;
using UnityEngine;

public class OverlayAnimation : MonoBehaviour
{
    public Vector3 positionOffset = new Vector3(-1f, 1f, -5f);
    public float startDelay = 0;
    private float delayTimer;
    Animator animator;

    // Use this for initialization
        
    void Start ()
    {
        animator = GetComponent<Animator>();
        transform.localPosition = positionOffset;
        delayTimer = startDelay;
        // A negative startDelay never starts the animation: Start requires exactly zero, and
        // Update only counts down positive values.
        if (delayTimer == 0f)
        {
            animator.SetBool("start", true);
        }
    }
    
    // Update is called once per frame
    void Update()
    {
        if(delayTimer > 0)
        {
            delayTimer -= Time.deltaTime;
            if(delayTimer <= 0f)
            {
                animator.SetBool("start", true);
                delayTimer = 0f;
            }
        }

    }

}
