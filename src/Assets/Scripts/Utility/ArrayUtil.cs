using System;

public static class ArrayUtil
{
	// "[a, b, c]", for logs and bug reports.
	public static string ToString<T>(T[] array)
	{
		return array == null ? "null" : "[" + string.Join(", ", Array.ConvertAll(array, e => Convert.ToString(e))) + "]";
	}
}
