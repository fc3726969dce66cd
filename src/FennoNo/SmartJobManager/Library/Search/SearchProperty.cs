namespace FennoNo.SmartJobManager.Library.Search { public enum SearchProperty { Code, Name, CodeOrName } }
