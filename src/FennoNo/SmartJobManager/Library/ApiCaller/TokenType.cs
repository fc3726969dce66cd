namespace FennoNo.SmartJobManager.Library.ApiCaller { public enum TokenType { ClientCredentials, TrustedUser, LoginInfo } }
