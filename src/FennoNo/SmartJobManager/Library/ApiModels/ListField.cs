/*
 * Field variants: single-choice and multi-choice lists of named items, and a button field with a
 * bool value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class ListField : Field
	{
		public List<ListFieldItem> Items { get; set; }
	}

	public class MultiSelectField : Field
	{
		public List<MultiSelectFieldItem> Items { get; set; }
	}

	public class ButtonField : Field
	{
		/// <summary>
		/// This hides Field.Value; code that holds the field as a Field, such as the Answers
		/// builder, reads the base object Value instead.
		/// </summary>
		public bool Value { get; set; }
	}

	public class ListFieldItem
	{
		public string Name { get; set; }

		public object Value { get; set; }

		/// <summary>
		/// Never read from or written to JSON, and starts as false.
		/// </summary>
		[JsonIgnore]
		public bool? Selected { get; set; } = false;
	}

	public class MultiSelectFieldItem : ListFieldItem
	{
	}
}
