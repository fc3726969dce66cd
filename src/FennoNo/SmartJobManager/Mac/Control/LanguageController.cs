/*
 * Implements ILanguageController with culture changes that do nothing; translations come from the
 * main bundle's localized strings.
 */
using FennoNo.SmartJobManager.Library.Notification;
namespace FennoNo.SmartJobManager.Mac.Control
{
	public class LanguageController:ILanguageController
	{
		public void ChangeCulture()
		{
		}

		public void ChangeCulture(string lang)
		{
		}

		public string GetTranslation(string key)
		{
			return key.Translate();
		}
	}
}
