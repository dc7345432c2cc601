using System;

/// <summary>
/// Marks a menu's field whose value is kept when the menu is stashed and given back when it is restored.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class RestoreFromStash : Attribute
{
}
