/*
 * Loads the printer list from a comma-separated file with a header row, looking up the columns
 * DeviceName, IpAddress and Location by name. Each data row becomes an unselected Printer numbered
 * in file order, with IsLocationEmpty set when Location is blank.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace VELRENIA.Common.Fallback
{
	public class CsvFileReader
	{
		public static List<Printer> ReadPrintersFromFile(string path)
		{
			var printers = new List<Printer>();
			

			var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
			{
				Delimiter = ",", // The delimiter is a comma.
				IgnoreBlankLines = true, // Do not read blank lines.
				TrimOptions = TrimOptions.Trim, // Trim the fields.
				HeaderValidated = null, // Ignore header validation.
				MissingFieldFound = null,
			};

			using (var reader = new StreamReader(path))
			using (var csv = new CsvReader(reader, csvConfig))
			{
				// The first Read loads the header line, and ReadHeader makes its names available
				// to GetField.
				csv.Read();
				csv.ReadHeader();
				// Ids start at 1 and follow row order, so the third data row gets Id 3.
				var count = 1;
				while (csv.Read())
				{
					var printer = new Printer
					{
						Id = count,
						Name = csv.GetField("DeviceName"),
						IpAddress = csv.GetField("IpAddress"),
						Location = csv.GetField("Location"),
						IsLocationEmpty = string.IsNullOrEmpty(csv.GetField("Location")),
						IsSelected = false
					};

					printers.Add(printer);
					count++;
				}
			}				
			

			return printers;
		}
	}
}
