namespace FennoNo.SmartJobManager.Library.ApiModels { public enum QuestionTypes { Form = 0, Dialog = 1 } }
