/*
 * Base form field: id, name, type, read-only and empty-allowed flags held as ints, current value,
 * group and private flag.
 */
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class Field
	{
		public object Id { get; set; }

		public string Name { get; set; }

		public FieldTypes Type { get; set; }

		public int ReadOnly { get; set; }

		public int EmptyAllowed { get; set; }

		public object Value { get; set; }

		public string Group { get; set; }

		[JsonProperty("private")]
		public bool Private { get; set; }
	}
}
