/*
 * Walks the user through the questions (scripts) the server asks after jobs are sent to print.
 * Each script's questions are shown one by one; a question whose fields are all hidden is accepted
 * without a screen. The answers of a script go back to jobs/{id}/script, whose answer may hold
 * further scripts, until none are left.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public static class QuestionManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(QuestionManager));
        private static INotificationProvider _notificationProvider = null;

        /// <summary>
        /// True while a question is on screen; the job popover then stays open when its job completes.
        /// </summary>
        public static bool IsQuestionDisplayed { get; private set; }

        private static INotificationProvider notificationProvider
        {
            get
            {
                if (_notificationProvider == null)
                    _notificationProvider = new Mac.Control.NotificationProvider();

                return _notificationProvider;
            }
        }

        /// <summary>
        /// Returns true when the print request went through and every question was answered, so the
        /// jobs may be removed locally; false when a request failed or the user closed a question.
        /// A 205 answer (the job was reset) reaches the caller as SmartJobManagerApiException.
        /// </summary>
        public static async Task<bool> ManageQuestionsAsync(PrintMultipleJobsResponse response)
        {
            if (response == null)
                return false;

            var scripts = new Queue<Script>(response.Scripts ?? new Script[0]);
            while (scripts.Count > 0)
            {
                var script = scripts.Dequeue();
                foreach (var question in script.FieldSets)
                {
                    if (question.Fields.All(x => x.Type == FieldTypes.Hidden))
                        continue;

                    bool answered;
                    IsQuestionDisplayed = true;
                    try
                    {
                        answered = await notificationProvider.ShowQuestion(question);
                    }
                    finally
                    {
                        IsQuestionDisplayed = false;
                    }

                    if (!answered)
                    {
                        log.Info($"The question {question.Id} of the job {script.JobId} was closed without an answer.");
                        return false;
                    }
                }

                response = await ApiCallerAccessor.Caller.AnswerQuestions(script.JobId, script.FieldSets.Answers);
                if (response == null)
                    return false;

                foreach (var next in response.Scripts ?? new Script[0])
                    scripts.Enqueue(next);
            }

            return true;
        }
    }
}
