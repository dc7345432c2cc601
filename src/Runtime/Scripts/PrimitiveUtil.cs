/*
 * Extension methods that convert between bool, int, long, float and double through System.Convert,
 * plus Log helpers that print "prefix: value" to the Unity console.
 */
using System;
using UnityEngine;

public static class PrimitiveExt 
{
	/// <summary>
	/// true gives 1 and false gives 0; going back, any nonzero number gives true.
	/// </summary>
	public static int   ToInt(this bool self)	 { return Convert.ToInt32(self); }
	public static long  ToLong(this bool self) { return Convert.ToInt64(self); }
	public static float ToFloat(this bool self) { return Convert.ToSingle(self); }
	public static double ToDouble(this bool self) { return Convert.ToDouble(self); }
	public static void Log(this bool self, string prefix = "Bool") { Debug.Log(prefix + ": " + self); }
	
	public static bool  ToBool(this int self)		 { return Convert.ToBoolean(self); }
	public static long   ToLong(this int self) { return Convert.ToInt64(self); }
	public static float  ToFloat(this int self){ return Convert.ToSingle(self); }
	public static double ToDouble(this int self){ return Convert.ToDouble(self); }
	public static void  Log(this int self, string prefix = "Int"){ Debug.Log(prefix + ": " + self); }
	
	public static bool  ToBool(this long self) { return Convert.ToBoolean(self); }
	/// <summary>
	/// Throws OverflowException for values outside the int range rather than wrapping.
	/// </summary>
	public static int  ToInt(this long self) { return Convert.ToInt32(self); }
	public static float  ToFloat(this long self) { return Convert.ToSingle(self); }
	public static double  ToDouble(this long self) { return Convert.ToDouble(self); }
	public static void  Log(this long self, string prefix = "Long"){ Debug.Log(prefix + ": " + self); }

	public static bool  ToBool(this float self){ return Convert.ToBoolean(self); }
	/// <summary>
	/// Convert rounds to the nearest integer with ties to even, so 2.5f gives 2 and 3.5f gives 4;
	/// values outside the int range throw OverflowException.
	/// </summary>
	public static int   ToInt(this float self) { return Convert.ToInt32(self); }
	public static long  ToLong(this float self) { return Convert.ToInt64(self); }
	public static double  ToDouble(this float self) { return Convert.ToDouble(self); }
	public static void  Log(this float self, string prefix = "Float") { Debug.Log(prefix + ": " + self); }
	
	public static bool   ToBool(this double self){ return Convert.ToBoolean(self); }
	public static int    ToInt(this double self) { return Convert.ToInt32(self); }
	public static long   ToLong(this double self) { return Convert.ToInt64(self); }
	public static float  ToFloat(this double self) { return Convert.ToSingle(self); }
	public static void  Log(this double self, string prefix = "Double") { Debug.Log(prefix + ": " + self); }
}
