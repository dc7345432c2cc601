using System;

// What made the start-up give up; the bailout scene shows it.
public static class Bailout
{
	public static Exception exception;
}
