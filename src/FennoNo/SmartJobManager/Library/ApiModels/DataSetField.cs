/*
 * Field whose choices come from a data set, with behaviour flags and a data set reference;
 * DataSetItem is one choice with its value and its favorite and selected flags.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class DataSetField : Field
	{
		public bool MultiSelect { get; set; }

		public bool CustomInput { get; set; }

		public bool Favorites { get; set; }

		public bool External { get; set; }

		public bool Paging { get; set; }

		public string DsReference { get; set; }	
	}

	public class DataSetItem
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public string Description { get; set; }

		public bool Favorite { get; set; }

		public bool Selected { get; set; }

		public object Value { get; set; }
	}
}
