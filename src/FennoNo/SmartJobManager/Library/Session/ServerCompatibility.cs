namespace FennoNo.SmartJobManager.Library.Session { public enum ServerCompatibility { Compatible, Version82LowerThanMinimum, Version90LowerThanMinimum } }
