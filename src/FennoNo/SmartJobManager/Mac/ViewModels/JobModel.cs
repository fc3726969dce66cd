/*
 * Read-only key-value-coding wrapper over a Job for Cocoa bindings. Each exported getter reads the
 * wrapped Job on every call. The getters send no change notifications, so bound views see new
 * values when a new JobModel is assigned, as the notification model does.
 */
using FennoNo.SmartJobManager.Library.ApiModels;

using Foundation;

namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	[Register("JobModel")]
	public class JobModel : NSObject
	{
		/// <summary>
		/// Set only by the constructor; the export getters below all read from it.
		/// </summary>
		public Job Job { get; private set; }
		public JobModel (Job job)
		{
			Job = job;
		}

		// Do NOT change export keys
		[Export ("Id")]
		public int Id {
			get {
				return Job.Id;
			}
		}

		[Export ("Name")]
		public string Name {
			get {
				return Job.Name;
			}
		}

		[Export ("Date")]
		public string Date {
			get {
				return Job.Date;
			}
		}

		[Export ("Fav")]
		public bool Fav {
			get {
				return Job.Fav;
			}
		}

		[Export ("Cost")]
		public decimal Cost {
			get {
				return Job.Cost;
			}
		}

		[Export ("Duplex")]
		public bool Duplex {
			get {
				// A Job with no duplex value reports false.
				return Job.Duplex.GetValueOrDefault ();
			}
		}

		[Export ("Color")]
		public bool Color {
			get {
				return Job.Color;
			}
		}

		[Export ("PageCount")]
		public int PageCount {
			get {
				return Job.PageCount;
			}
		}

		[Export ("ColorCount")]
		public int ColorCount {
			get {
				return Job.ColorCount;
			}
		}

		[Export ("Copies")]
		public int Copies {
			get {
				return Job.Copies;
			}
		}

		[Export ("Paper")]
		public int Paper {
			get {
				return Job.Paper;
			}
		}

		[Export ("DataSize")]
		public int DataSize {
			get {
				return Job.DataSize;
			}
		}

		[Export ("State")]
		public string State {
			get {
				return Job.State;
			}
		}

		[Export ("RcvStatus")]
		public int RcvStatus {
			get {
				return Job.RcvStatus;
			}
		}

		[Export ("Site")]
		public string Site {
			get {
				return Job.Site;
			}
		}

		[Export ("Project")]
		public string Project {
			get {
				// Reads the nested project's code, so Job.Project must be set before this key is
				// read; Owner likewise requires Job.Owner.
				return Job.Project.Code;
			}
		}

		[Export ("ExpireDateSql")]
		public string ExpireDateSql {
			get {
				return Job.ExpireDateSql;
			}
		}

		[Export ("Owner")]
		public string Owner {
			get {
				return Job.Owner.Name;
			}
		}

		[Export ("Machine")]
		public string Machine {
			get {
				return Job.Machine;
			}
		}

		[Export ("QueueName")]
		public string QueueName {
			get {
				return Job.QueueName;
			}
		}

		[Export ("ShowPrice")]
		public bool ShowPrice {
			get {
				return Job.ShowPrice;
			}
		}

		[Export ("Price")]
		public string Price {
			get {
				return Job.Price;
			}
		}

		[Export ("PaperFormat")]
		public string PaperFormat {
			get {
				return Job.PaperFormat;
			}
		}

		/// <summary>
		/// A text value taken as-is from Job; it is separate from the bool exported under Duplex.
		/// </summary>
		[Export ("IsDuplex")]
		public string IsDuplex {
			get {
				return Job.IsDuplex;
			}
		}
	}
}
