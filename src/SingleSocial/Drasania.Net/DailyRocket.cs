// The sign telling the player about the free rockets of the day.
public class DailyRocket : Notification
{
	public void SetText(string text, string subText)
	{
		title.text = text;
		description.text = subText;
	}
}
