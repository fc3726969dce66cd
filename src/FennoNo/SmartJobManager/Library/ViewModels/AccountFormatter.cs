/*
 * Turns account, quota and credit data into display strings, using localized labels passed in once
 * through the constructor. GetCredit and GetQuota build short summaries in parentheses. They call
 * IsCreditLimitReached, IsQuotaLimitReached and the deny-print flag to choose between a balance, a
 * spent marker or nothing, and passing a Job checks whether that job would still fit. Quota rows
 * get a counter label, a remaining balance and a tooltip whose reset time FormatRemainingTime
 * renders in months, days, hours, minutes or seconds. Money goes through the static FormatMoney,
 * which reads precision and currency from SessionManager's current server info and uses the user's
 * language to place the currency.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;

namespace FennoNo.SmartJobManager.Library.ViewModels
{
	public class AccountFormatter
	{
		private readonly string _totalLimit;
		private readonly string _monoLimit;
		private readonly string _colorLimit;
		private readonly string _scanLimit;
		private readonly string _creditSpent;
		private readonly string _quotaSpent;

		private readonly string _totalPages;
		private readonly string _monoPages;
		private readonly string _colorPages;
		private readonly string _quotaCostBalance;
		private readonly string _scanPages;

		private readonly string _creditBalance;
		private readonly string _creditBalanceExternal;

		/// <summary>
		/// Singular and plural unit labels: the Get*String helpers pick the plural when the count
		/// is 2 or more and the singular when it is at least 1 but under 2.
		/// </summary>
		private readonly string _second;
		private readonly string _seconds;
		private readonly string _minute;
		private readonly string _minutes;
		private readonly string _hour;
		private readonly string _hours;
		private readonly string _day;
		private readonly string _days;
		private readonly string _month;
		private readonly string _months;

		/// <summary>
		/// Composite format templates filled by GetQuotaTooltip with {0} the used amount, {1} the
		/// limit including boost, and {2} either the remaining time or the day count of the window.
		/// </summary>
		private readonly string _costQuotaDescription;
		private readonly string _pagesQuotaDescription;
		private readonly string _lastXDaysCostQuotaDescription;
		private readonly string _lastXDaysPagesQuotaDescription;

		public AccountFormatter(string totalLimit, string monoLimit, string colorLimit, string scanLimit, string creditSpent, string quotaSpent,
			string totalPages, string monoPages, string colorPages, string quotaCostBalance, string scanPages,
			string creditBalance, string creditBalanceExternal,
			string second, string seconds,
			string minute, string minutes,
			string hour, string hours,
			string day, string days,
			string month, string months,
			string costQuotaDescription, string pagesQuotaDescription, string lastXDaysCostQuotaDescription, string lastXDaysPagesQuotaDescription)
		{
			_totalLimit = totalLimit;
			_monoLimit = monoLimit;
			_colorLimit = colorLimit;
			_scanLimit = scanLimit;
			_creditSpent = creditSpent;
			_quotaSpent = quotaSpent;

			_totalPages = totalPages;
			_monoPages = monoPages;
			_colorPages = colorPages;
			_quotaCostBalance = quotaCostBalance;
			_scanPages = scanPages;

			_creditBalance = creditBalance;
			_creditBalanceExternal = creditBalanceExternal;

			_second = second;
			_seconds = seconds;
			_minute = minute;
			_minutes = minutes;
			_hour = hour;
			_hours = hours;
			_day = day;
			_days = days;
			_month = month;
			_months = months;

			_costQuotaDescription = costQuotaDescription;
			_pagesQuotaDescription = pagesQuotaDescription;
			_lastXDaysCostQuotaDescription = lastXDaysCostQuotaDescription;
			_lastXDaysPagesQuotaDescription = lastXDaysPagesQuotaDescription;
		}

		/// <summary>
		/// Empty when the account has no limits; when Limits exists but Price is null, the credit
		/// shows as formatted zero because GetValueOrDefault yields 0.
		/// </summary>
		public string GetCredit(Account account, Job job = null)
		{
			if (account.Limits == null)
			{
				return string.Empty;
			}

			// With a job, the check is whether the job's highest estimated price still fits, so
			// the spent marker can show while some credit remains.
			if (IsCreditLimitReached(account, job))
			{
				return '(' + _creditSpent + ')';
			}

			return FormatMoney(account.Limits.Price.GetValueOrDefault());
		}

		/// <summary>
		/// Only an exact, case-sensitive match on the reference string selects the external label.
		/// </summary>
		public string GetCreditName(Account account)
		{
			if (account.Reference == "externalAccount")
			{
				return _creditBalanceExternal;
			}

			return _creditBalance;
		}

		public string GetCreditBalance(CreditInfo creditInfo)
		{
			return FormatMoney(creditInfo.Balance.Amount);
		}

		/// <summary>
		/// Parts appear in the order total, color, mono, scan, price; e.g. Total 50 and Price 12.5
		/// with precision 2 and currency EUR give "(50 &lt;total label&gt; / 12.50 EUR)" in a
		/// culture using a decimal point.
		/// </summary>
		public string GetQuota(Account account, Job job = null)
		{
			// Unlimited means no Limits, or neither Total nor Price set, so Color, Mono or Scan
			// limits alone show nothing.
			if (IsQuotaUnlimited(account))
			{
				return string.Empty;
			}

			// Once a limit is reached, the spent marker appears only when the account denies
			// printing; otherwise the quota text is dropped entirely.
			if (IsQuotaLimitReached(account, job))
			{
				if (IsPrintDisabledWhenQuotaLimitReached(account))
				{
					return '(' + _quotaSpent + ')';
				}

				return string.Empty;
			}

			var parts = new List<string>();

			if (account.Limits.Total != null)
			{
				parts.Add(string.Format("{0} {1}", account.Limits.Total, _totalLimit));
			}

			if (account.Limits.Color != null)
			{
				parts.Add(string.Format("{0} {1}", account.Limits.Color, _colorLimit));
			}

			if (account.Limits.Mono != null)
			{
				parts.Add(string.Format("{0} {1}", account.Limits.Mono, _monoLimit));
			}

			if (account.Limits.Scan != null)
			{
				parts.Add(string.Format("{0} {1}", account.Limits.Scan, _scanLimit));
			}

			if (account.Limits.Price != null)
			{
				// Unlike FormatMoney, this uses the current thread culture and always puts the
				// currency after the number; with no server info the format is plain "N", which
				// uses the culture's default number of digits.
				var price = account.Limits.Price.Value.ToString($"N{SessionManager.CurrentServerInfo?.currencyPrecision}");
				var currency = SessionManager.CurrentServerInfo?.Currency;
				if (currency != null)
				{
					price = $"{price} {currency}";
				}
				parts.Add(price);
			}

			return '(' + string.Join(" / ", parts) + ')';
		}

		/// <summary>
		/// Maps the numeric counter to its label: 1 total, 2 color, 3 scan, 4 cost, 5 mono; any
		/// other value throws ArgumentException.
		/// </summary>
		public string GetQuotaCounterName(Quota quota)
		{
			switch (quota.Counter)
			{
				case 1:
					return _totalPages;

				case 2:
					return _colorPages;

				case 3:
					return _scanPages;

				case 4:
					return _quotaCostBalance;

				case 5:
					return _monoPages;

				default:
					throw new ArgumentException($"Counter {quota.Counter} is not supported.", nameof(quota.Counter));
			}
		}

		/// <summary>
		/// Remaining is limit + boost − used, e.g. 100 + 20 − 30 = 90, and it can be negative;
		/// counter 4 is money and goes through FormatMoney, while other counters print in invariant
		/// culture.
		/// </summary>
		public string GetQuotaBalance(Quota quota)
		{
			if (quota.Counter == 4)
			{
				return FormatMoney(quota.CounterLimit + quota.TotalBoost - quota.CounterValue);
			}

			return (quota.CounterLimit + quota.TotalBoost - quota.CounterValue).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Counter 4 formats used and limit as money. Period 5 uses the "last X days" templates
		/// with the whole number of days between ValidFrom and ValidTill, so a 30.5-day window
		/// gives 30. Other periods show the time left until ValidTill.
		/// </summary>
		public string GetQuotaTooltip(Quota quota)
		{
			if (quota.Counter == 4)
			{
				var counterValue = FormatMoney(quota.CounterValue);
				var counterLimit = FormatMoney(quota.CounterLimit + quota.TotalBoost);

				if (quota.Period == 5)
				{
					var days = (int)(quota.ValidTill - quota.ValidFrom).TotalDays;

					return string.Format(_lastXDaysCostQuotaDescription, counterValue, counterLimit, days);
				}

				var remainingTime = FormatRemainingTime(quota.ValidTill);

				return string.Format(_costQuotaDescription, counterValue, counterLimit, remainingTime);
			}

			if (quota.Period == 5)
			{
				var days = (int)(quota.ValidTill - quota.ValidFrom).TotalDays;

				return string.Format(_lastXDaysPagesQuotaDescription, quota.CounterValue, quota.CounterLimit + quota.TotalBoost, days);
			}

			var resetString = FormatRemainingTime(quota.ValidTill);

			return string.Format(_pagesQuotaDescription, quota.CounterValue, quota.CounterLimit + quota.TotalBoost, resetString);
		}

		/// <summary>
		/// Without a job, zero or less counts as reached. With a job, the larger bound of its price
		/// range is subtracted, and only a negative remainder counts, so a job that uses up the
		/// credit exactly still passes; e.g. credit 5 and range 3–7 give 5 − 7 &lt; 0, which is
		/// reached.
		/// </summary>
		public bool IsCreditLimitReached(Account account, Job job = null)
		{
			if (account.Limits?.Price != null)
			{
				if (job == null)
				{
					return account.Limits.Price.Value <= 0;
				}

				var jobCost = job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;

				return account.Limits.Price.Value - jobCost < 0;
			}

			return false;
		}

		/// <summary>
		/// Reached when either the page limit or the cost limit is exhausted, by the same rules as
		/// IsCreditLimitReached, with the job's PageCount taken from Total; Color, Mono and Scan
		/// limits are not checked here.
		/// </summary>
		public bool IsQuotaLimitReached(Account account, Job job = null)
		{
			var pagesLimitReached = false;
			var costLimitReached = false;

			if (account.Limits != null)
			{
				if (account.Limits.Total != null)
				{
					if (job == null)
					{
						pagesLimitReached = account.Limits.Total.Value <= 0;
					}
					else
					{
						pagesLimitReached = account.Limits.Total.Value - job.PageCount < 0;
					}
				}

				if (account.Limits.Price != null)
				{
					if (job == null)
					{
						costLimitReached = account.Limits.Price.Value <= 0;
					}
					else
					{
						var jobCost = job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;
						costLimitReached = account.Limits.Price.Value - jobCost < 0;
					}
				}
			}

			return pagesLimitReached || costLimitReached;
		}

		public bool IsPrintDisabledWhenQuotaLimitReached(Account account)
		{
			var limits = account.Limits;

			if (limits == null)
			{
				return false;
			}

			// DenyAccess is a bit set; any value with the DENY_PRINT bit on disables printing,
			// whatever other bits are set.
			return (limits.DenyAccess & (int)EDenyAccess.DENY_PRINT) > 0;
		}

		private bool IsQuotaUnlimited(Account account)
		{
			if (account.Limits != null)
			{
				return account.Limits.Total == null && account.Limits.Price == null;
			}

			return true;
		}

		/// <summary>
		/// Without server info, precision is 2 and no currency is added, so the result is just the
		/// number in the current culture. With a currency, the user's language (or "en" without a
		/// session) decides whether the currency goes before or after the number, always separated
		/// by a space. Negative values format their absolute value and add the culture's negative
		/// sign or parentheses; e.g. -3.5 with EUR, in a culture with negative pattern 8 and a
		/// decimal point, gives "-3.50 EUR".
		/// </summary>
		public static string FormatMoney(double value)
		{
			var precision = SessionManager.CurrentServerInfo?.currencyPrecision ?? 2;
			var result = value.ToString($"N{precision}");
			var currencyString = SessionManager.CurrentServerInfo?.Currency;
			if (currencyString != null)
			{
				var culture = new CultureInfo(SessionManager.CurrentSession != null ? SessionManager.CurrentSession.User.Lang : "en");
				var format = culture.NumberFormat;
				string pattern = null;
				if (value >= 0)
				{
					switch (format.CurrencyPositivePattern)
					{
						case 0: //"$n"
							pattern = "{0} {1:N" + precision + "}";
							break;

						case 1: //"n$"
							pattern = "{1:N" + precision + "} {0}";
							break;

						case 2: //"$ n"
							pattern = "{0} {1:N" + precision + "}";
							break;

						case 3: //"n $"
							pattern = "{1:N" + precision + "} {0}";
							break;
					}
					result = string.Format(culture, pattern, currencyString, value);
				}
				else if (value < 0)
				{
					switch (format.CurrencyNegativePattern)
					{
						case 0: //"($n)"
						case 1: //"-$n"
							pattern = format.NegativeSign + "{0} {1:N" + precision + "}";
							break;

						case 2: //"$-n"
							pattern = "{0} " + format.NegativeSign + "{1:N" + precision + "}";
							break;

						case 3: //"$n-"
							pattern = "{0} {1:N" + precision + "}" + format.NegativeSign;
							break;

						case 4: //"(n$)"               0.00 US$
							pattern = "({1:N" + precision + "} {0})";
							break;

						case 5: //"-n$"                -0.00 US$
							pattern = format.NegativeSign + "{1:N" + precision + "} {0}";
							break;

						case 6: //"n-$"                0.00- US$
							pattern = "{1:N" + precision + "}" + format.NegativeSign + " {0}";
							break;

						case 7: //"n$-"                0.00 US$-
							pattern = "{1:N" + precision + "} {0}" + format.NegativeSign;
							break;

						case 8: //"-n $"               -0.00 US$
							pattern = format.NegativeSign + "{1:N" + precision + "} {0}";
							break;

						case 9: //"-$ n"               -US$ 0.00
							pattern = format.NegativeSign + "{0} {1:N" + precision + "}";
							break;

						case 10: //"n $-"               0.00 US$-
							pattern = "{1:N" + precision + "} {0}" + format.NegativeSign;
							break;

						case 11: //"$ n-"               US$ 0.00-
							pattern = "{0} {1:N" + precision + "}" + format.NegativeSign;
							break;

						case 12: //"$ -n"               US$ -0.00
							pattern = "{0} " + format.NegativeSign + "{1:N" + precision + "}";
							break;

						case 13: //"n- $"               0.00- US$
							pattern = "{1:N" + precision + "}" + format.NegativeSign + " {0}";
							break;

						case 14: //"($ n)"              (US$ 0.00)
							pattern = "({0} {1:N" + precision + "})";
							break;

						case 15: //"(n $)"              (0.00 US$)
							pattern = "({1:N" + precision + "} {0})";
							break;
					}
					result = string.Format(culture, pattern, currencyString, value * -1);
				}
			}
			return result ?? "";
		}

		/// <summary>
		/// Example in a non-leap year: now Jan 15 10:00 and ValidTill Mar 10 08:00 give a month
		/// difference of 1. tempDate Mar 15 10:00 lies past the target, so it moves back to Feb 15
		/// 10:00. That leaves 22 whole days, and the result is "1 &lt;month&gt; 22 &lt;days&gt;".
		/// </summary>
		private string FormatRemainingTime(DateTime dateTime)
		{
			var now = DateTime.Now;
			var span = dateTime - now;
			var monthDifference = GetMonthDifference(dateTime, now);

			if (monthDifference >= 1)
			{
				// Same day of month and time as now, but in the target's month; the day is clamped
				// to that month's length, because DateTime rejects invalid days, e.g. now on the
				// 31st with a February target uses the 28th or 29th.
				var tempDate = new DateTime(dateTime.Year, dateTime.Month, Math.Min(now.Day, DateTime.DaysInMonth(dateTime.Year, dateTime.Month)), now.Hour, now.Minute, now.Second);
				if (tempDate > dateTime)
				{
					tempDate = tempDate.AddMonths(-1);
				}

				var daysSpan = dateTime - tempDate;

				return GetMonthsString(monthDifference) + " " + GetDaysString(daysSpan.Days);
			}

			// Under a month, the largest unit above 1 is shown with the next smaller unit's
			// remainder, e.g. 2.5 days gives "2 <days> 12 <hours>"; a zero remainder leaves an
			// empty part after the space.
			if (span.TotalDays > 1)
			{
				return GetDaysString(span.TotalDays) + " " + GetHoursString(span.Hours);
			}
			else if (span.TotalHours > 1)
			{
				return GetHoursString(span.TotalHours) + " " + GetMinutesString(span.Minutes);
			}
			else if (span.TotalMinutes > 1)
			{
				return GetMinutesString(span.TotalMinutes) + " " + GetSecondsString(span.Seconds);
			}
			else
			{
				// A time already past gives a negative Seconds value and therefore an empty
				// string.
				return GetSecondsString(span.Seconds);
			}
		}

		/// <summary>
		/// Counts whole months from date2 to date1, subtracting one unless date1's day is later,
		/// e.g. Mar 10 against Jan 15 gives 2 − 1 = 1; time of day is ignored.
		/// </summary>
		private int GetMonthDifference(DateTime date1, DateTime date2)
		{
			var yearDifference = (date1.Year - date2.Year) * 12;
			var monthDifference = (date1.Month - date2.Month);
			return yearDifference + monthDifference + (date1.Day > date2.Day ? 0 : -1);
		}

		private string GetMonthsString(int number)
		{
			if (number < 1)
			{
				return string.Empty;
			}

			if (number >= 2)
			{
				return string.Format("{0} {1}", number, _months);
			}

			return string.Format("{0} {1}", number, _month);
		}

		/// <summary>
		/// Values below 1 give an empty string; the number is truncated only after the plural
		/// choice, so 1.9 shows "1" with the singular label.
		/// </summary>
		private string GetDaysString(double number)
		{
			if (number < 1)
			{
				return string.Empty;
			}

			if (number >= 2)
			{
				return string.Format("{0} {1}", (int)number, _days);
			}

			return string.Format("{0} {1}", (int)number, _day);
		}

		private string GetHoursString(double number)
		{
			if (number < 1)
			{
				return string.Empty;
			}

			if (number >= 2)
			{
				return string.Format("{0} {1}", (int)number, _hours);
			}

			return string.Format("{0} {1}", (int)number, _hour);
		}

		private string GetMinutesString(double number)
		{
			if (number < 1)
			{
				return string.Empty;
			}

			if (number >= 2)
			{
				return string.Format("{0} {1}", (int)number, _minutes);
			}

			return string.Format("{0} {1}", (int)number, _minute);
		}

		private string GetSecondsString(double number)
		{
			if (number < 1)
			{
				return string.Empty;
			}

			if (number >= 2)
			{
				return string.Format("{0} {1}", (int)number, _seconds);
			}

			return string.Format("{0} {1}", (int)number, _second);
		}
	}
}
