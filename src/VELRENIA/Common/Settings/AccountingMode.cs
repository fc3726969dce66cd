namespace VELRENIA.Common.Settings
{
    public enum AccountingMode
    {
        /// <summary>
        /// Always agregate accounting data online as well as offline.
        /// For offline agregation itercation of accounting task is each 30s.
        /// </summary>
        Always = 0,
        /// <summary>
        /// Agregate only if offline because applying accounting data limitation does not make effect.
        /// For offline agregation itercation of accounting task is each 30s.
        /// </summary>
        Restricted = 1,
        /// <summary>
        /// Agregate only if online printing is to be restricted because of some accounting limit (e.g. by User Limits, Job Limits and Cost Limits).
        /// </summary>
        OnlyOnline = 2,
        /// <summary>
        /// No accounting: offline jobs are printed without any check.
        /// </summary>
        Off = 3
    }
}
