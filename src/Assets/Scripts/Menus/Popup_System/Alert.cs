/*
 * Builds message boxes. Each overload turns an Alert.Type into buttons, picks a default action,
 * creates a MessagePopup and pushes it onto the PopupSystem. The callback receives the popup and
 * the chosen button's actionId.
 */
using System;
using UnityEngine;

// Message boxes: shows a MessagePopup with the given buttons and calls back with the chosen button's action.
public static class Alert
{
	public enum Type
	{
		Ok,
		YesNo,
		OkCancel
	}

	public delegate void Callback(MessagePopup popup, string action);

	public class Button
	{
		public string text;
		public string actionId;

		public Button(string text, string actionId)
		{
			this.text = text;
			this.actionId = actionId;
		}
	}

	public static MessagePopup Show(string message)
	{
		return Show(null, message, Type.Ok, null);
	}

	public static MessagePopup Show(Exception e)
	{
		// The exception's full text goes only to the log, and the user sees the fixed message.
		return ShowError("Something went wrong.", e.ToString());
	}

	public static MessagePopup Show(string message, Type type, Callback callback = null)
	{
		return Show(null, message, type, callback);
	}

	public static MessagePopup Show(string title, string message, Type type, Callback callback = null)
	{
		Button[] buttons = GetButtons(type);
		// The default action is the last button's, so YesNo and OkCancel default to their second
		// button.
		return Show(title, message, callback, false, buttons[buttons.Length - 1].actionId, buttons);
	}

	public static MessagePopup ShowError(string userMessage, string errorMessage, Type type = Type.Ok, Callback callback = null)
	{
		// Both texts are logged, but only userMessage is shown.
		Debug.LogWarning(userMessage + "\n" + errorMessage);
		Button[] buttons = GetButtons(type);
		return Show(null, userMessage, callback, true, buttons[buttons.Length - 1].actionId, buttons);
	}

	// Error alerts are logged; Back picks defaultActionId.
	public static MessagePopup Show(string title, string message, Callback callback, bool isError, string defaultActionId = null, Button[] buttons = null)
	{
		// A missing or empty button list falls back to the single Ok button.
		if (buttons == null || buttons.Length == 0)
			buttons = GetButtons(Type.Ok);
		MessagePopup popup = MessagePopup.Create<MessagePopup>("MessagePopup");
		popup.Init(title, message, callback, defaultActionId ?? buttons[buttons.Length - 1].actionId, buttons);
		MonoSingleton<PopupSystem>.instance.Push(popup);
		return popup;
	}

	private static Button[] GetButtons(Type type)
	{
		switch (type)
		{
			case Type.YesNo:
				// Each button's text is also its actionId, so callbacks match on the displayed
				// text.
				return new[] { new Button("是", "是"), new Button("否", "否") };
			case Type.OkCancel:
				return new[] { new Button("确定", "确定"), new Button("取消", "取消") };
			default:
				return new[] { new Button("确定", "确定") };
		}
	}
}
