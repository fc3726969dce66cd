/*
 * Builds the table's rows by flattening each account balance record through
 * AccountConvertor.ConvertBalance into one Data list. That list's length is the row count, and the
 * table delegate reads rows from the same list by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Mac.ViewModels;

namespace FennoNo.SmartJobManager.Mac.Control
{
	public class BalanceListDataSource : NSTableViewDataSource
	{
		public List<BalanceViewModel> Data { get; }
		public BalanceListDataSource (IEnumerable<AccountBalanceInfo> accountBalanceInfos)
		{
			var accountConvertor = new AccountConvertor ();
			// SelectMany lets one account record yield zero, one or several balance rows, so the
			// row count need not equal the number of accounts.
			Data = accountBalanceInfos.SelectMany (accountConvertor.ConvertBalance).ToList ();
		}

		public override nint GetRowCount (NSTableView tableView)
		{
			return Data.Count;
		}
	}
}
