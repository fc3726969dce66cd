/*
 * Turns account limits, job prices and quota counters into display strings. All label and unit
 * texts come in through the constructor and are never changed afterwards. Currency precision,
 * currency code and the user's language are read from SessionManager on every call. GetCredit and
 * GetQuota first ask IsCreditLimitReached or IsQuotaLimitReached whether to show a "spent" label
 * or the remaining amount. Quota counter 4 is a cost counter and goes through FormatCredit; the
 * other counters are page counts. Tooltips put the used value and the limit plus boost together
 * with either a day span or the remaining time.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FennoNo.SmartJobManager.Library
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
    private readonly string _costQuotaDescription;
    private readonly string _pagesQuotaDescription;
    private readonly string _lastXDaysCostQuotaDescription;
    private readonly string _lastXDaysPagesQuotaDescription;

    /// <summary>
    /// Stores every text as given. The four description texts are later used as composite format
    /// strings: {0} is the used value, {1} is limit plus boost, and {2} is the day count or the
    /// remaining-time text.
    /// </summary>
    public AccountFormatter(string totalLimit, string monoLimit, string colorLimit, string scanLimit, string creditSpent, string quotaSpent, string totalPages, string monoPages, string colorPages, string quotaCostBalance, string scanPages, string creditBalance, string creditBalanceExternal, string second, string seconds, string minute, string minutes, string hour, string hours, string day, string days, string month, string months, string costQuotaDescription, string pagesQuotaDescription, string lastXDaysCostQuotaDescription, string lastXDaysPagesQuotaDescription)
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
    /// Returns empty when the account has no limits. Otherwise it returns the spent label in
    /// parentheses when the job would exceed the credit, or else the remaining Price. A missing
    /// Price is not treated as reached, so it is formatted as 0.
    /// </summary>
    public string GetCredit(Account account, Job job = null)
    {
      if (account.Limits == null)
        return string.Empty;

      return IsCreditLimitReached(account, job) ? $"({_creditSpent})" : FormatCredit(account.Limits.Price.GetValueOrDefault());
    }

    public string GetCreditName(Account account)
    {
      // The comparison is exact and case-sensitive, so only a Reference of exactly
      // "externalAccount" gets the external label.
      return account.Reference == "externalAccount" ? _creditBalanceExternal : _creditBalance;
    }

    public string GetCreditBalance(CreditInfo creditInfo)
    {
      return FormatCredit(creditInfo.Balance.Amount);
    }

    /// <summary>
    /// The unlimited check must come first: it guarantees Limits is non-null before the code below
    /// reads from it. Parts are joined in the order total, color, mono, scan, price. For example,
    /// Total 120 and Price 5.5 with precision 2 and currency EUR give "(120 &lt;totalLimit&gt; /
    /// 5.50 EUR)". When the limit is reached but printing is not denied, the result is empty.
    /// </summary>
    public string GetQuota(Account account, Job job = null)
    {
      if (IsQuotaUnlimited(account))
        return string.Empty;

      if (IsQuotaLimitReached(account, job))
        return IsPrintDisabledWhenQuotaLimitReached(account) ? $"({_quotaSpent})" : string.Empty;

      var limits = new List<string>();

      if (account.Limits.Total.HasValue)
        limits.Add($"{account.Limits.Total} {_totalLimit}");

      if (account.Limits.Color.HasValue)
        limits.Add($"{account.Limits.Color} {_colorLimit}");

      if (account.Limits.Mono.HasValue)
        limits.Add($"{account.Limits.Mono} {_monoLimit}");

      if (account.Limits.Scan.HasValue)
        limits.Add($"{account.Limits.Scan} {_scanLimit}");

      if (account.Limits.Price.HasValue)
      {
        // With no server info the precision is null and the format becomes "N", which uses the
        // current culture's default number of digits. FormatCredit falls back to 2 instead. Here
        // the currency code always follows the number, whatever the culture's currency pattern.
        int? currencyPrecision = SessionManager.CurrentServerInfo?.currencyPrecision;
        double value = account.Limits.Price.Value;
        string price = value.ToString($"N{currencyPrecision}");
        string currency = SessionManager.CurrentServerInfo?.Currency;

        if (currency != null)
          price += $" {currency}";

        limits.Add(price);
      }

      return $"({string.Join(" / ", limits)})";
    }

    /// <summary>
    /// Maps counter codes 1 to 5 to their labels. Any other code throws ArgumentException.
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
          throw new ArgumentException($"Counter {quota.Counter} is not supported.", nameof(Quota.Counter));
      }
    }

    /// <summary>
    /// The remaining amount is limit plus boost minus used. For example, limit 100, boost 20 and
    /// used 130 give "-10" for a page counter. Counter 4 is formatted as currency instead.
    /// </summary>
    public string GetQuotaBalance(Quota quota)
    {
      if (quota.Counter == 4)
      {
        return FormatCredit(quota.CounterLimit + quota.TotalBoost - quota.CounterValue);
      }

      return (quota.CounterLimit + quota.TotalBoost - quota.CounterValue).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For period 5 the day count is the span from ValidFrom to ValidTill, truncated to whole days,
    /// so 30.9 days gives 30. Other periods show the time left from now until ValidTill.
    /// </summary>
    public string GetQuotaTooltip(Quota quota)
    {
      if (quota.Counter == 4)
      {
        var actual = FormatCredit(quota.CounterValue);
        var total = FormatCredit(quota.CounterLimit + quota.TotalBoost);

        if (quota.Period == 5)
        {
          var days = (int)(quota.ValidTill - quota.ValidFrom).TotalDays;
          return string.Format(_lastXDaysCostQuotaDescription, actual, total, days);
        }

        var remainingTime = FormatRemainingTime(quota.ValidTill);
        return string.Format(_costQuotaDescription, actual, total, remainingTime);
      }

      if (quota.Period == 5)
      {
        var days = (int)(quota.ValidTill - quota.ValidFrom).TotalDays;
        return string.Format(_lastXDaysPagesQuotaDescription, quota.CounterValue, quota.CounterLimit + quota.TotalBoost, days);
      }

      var tillTime = FormatRemainingTime(quota.ValidTill);
      return string.Format(_pagesQuotaDescription, quota.CounterValue, quota.CounterLimit + quota.TotalBoost, tillTime);
    }

    /// <summary>
    /// Without a job, the limit counts as reached once the remaining Price is 0 or below. With a
    /// job, the larger end of PriceRange is the worst-case cost. For example, Price 3 with a range
    /// of 2 to 4 gives 3 − 4 &lt; 0, which is reached; Price 4 is not reached. An account with no
    /// Price never counts as reached.
    /// </summary>
    public bool IsCreditLimitReached(Account account, Job job = null)
    {
      if (account.Limits?.Price != null)
      {
        if (job == null)
          return account.Limits.Price.Value <= 0;

        double maxPrice;

        if (job.PriceRange.Max > job.PriceRange.Min)
          maxPrice = job.PriceRange.Max;
        else
          maxPrice = job.PriceRange.Min;

        return account.Limits.Price.Value - maxPrice < 0;
      }

      return false;
    }

    /// <summary>
    /// Returns true if either the page total or the cost check fails. The page check subtracts
    /// job.PageCount, so Total 10 with 12 pages is reached. Color, mono and scan limits are not
    /// checked here.
    /// </summary>
    public bool IsQuotaLimitReached(Account account, Job job = null)
    {
      var limitReached = false;
      var costLimitReached = false;

      if (account.Limits != null)
      {
        if (account.Limits.Total.HasValue)
        {
          if (job == null)
            limitReached = account.Limits.Total.Value <= 0;
          else
            limitReached = account.Limits.Total.Value - job.PageCount < 0;
        }

        if (account.Limits.Price.HasValue)
        {
          if (job == null)
            costLimitReached = account.Limits.Price.Value <= 0;
          else
          {
            double maxPrice;

            if (job.PriceRange.Max > job.PriceRange.Min)
              maxPrice = job.PriceRange.Max;
            else
              maxPrice = job.PriceRange.Min;

            costLimitReached = account.Limits.Price.Value - maxPrice < 0;
          }
        }
      }

      return limitReached || costLimitReached;
    }

    public bool IsPrintDisabledWhenQuotaLimitReached(Account account)
    {
      // DenyAccess is treated as bit flags and only the DENY_PRINT bit is tested. Missing limits
      // or a null DenyAccess count as 0, which gives false.
      return ((account.Limits?.DenyAccess ?? 0) & (int)EDenyAccess.DENY_PRINT) > 0;
    }

    /// <summary>
    /// An account with only color, mono or scan limits counts as unlimited here, because only Total
    /// and Price are checked.
    /// </summary>
    private bool IsQuotaUnlimited(Account account)
    {
      if (account.Limits != null)
        return account.Limits.Total == null && account.Limits.Price == null;

      return true;
    }

    /// <summary>
    /// Precision defaults to 2. Without a currency code the result is a plain N-format number in
    /// the current culture. With a code, the user's language culture decides which side the code
    /// goes on and where the sign goes. A space is always inserted and the code is used instead of
    /// a currency symbol. An unrecognised language name makes the CultureInfo constructor throw.
    /// </summary>
    public static string FormatCredit(double value)
    {
      var currencyPrecision = SessionManager.CurrentServerInfo?.currencyPrecision ?? 2;
      var result = value.ToString($"N{currencyPrecision}");
      var currencyCode = SessionManager.CurrentServerInfo?.Currency;

      if (currencyCode != null)
      {
        var uICulture = new CultureInfo(SessionManager.CurrentSession.User.Lang);
        var format = uICulture.NumberFormat;

        string pattern = null;

        // Positive patterns 0 and 2 put the code first; patterns 1 and 3 put it after the number.
        // For example, pattern 1 gives "12.50 EUR" with that culture's separators.
        if (value >= 0)
        {
          switch (format.CurrencyPositivePattern)
          {
            case 0:
              pattern = "{0} {1:N" + currencyPrecision.ToString() + "}";
              break;

            case 1:
              pattern = "{1:N" + currencyPrecision.ToString() + "} {0}";
              break;

            case 2:
              pattern = "{0} {1:N" + currencyPrecision.ToString() + "}";
              break;

            case 3:
              pattern = "{1:N" + currencyPrecision.ToString() + "} {0}";
              break;
          }

          result = string.Format(uICulture, pattern, currencyCode, value);
        }
        else if (value < 0)
        {
          // The negative value is printed as its absolute value, and the sign or parentheses are
          // placed by the culture's pattern. Patterns 4, 14 and 15 use parentheses. For example,
          // -5 under pattern 8 becomes "-5.00 EUR".
          switch (format.CurrencyNegativePattern)
          {
            case 0:
            case 1:
              pattern = format.NegativeSign + "{0} {1:N" + currencyPrecision.ToString() + "}";
              break;

            case 2:
              pattern = "{0} " + format.NegativeSign + "{1:N" + currencyPrecision.ToString() + "}";
              break;

            case 3:
              pattern = "{0} {1:N" + currencyPrecision.ToString() + "}" + format.NegativeSign;
              break;

            case 4:
              pattern = "({1:N" + currencyPrecision.ToString() + "} {0})";
              break;

            case 5:
              pattern = format.NegativeSign + "{1:N" + currencyPrecision.ToString() + "} {0}";
              break;

            case 6:
              pattern = "{1:N" + currencyPrecision.ToString() + "}" + format.NegativeSign + " {0}";
              break;

            case 7:
              pattern = "{1:N" + currencyPrecision.ToString() + "} {0}" + format.NegativeSign;
              break;

            case 8:
              pattern = format.NegativeSign + "{1:N" + currencyPrecision.ToString() + "} {0}";
              break;

            case 9:
              pattern = format.NegativeSign + "{0} {1:N" + currencyPrecision.ToString() + "}";
              break;

            case 10:
              pattern = "{1:N" + currencyPrecision.ToString() + "} {0}" + format.NegativeSign;
              break;

            case 11:
              pattern = "{0} {1:N" + currencyPrecision.ToString() + "}" + format.NegativeSign;
              break;

            case 12:
              pattern = "{0} " + format.NegativeSign + "{1:N" + currencyPrecision.ToString() + "}";
              break;

            case 13:
              pattern = "{1:N" + currencyPrecision.ToString() + "}" + format.NegativeSign + " {0}";
              break;

            case 14:
              pattern = "({0} {1:N" + currencyPrecision.ToString() + "})";
              break;

            case 15:
              pattern = "({1:N" + currencyPrecision.ToString() + "} {0})";
              break;
          }

          result = string.Format(uICulture, pattern, currencyCode, (value * -1));
        }
      }

      return result ?? "";
    }

    /// <summary>
    /// Uses local time. If at least one whole month remains, the leftover days are counted from the
    /// target month's copy of today's day and time. That copy steps back a month if it lands after
    /// the target, and its day is clamped to the month's length. For example, now Jan 10 12:00 and
    /// target Mar 20 08:00 give 2 months and a 9-day span, shown as "2 &lt;months&gt; 9
    /// &lt;days&gt;". Shorter spans show days and hours, hours and minutes, or minutes and seconds.
    /// A past target gives an empty string.
    /// </summary>
    private string FormatRemainingTime(DateTime dateTime)
    {
      var now = DateTime.Now;
      var diff = dateTime - now;
      var monthDifference = GetMonthDifference(dateTime, now);

      if (monthDifference >= 1)
      {
        var candidateDay = Math.Min(now.Day, DateTime.DaysInMonth(dateTime.Year, dateTime.Month));
        var candidateDate = new DateTime(dateTime.Year, dateTime.Month, candidateDay, now.Hour, now.Minute, now.Second);

        if (candidateDate > dateTime)
          candidateDate = candidateDate.AddMonths(-1);

        var daysSpan = dateTime - candidateDate;
        return $"{GetMonthsString(monthDifference)} {GetDaysString(daysSpan.Days)}";
      }

      if (diff.TotalDays > 1)
        return $"{GetDaysString(diff.TotalDays)} {GetHoursString(diff.Hours)}";

      if (diff.TotalHours > 1)
        return $"{GetHoursString(diff.TotalHours)} {GetMinutesString(diff.Minutes)}";

      if (diff.TotalMinutes > 1)
        return $"{GetMinutesString(diff.TotalMinutes)} {GetSecondsString(diff.Seconds)}";

      return GetSecondsString(diff.Seconds);
    }

    /// <summary>
    /// Counts whole calendar months and ignores the time of day. One is subtracted unless date1's
    /// day is later than date2's. For example, Mar 20 against Jan 10 gives 2, and Mar 10 against
    /// Jan 10 gives 1.
    /// </summary>
    private int GetMonthDifference(DateTime date1, DateTime date2)
    {
      var yearDiff = (date1.Year - date2.Year) * 12;
      var monthDiff = date1.Month - date2.Month;

      return yearDiff + monthDiff + (date1.Day > date2.Day ? 0 : -1);
    }

    /// <summary>
    /// Values below 1 give empty text, 1 uses the singular label and 2 or more use the plural.
    /// </summary>
    private string GetMonthsString(int number)
    {
      if (number < 1)
        return string.Empty;

      return 2 <= number ? $"{number} {_months}" : $"{number} {_month}";
    }

    /// <summary>
    /// The number is truncated before printing, so 1.9 prints as "1" with the singular label.
    /// </summary>
    private string GetDaysString(double number)
    {
      if (number < 1)
        return string.Empty;

      return 2 <= number ? $"{(int)number} {_days}" : $"{(int)number} {_day}";
    }

    /// <summary>
    /// Same truncation and plural rule as the day helper.
    /// </summary>
    private string GetHoursString(double number)
    {
      if (number < 1)
        return string.Empty;

      return 2 <= number ? $"{(int)number} {_hours}" : $"{(int)number} {_hour}";
    }

    /// <summary>
    /// Same truncation and plural rule as the day helper.
    /// </summary>
    private string GetMinutesString(double number)
    {
      if (number < 1)
        return string.Empty;

      return 2 <= number ? $"{(int)number} {_minutes}" : $"{(int)number} {_minute}";
    }

    /// <summary>
    /// Same truncation and plural rule as the day helper; FormatRemainingTime passes diff.Seconds
    /// here, which is negative for a past target and so gives empty text.
    /// </summary>
    private string GetSecondsString(double number)
    {
      if (number < 1)
        return string.Empty;

      return 2 <= number ? $"{(int)number} {_seconds}" : $"{(int)number} {_second}";
    }
  }
}
