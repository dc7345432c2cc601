// Switch for a modal overlay outside the menus (such as a system dialog): while it is set,
// menus, popups and the race controls take no input.
public static class MasterInput
{
	private static bool m_popupBlocksAllInput;

	public static bool popupBlocksAllInput
	{
		get { return m_popupBlocksAllInput; }
		set
		{
			m_popupBlocksAllInput = value;
			if (MonoSingleton<PopupSystem>.hasInstance)
				MonoSingleton<PopupSystem>.instance.UpdateInputEnabledState();
			if (MonoSingleton<MenuSystem>.hasInstance)
				MonoSingleton<MenuSystem>.instance.UpdateInputEnabledState();
		}
	}
}
