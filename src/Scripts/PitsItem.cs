/*
 * Base for pits entries: owning Pits, an id, and an unlock flag that defaults to true.
 */
using UnityEngine;


public class PitsItem : ClickTarget
{
    public Pits pits;

    public string id;

    public virtual bool isUnlocked
    {
        get
        {
            return true;
        }
    }
}
