/*
 * Menu subclass with no members of its own; everything comes from Menu.
 */
using UnityEngine;

public class JamProfilePic : Menu
{
}
