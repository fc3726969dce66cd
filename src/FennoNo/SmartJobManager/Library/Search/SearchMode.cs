namespace FennoNo.SmartJobManager.Library.Search { public enum SearchMode { Contains, StartsWith } }
