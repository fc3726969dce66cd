/*
 * Three question outcomes with fixed integer values from 0 to 2.
 */
namespace FennoNo.SmartJobManager.Library.Notification
{
    public enum QuestionResult
    {
        Delete = 0,
        Ok = 1,
        SessionTimeout = 2
    }
}
