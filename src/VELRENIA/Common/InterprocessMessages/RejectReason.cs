/*
 * Rejection reasons for interprocess messages, ranging from DontReject to NoInformation and
 * including the combined CreditAndQuota.
 */
namespace VELRENIA.Common.InterprocessMessages
{
    public enum RejectReason {
        DontReject,
        Color,
        Simplex,
        Quota,
        Credit,
        CreditAndQuota,
        OfflinePrinting,
        Deleted,
        NoInformation
    }
}
