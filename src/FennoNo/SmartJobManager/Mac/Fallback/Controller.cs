/*
 * Shows fallback dialogs requested by the server over the message channel and reports the user's
 * choice back. The constructor subscribes to ShowFallbackNotificationWindow, and each message is
 * routed by its dialog type to either a last-used-printers window or a printer-address text box
 * window. Both windows are built on the main thread and brought to the front. When either window
 * closes, it raises an event whose FallbackNotificationResult is forwarded unchanged to the server
 * through the same MessageManager.
 */
using System;
using System.IO;
using AppKit;
using VELRENIA.Common;
using VELRENIA.Common.Fallback;
using VELRENIA.Common.InterprocessMessages;
using FennoNo.SmartJobManager.Library.Settings;
using FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters;
using FennoNo.SmartJobManager.Mac.Fallback.TextBox;
using WindowController = FennoNo.SmartJobManager.Mac.Fallback.LastUsedPrinters.WindowController;

namespace FennoNo.SmartJobManager.Mac.Fallback
{
    public class Controller
    {
        TextBoxFallbackController _textBoxFallbackController;
        readonly MessageManager _messageManager;
        /// <summary>
        /// Static, so it is shared by every Controller instance. Each new last-used-printers window
        /// overwrites it, and the field keeps that window controller referenced while it is open.
        /// </summary>
        static WindowController _lastUsedPrintersWindows;

        public Controller(MessageManager messageManager)
        {
            _messageManager = messageManager;
            _messageManager.Subscribe<ShowFallbackNotificationWindow>((ShowFallbackNotificationWindow message) =>
            {
                OnFallBackWindowShow(message);
            });
        }

        private void OnFallBackWindowClosed(object sender, FallbackNotificationResult result)
        {
            _messageManager.SendMessageToServer(result);
        }

        private void OnFallBackWindowShow(ShowFallbackNotificationWindow message)
        {
            // Dialog types other than the two handled cases are ignored, so no window opens and no
            // result is sent.
            switch (message.FallBackWindowMessage.DialogType)
            {
                case DialogType.LastUsedPrinters:
                    ShowLastUsedPrintersWindow(message.FallBackWindowMessage.JobName);
                    break;
                case DialogType.PrinterIpAddressTextBox:
                    ShowTextBoxPrinterAddressWindow(message.FallBackWindowMessage.JobName);
                    break;
            }
        }

        private void ShowTextBoxPrinterAddressWindow(string jobName)
        {
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                _textBoxFallbackController = new TextBoxFallbackController(jobName);
                _textBoxFallbackController.FallBackWindowClosed += FallbackWindowClosed;
                Utils.MoveWindowToFront(_textBoxFallbackController);
            });
        }

        private void ShowLastUsedPrintersWindow(string jobName)
        {
            // The printer list is kept per user, at <CommonAppDataFolder>/users/<current user
            // name>/printers.csv.
            var csvFile = Path.Combine(UniversalSettings.CommonAppDataFolder, "users", Environment.UserName, "printers.csv");
            var printers = CsvFileReader.ReadPrintersFromFile(csvFile);

            // With no printers there is nothing to pick, so the server gets NoPrintersAvailable at
            // once and no window is created.
            if (printers.Count == 0)
            {
                OnFallBackWindowClosed(null, new FallbackNotificationResult(FallbackWindowMessageResultCode.NoPrintersAvailable, null));
                return;
            }

            // Only the window is built inside the main-thread call, because AppKit objects belong
            // there; the CSV read above runs on the calling thread.
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                _lastUsedPrintersWindows = new WindowController(printers, jobName);
                _lastUsedPrintersWindows.FallBackWindowClosed += FallbackWindowClosed;
                Utils.MoveWindowToFront(_lastUsedPrintersWindows);
            });
        }

        private void FallbackWindowClosed(object sender, FallbackNotificationResult result)
        {
            _messageManager.SendMessageToServer(result);
        }
    }
}
