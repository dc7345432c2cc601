/*
 * Wraps a Dictionary<string, object> in the shapes MiniJSON produces and gives typed access to it
 * through Wrapper_DoNotUseDirectly. The string indexer returns a wrapper of the raw value. Casting
 * that wrapper to MutableDictionary or Array wraps the same Dictionary or List rather than a copy,
 * so writes through the result land in the parent. Writing unwraps the wrapper and stores only its
 * raw value, which keeps the storage to plain objects that JSON.Serialize can write. Constructors
 * from a path or stream parse through JSON and throw if the text isn't an object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// A JSON object (string keys, values of string, long, double, bool, objects and arrays) that is read and changed
/// through wrappers: dict["a"]["b"], (int)dict["n"], (MutableDictionary)dict["sub"], dict["x"] = 5.
/// Nested dictionaries and arrays share their storage with the parent, so changes made through them show in it.
/// </summary>
public class MutableDictionary
{
    /// <summary>
    /// The underlying storage, shared by reference with every wrapper and cast made from it.
    /// </summary>
    public Dictionary<string, object> hashtable { get; private set; }

    public MutableDictionary()
    {
        hashtable = new Dictionary<string, object>();
    }

    public MutableDictionary(Dictionary<string, object> hashtable)
    {
        // A null argument gets a fresh empty dictionary, so hashtable is never null, but that
        // dictionary is then shared with nothing.
        this.hashtable = hashtable ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Loads the JSON file at path.
    /// </summary>
    public MutableDictionary(string path) : this(JSON.LoadFromFile(path))
    {
    }

    /// <summary>
    /// Loads JSON from the rest of the stream.
    /// </summary>
    public MutableDictionary(Stream stream) : this(JSON.LoadFromStream(stream))
    {
    }

    public Wrapper_DoNotUseDirectly this[string key]
    {
        get
        {
            object value;
            // A missing key leaves value null, so reading never throws here. Chaining
            // dict["a"]["b"] when "a" is missing casts null to MutableDictionary and then throws
            // NullReferenceException.
            hashtable.TryGetValue(key, out value);
            return new Wrapper_DoNotUseDirectly(value);
        }
        set
        {
            // Setting null keeps the key present with a null value, so HasKey still returns true.
            hashtable[key] = value == null ? null : value.val;
        }
    }

    public ICollection<string> Keys
    {
        // The dictionary's own key collection, so it changes as keys are added or removed.
        get { return hashtable.Keys; }
    }

    public int Count
    {
        get { return hashtable.Count; }
    }

    public bool HasKey(string key)
    {
        return hashtable.ContainsKey(key);
    }

    public string Serialize()
    {
        return JSON.Serialize(hashtable);
    }

    public void SaveToFile(string path)
    {
        JSON.SaveToFile(path, hashtable);
    }

    /// <summary>
    /// A JSON array, sharing its list with the dictionary it was read from.
    /// </summary>
    public class Array : IEnumerable<Wrapper_DoNotUseDirectly>
    {
        public List<object> list { get; private set; }

        public Array()
        {
            list = new List<object>();
        }

        public Array(List<object> list)
        {
            // As with the dictionary, a null list is replaced by a new empty one, so list is never
            // null.
            this.list = list ?? new List<object>();
        }

        public int Count
        {
            get { return list.Count; }
        }

        public Wrapper_DoNotUseDirectly this[int index]
        {
            // An index outside 0..Count−1 throws ArgumentOutOfRangeException from List<object>.
            get { return new Wrapper_DoNotUseDirectly(list[index]); }
            set { list[index] = value == null ? null : value.val; }
        }

        public void Add(Wrapper_DoNotUseDirectly item)
        {
            list.Add(item == null ? null : item.val);
        }

        public IEnumerator<Wrapper_DoNotUseDirectly> GetEnumerator()
        {
            // Wrappers are made lazily as the list is walked. Adding to or removing from the list
            // during a foreach makes the List enumerator throw.
            foreach (object item in list)
            {
                yield return new Wrapper_DoNotUseDirectly(item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One value of a MutableDictionary or Array; convert it to what you expect it to be.
    /// A missing value converts to null (references and nullables) or throws (plain numbers and bools).
    /// </summary>
    public sealed class Wrapper_DoNotUseDirectly
    {
        /// <summary>The raw value: string, long, double, bool, Dictionary&lt;string, object&gt;, List&lt;object&gt; or null.</summary>
        public readonly object val;

        internal Wrapper_DoNotUseDirectly(object value)
        {
            val = value;
        }

        public static Wrapper_DoNotUseDirectly CreateWrapperFromObject(object value)
        {
            if (value is MutableDictionary)
            {
                // Only the raw Dictionary or List is stored, so the container shares storage with
                // the value passed in instead of holding the wrapper object.
                value = ((MutableDictionary)value).hashtable;
            }
            else if (value is Array)
            {
                value = ((Array)value).list;
            }
            return new Wrapper_DoNotUseDirectly(value);
        }

        public Wrapper_DoNotUseDirectly this[string key]
        {
            get { return ((MutableDictionary)this)[key]; }
            set { ((MutableDictionary)this)[key] = value; }
        }

        public Wrapper_DoNotUseDirectly this[int index]
        {
            // Casting to Array returns null for a non-list value, so indexing a missing or
            // non-array value throws NullReferenceException.
            get { return ((Array)this)[index]; }
            set { ((Array)this)[index] = value; }
        }

        public T WithDefault<T>(T defaultValue)
        {
            if (val == null)
            {
                return defaultValue;
            }
            // A value already of type T, such as a stored long read as long, is returned without
            // conversion.
            if (val is T)
            {
                return (T)val;
            }
            // Otherwise Convert.ChangeType converts using the invariant culture. A stored double
            // 2.7 read as int gives 3 and 2.5 gives 2, because Convert rounds to nearest even. A
            // string that doesn't parse throws.
            return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            // Strings come back raw, without quotes. Any other value is written as JSON, so a long
            // 5 gives "5".
            return val is string ? (string)val : JSON.Serialize(val);
        }

        private T Required<T>()
        {
            if (val == null)
            {
                // A null value yields default(T): reading a missing key as (int) gives 0 and as
                // (bool) gives false.
                return default(T);
            }
            return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
        }

        private T? Optional<T>() where T : struct
        {
            // Null stays null; any other value goes through the same conversion as the plain
            // casts.
            return val == null ? (T?)null : Required<T>();
        }

        public static explicit operator MutableDictionary(Wrapper_DoNotUseDirectly w)
        {
            // Anything that isn't a Dictionary<string, object>, including a missing value, becomes
            // null rather than throwing.
            var dict = w == null ? null : w.val as Dictionary<string, object>;
            return dict == null ? null : new MutableDictionary(dict);
        }

        public static explicit operator Array(Wrapper_DoNotUseDirectly w)
        {
            var list = w == null ? null : w.val as List<object>;
            return list == null ? null : new Array(list);
        }

        public static explicit operator string(Wrapper_DoNotUseDirectly w)
        {
            // Non-string values are formatted with the invariant culture: a long 5 gives "5" and a
            // double 1.5 gives "1.5", whatever the device's locale.
            return w == null || w.val == null ? null : w.val as string ?? Convert.ToString(w.val, CultureInfo.InvariantCulture);
        }

        public static explicit operator int(Wrapper_DoNotUseDirectly w) { return w.Required<int>(); }
        public static explicit operator long(Wrapper_DoNotUseDirectly w) { return w.Required<long>(); }
        public static explicit operator float(Wrapper_DoNotUseDirectly w) { return w.Required<float>(); }
        public static explicit operator double(Wrapper_DoNotUseDirectly w) { return w.Required<double>(); }
        public static explicit operator bool(Wrapper_DoNotUseDirectly w) { return w.Required<bool>(); }
        public static implicit operator int?(Wrapper_DoNotUseDirectly w) { return w.Optional<int>(); }
        public static implicit operator long?(Wrapper_DoNotUseDirectly w) { return w.Optional<long>(); }
        public static implicit operator float?(Wrapper_DoNotUseDirectly w) { return w.Optional<float>(); }
        public static implicit operator double?(Wrapper_DoNotUseDirectly w) { return w.Optional<double>(); }
        public static implicit operator bool?(Wrapper_DoNotUseDirectly w) { return w.Optional<bool>(); }

        public static implicit operator Wrapper_DoNotUseDirectly(string value) { return new Wrapper_DoNotUseDirectly(value); }
        /// <summary>
        /// An int is stored as long and a float as double, the same types the doc comment on val
        /// lists. Reading the value back as long or double then takes the no-conversion path in
        /// WithDefault.
        /// </summary>
        public static implicit operator Wrapper_DoNotUseDirectly(int value) { return new Wrapper_DoNotUseDirectly((long)value); }
        public static implicit operator Wrapper_DoNotUseDirectly(long value) { return new Wrapper_DoNotUseDirectly(value); }
        public static implicit operator Wrapper_DoNotUseDirectly(float value) { return new Wrapper_DoNotUseDirectly((double)value); }
        public static implicit operator Wrapper_DoNotUseDirectly(double value) { return new Wrapper_DoNotUseDirectly(value); }
        public static implicit operator Wrapper_DoNotUseDirectly(bool value) { return new Wrapper_DoNotUseDirectly(value); }
        /// <summary>
        /// Storing a MutableDictionary or Array makes the container share that object's storage, so
        /// later changes to either show in both.
        /// </summary>
        public static implicit operator Wrapper_DoNotUseDirectly(MutableDictionary value) { return CreateWrapperFromObject(value); }
        public static implicit operator Wrapper_DoNotUseDirectly(Array value) { return CreateWrapperFromObject(value); }
        /// <summary>
        /// A List&lt;object&gt; or Dictionary&lt;string, object&gt; is stored as given, by
        /// reference and without checking its contents.
        /// </summary>
        public static implicit operator Wrapper_DoNotUseDirectly(List<object> value) { return new Wrapper_DoNotUseDirectly(value); }
        public static implicit operator Wrapper_DoNotUseDirectly(Dictionary<string, object> value) { return new Wrapper_DoNotUseDirectly(value); }
    }
}
