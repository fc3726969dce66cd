/*
 * Supplies the JSON and HTTP plumbing for calling the FennoNo API. It holds a token shape and a
 * converter that picks a concrete Field subclass from the JSON "type" value before Newtonsoft
 * fills it. It also has a StringContent that sends any object as UTF-8 JSON, and one shared
 * FennoNoApiCaller that is built lazily from UniversalSettings and can be rebuilt on demand.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using FennoNo.SmartJobManager.Library.ApiModels;
using Newtonsoft.Json.Linq;
using log4net;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Authentication;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
	internal class AccessToken
	{
		[JsonProperty(PropertyName = "access_token")]
		public string AccessTokenString { get; set; }

		[JsonProperty(PropertyName = "expires_in")]
		public Int32 ExpiresIn { get; set; }

		public override string ToString()
		{
			return AccessTokenString + " : " + ExpiresIn.ToString();
		}
	}

	public class FieldConverter : JsonCreationConverter<Field>
	{
		protected override Field Create(Type objectType, JObject jObject)
		{
            // The "type" property is read as an integer and cast to FieldTypes. Any value without
            // a case falls to the default and yields a plain Field.
            switch ((FieldTypes)(Int32)jObject.Property("type")) {
                case FieldTypes.Text:
                return new TextField();
                case FieldTypes.List:
                return new ListField();
                case FieldTypes.MultiSelect:
                return new MultiSelectField();
                case FieldTypes.Check:
                return new ButtonField();
                case FieldTypes.Dataset:
                return new DataSetField();
                case FieldTypes.Button:
                return new ButtonField();
                default:
					return new Field();
			}
		}
	}

    public class JsonContent: StringContent {
        public JsonContent(object data)
            : base(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json") {
        }
    }


	public abstract class JsonCreationConverter<T> : JsonConverter
	{
		//Abstract method for define how to create special class implementation
		protected abstract T Create(Type objectType, JObject jObject);

		public override bool CanConvert(Type objectType)
		{
			// Returns true for T itself and for any type derived from it.
			return typeof(T).IsAssignableFrom(objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Loading the object into a JObject first lets Create inspect "type" before a target
			// exists. The reader is then consumed, so Populate fills the chosen instance through a
			// fresh reader over the same JSON.
			JObject jObject = JObject.Load(reader);
			T target = Create(objectType, jObject);
			serializer.Populate(jObject.CreateReader(), target);
			return target;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotImplementedException();
		}
	}

	public static class ApiCallerAccessor
	{
		static FennoNoApiCaller _caller;

		public static FennoNoApiCaller Caller 
		{
			get {
				// Built on first access and cached, so every later call returns the same instance
				// until RefreshCaller replaces it.
				return _caller ?? (_caller = CreateCaller());
			}
		}

		/// <summary>
		/// Disposes the current caller, if any, then builds a new one, so changed address or port
		/// settings take effect.
		/// </summary>
		public static void RefreshCaller() {
			_caller?.Dispose();
			_caller = CreateCaller();
		}
			
		static FennoNoApiCaller CreateCaller() 
		{
			return new FennoNoApiCaller(String.Format("https://{0}:{1}",
															UniversalSettings.FennoNoAddress,
															UniversalSettings.Port),
															"/api/v2/");
		}
	}
}
