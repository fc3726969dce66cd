namespace FennoNo.SmartJobManager.Library.Notification { public interface ILanguageController { void ChangeCulture(); void ChangeCulture(string lang); string GetTranslation(string key); } }
