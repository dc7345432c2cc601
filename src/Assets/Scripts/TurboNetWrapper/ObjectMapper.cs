/*
 * Fills a new object's fields from a string-keyed dictionary, such as parsed JSON, by reflection.
 * Map<T> creates the instance and walks every instance field, public or private, and reads the
 * value stored under the field's name. It converts that value by the first matching CustomMapRule,
 * by a recursive Map for a nested dictionary, or by TryConvert followed by Convert.ChangeType.
 * TryConvert reshapes arrays, lists, enums and string-keyed dictionaries into the field's type.
 * Each converted value is checked against the field type before it is assigned, and a failure ends
 * the mapping with an exception naming the field or the types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Drasania.Net {

/// <summary>
/// Represents a field that shouldn't be handled by the mapper
/// </summary>
public sealed class IgnoreField : Attribute
{
}

/// <summary>
/// Field isn't necessary when mapping, this means it can be null. Otherwise, an exception will occur
/// </summary>
public sealed class OptionalFieldAttribute : Attribute
{
}

/// <summary>
/// A caller-supplied conversion that Map uses instead of its built-in ones. It applies only when
/// the value's runtime type equals sourceType exactly and the field's type, with any Nullable
/// unwrapped, equals destType exactly.
/// </summary>
public sealed class CustomMapRule
{
    public CustomMapRule ( Type sourceType, Type destType, Func<object, object> action)
    {
        this.action = action;
        this.sourceType = sourceType;
        this.destType = destType;
    }

    public Type sourceType { get; private set; }
    public Type destType { get; private set; }

    private Func<object, object> action;
    /// <summary>
    /// Runs the stored delegate; Map still checks that the result is assignable to the field and
    /// throws if it is not.
    /// </summary>
    public object Convert (object o)
    {
        return action.Invoke(o);
    }
}

public static class ObjectMapper
{
    /// <summary>
    /// Converts a key value store into a specified type.
    /// </summary>
    /// <typeparam name="T">Type to convert into.</typeparam>
    /// <param name="dict">The dictionary to use.</param>
    /// <returns>A new instance of T, filled in with information</returns>
    public static T Map<T> ( this IDictionary<string, object> dict, params CustomMapRule[] customRules ) where T : new()
    {
        // Extension entry point; the same rules array is passed down to every nested Map and
        // TryConvert call.
        return (T)Map(typeof(T), dict, customRules);
    }

    /// <summary>
    /// Converts a key value store into a specified type.
    /// </summary>
    /// <param name="type">Type to convert into.</param>
    /// <param name="dict">The dictionary to use.</param>
    /// <returns>A new instance of type, filled in with information</returns>
    private static object Map ( Type type, IDictionary<string, object> dict, params CustomMapRule[] customRules )
    {
        // Activator.CreateInstance needs a value type or a public parameterless constructor; the
        // new() constraint on Map<T> covers only the top-level type, not the field types that are
        // mapped recursively.
        object structItem = Activator.CreateInstance(type);

        // Private fields are included, so any field not marked IgnoreField or
        // OptionalFieldAttribute must have an entry in the dictionary.
        var fields = structItem.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        foreach (FieldInfo field in fields)
        {
            Type fieldType = field.FieldType;

            // If this field has the Ignore attribute, don't process.
            if ( field.GetCustomAttributes(typeof(IgnoreField), true).Length > 0 )
            {
                continue;
            }

            if ( field.MemberType != MemberTypes.Field )
            {
                continue;
            }
            
            object fieldData;
            // A missing key and a key holding null are treated alike: an optional field keeps its
            // default value, and any other field aborts the whole mapping with an exception.
            if (!dict.TryGetValue(field.Name, out fieldData) || fieldData == null)
            {
                if ( field.GetCustomAttributes(typeof(OptionalFieldAttribute), true).Length == 0)
                {
                    throw new Exception("Failed to fetch '" + field.Name + "' (" + fieldType.Name + ") from dictionary");
                }

                continue;
            }

            Type fieldDataType = fieldData.GetType();
            // Nullable fields are converted to their underlying type. For example, an int? field
            // holding a long 3 gets a conversion target of int, and the resulting boxed int 3 is
            // then assignable to the int? field.
            fieldType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
            // Matching uses the runtime type of the value, so a rule for long does not fire for an
            // int value; when several rules match, the first in the array wins.
            var rule = customRules.FirstOrDefault(r => r.destType == fieldType && r.sourceType == fieldDataType);
            if ( rule != null )
            {
                fieldData = rule.Convert(fieldData);
            }
            else if ( fieldData is Dictionary<string, object> && !fieldType.IsAssignableFrom(fieldDataType) && !fieldType.IsGenericType )

            {
                fieldData = Map(fieldType, fieldData as Dictionary<string, object>, customRules);
            }
            else
            {
                // TryConvert only reshapes containers, enums and dictionaries; ChangeType then
                // does scalar conversion, for example a long 5 from JSON into an int field.
                fieldData = TryConvert(fieldData, fieldType, customRules);
                
                try
                {
                    fieldData = Convert.ChangeType(fieldData, fieldType);
                }
                catch (InvalidCastException)
                {
                    throw new Exception("Unable to convert type " + fieldDataType.Name + " to " + fieldType.Name);
                }
            }

            // The type is read again because a rule or TryConvert can return a value of a
            // different type than the original.
            fieldDataType = fieldData.GetType();
            if (fieldType.IsAssignableFrom(fieldDataType))
            {
                field.SetValue(structItem, fieldData);
            }
            else
            {
                throw new Exception("Failed to assign " + field.Name + ", expected " + fieldType.Name + " but was " + fieldDataType.Name);
            }
        }
        return structItem;
    }

    /// <summary>
    /// Reshapes a value for four destination shapes: arrays, List&lt;T&gt;, enums given as strings,
    /// and Dictionary&lt;string, V&gt;. When no branch applies, or a branch's element-type test
    /// fails, source is returned unchanged and Map's ChangeType call accepts or rejects it.
    /// </summary>
    private static object TryConvert ( object source, Type destinationType, params CustomMapRule[] customRules )
    {
        Type sourceType = source.GetType();

        if ( destinationType.IsArray )
        {
            // Destination array type
            Type destTypeOfArray = destinationType.GetElementType();

            if ( source.GetType().IsArray )
            {
                // Source array type
                var sourceTypeOfArray = sourceType.GetElementType();

                // Copies into a typed array when the source is object[] or its elements already
                // fit. For example, object[] { "a", "b" } for a string[] field becomes a new
                // string[2].
                if (typeof(object) == sourceTypeOfArray || destTypeOfArray.IsAssignableFrom(sourceTypeOfArray))
                {
                    object[] sourceArray = (object[])source;

                    Array destArray = Array.CreateInstance(destTypeOfArray, sourceArray.Length);
                    Array.Copy(sourceArray, destArray, sourceArray.Length);

                    source = destArray;
                }
            }
            else if ( sourceType.IsGenericType )
            {
                // Source generic list
                var sourceGenericDef = sourceType.GetGenericTypeDefinition();
                var sourceGenericTypeArgs = sourceType.GetGenericArguments();

                if (typeof(List<>) == sourceGenericDef && typeof(object) == sourceGenericTypeArgs[0] || destTypeOfArray.IsAssignableFrom(sourceGenericTypeArgs[0]))
                {
                    var sourceArray = (List<object>)source;
                    var sourceArrayNormal = sourceArray.ToArray();
                    
                    Array destArray = Array.CreateInstance(destTypeOfArray, sourceArrayNormal.Length);

                    Array.Copy(sourceArrayNormal, destArray, sourceArrayNormal.Length);

                    source = destArray;
                }
            }
        }
        else if (destinationType.IsGenericType && typeof(List<>) == destinationType.GetGenericTypeDefinition())
        {
            // Destination generic list
            Type destListContainerType = destinationType.GetGenericArguments()[0];

            if ( sourceType.IsArray )
            {
                // Source array type
                var sourceTypeOfArray = sourceType.GetElementType();

                if (typeof(object) == sourceTypeOfArray || destListContainerType.IsAssignableFrom(sourceTypeOfArray))
                {
                    object[] sourceArray = (object[])source;

                    Array destArray = Array.CreateInstance(destListContainerType, sourceArray.Length);
                    Array.Copy(sourceArray, destArray, sourceArray.Length);

                    // The List<T> is built from the typed array through its IEnumerable<T>
                    // constructor.
                    source = Activator.CreateInstance(destinationType, destArray);
                }
            }
            else if ( sourceType.IsGenericType )
            {
                // Source generic list
                var sourceGenericDef = sourceType.GetGenericTypeDefinition();

                if (typeof(List<>) == sourceGenericDef)
                {
                    var sourceArray = (List<object>)source;
                    var sourceArrayNormal = sourceArray.ToArray();
                    
                    Array destArray = Array.CreateInstance(destListContainerType, sourceArrayNormal.Length);

                    // Each element is converted on its own. ChangeType handles scalars, and an
                    // element ChangeType can't cast, such as a dictionary, is mapped into the
                    // element type by Map, so a List<object> of dictionaries can fill a
                    // List<Item>.
                    for (var i = 0; i < sourceArray.Count; ++i)
                    {
                        var obj = sourceArray[i];
                        var tmpInst = obj;
                        try
                        {
                            tmpInst = Convert.ChangeType(tmpInst, destListContainerType);
                        }
                        catch (InvalidCastException)
                        {
                            tmpInst = Map(destListContainerType, obj as IDictionary<string, object>, customRules);
                        }

                        if (tmpInst != null)
                        {
                            destArray.SetValue(tmpInst, i);
                        }
                        else
                        {
                            throw new Exception("Failed to map");
                        }
                    }

                    source = Activator.CreateInstance(destinationType, destArray);
                }
            }
        }
        else if (destinationType.IsEnum && sourceType == typeof(string))
        {
            // Parses a member name; Enum.Parse is case-sensitive here and throws ArgumentException
            // for a name the enum doesn't define.
            source = Enum.Parse(destinationType, source as string);
        }
        // Dictionary<TKey, TValue>
        else if ( destinationType.IsGenericType &&
            typeof(Dictionary<,>) == destinationType.GetGenericTypeDefinition())
        {
            if ( sourceType.IsGenericType &&
                typeof(Dictionary<,>) == sourceType.GetGenericTypeDefinition() )
            {
                Type destKeyType = destinationType.GetGenericArguments()[0];
                Type destValueType = destinationType.GetGenericArguments()[1];
                Type sourceKeyType = sourceType.GetGenericArguments()[0];
                Type sourceValueType = sourceType.GetGenericArguments()[1];
                
                // Both key types must be string; any other key type aborts with an exception and
                // is not converted.
                if (typeof(string) != sourceKeyType || typeof(string) != destKeyType)
                {
                    throw new Exception("Doesn't support dictionaries with keys other than 'string'");
                }
                // Entries are copied when the destination value type can hold the source value
                // type, or when the source values are typed object and are converted one at a
                // time.
                if (/*generic type - is compatible*/destValueType.IsAssignableFrom(sourceValueType) ||
                    /*dynamic type*/typeof(object) == sourceValueType)
                {
                    var sourceDict = (source as System.Collections.IDictionary);
                    source = Activator.CreateInstance(destinationType);
                    var destDict = (source as System.Collections.IDictionary);
                    foreach (System.Collections.DictionaryEntry kvp in sourceDict)
                    {
                        try
                        {
                            object value = kvp.Value;
                            // Values bound for Dictionary<string, object> are copied as they are;
                            // other value types go through ChangeType, so a long 7 headed for a
                            // Dictionary<string, int> becomes int 7.
                            if (typeof(object) != destValueType)
                            {
                                value = Convert.ChangeType(kvp.Value, destValueType);
                            }
                            destDict.Add(kvp.Key, value);
                        }
                        catch (Exception)
                        {
                            throw new Exception("Failed to assign value type from '" + kvp.Value.GetType().Name + "' to '" + destValueType.Name + "'");
                        }
                    }
                }
                else
                {
                    throw new Exception("Can't assign dictionary value type from '" + sourceValueType.Name + "' to '" + destValueType.Name + "'");
                }
            }
        }
        
        return source;
    }

    private static bool isNullable ( Type t )
    {
        return Nullable.GetUnderlyingType(t) != null;
    }
}

}
