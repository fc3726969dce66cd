/*
 * Login credentials sent as JSON, with a read-only type worked out from which credential fields
 * are filled.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class AuthInfo
	{
		[JsonProperty(PropertyName = "type")]
		public LoginInfoType Type
		{
			get
			{				
				// Priority is user/password, then pin, then card: Pin "1234" with Card also set
				// gives Pin, and a password alone still counts as UserPass.
				if (!string.IsNullOrEmpty(User) || !string.IsNullOrEmpty(Pwd)) return LoginInfoType.UserPass;
				if (!string.IsNullOrEmpty(Pin)) return LoginInfoType.Pin;
				if (!string.IsNullOrEmpty(Card)) return LoginInfoType.Card;
				else return LoginInfoType.Unknown;			
			}			
		}

		[JsonProperty(PropertyName = "card")]
		public string Card { get; set; }

		[JsonProperty(PropertyName = "user")]
		public string User { get; set; }

		[JsonProperty(PropertyName = "pwd")]
		public string Pwd { get; set; }

		[JsonProperty(PropertyName = "pin")]
		public string Pin { get; set; }
	}
}
