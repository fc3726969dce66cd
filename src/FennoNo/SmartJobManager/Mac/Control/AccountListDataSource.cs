using System;
using Foundation;
using System.Collections.Generic;
using AppKit;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.ViewModels;
using System.Linq;

namespace FennoNo.SmartJobManager.Mac.Control
{
	/// <summary>
	/// Created because lazy binding to table causes problems on Mac and Windows.
	/// </summary>
	public class AccountListDataSource : NSTableViewDataSource
	{
		/// <summary>
		/// Gets the data.
		/// </summary>
		/// <value>The data.</value>
		public List<AccountViewModel> Data { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:FennoNo.SmartJobManager.Mac.Control.AccountListDataSource"/> class.
		/// </summary>
		/// <param name="accounts">Accounts.</param>
		public AccountListDataSource(IEnumerable<Account> accounts)
		{

			AccountConvertor converter = new AccountConvertor();
			Data = accounts.Select(converter.ConvertAccount).ToList();
		}

		/// <summary>
		/// Gets the row count.
		/// </summary>
		/// <param name="tableView">Table view.</param>
		public override nint GetRowCount(NSTableView tableView)
		{
			return Data.Count;
		}
	}
}
