/*
 * Mutable record for one printer, filled by the CSV reader and updated by the availability
 * checker; Clone returns a shallow memberwise copy.
 */
using Newtonsoft.Json;

namespace VELRENIA.Common.Fallback
{
	public class Printer
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string IpAddress { get; set; }
		public bool IsActive { get; set; }
		public bool IsSelected { get; set; }
		public string Location { get; set; }
		public bool IsLocationEmpty { get; set; }
		public string Status { get; set; }

		public object Clone()
		{
			return this.MemberwiseClone();
		}

	}
}
