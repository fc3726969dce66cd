namespace FennoNo.SmartJobManager.Library.ApiModels { public enum InputTypes { Generic = 0, Password = 1 } }
