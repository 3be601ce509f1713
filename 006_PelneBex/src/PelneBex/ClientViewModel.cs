using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DiagnoseFramework;
using Flash;

namespace PelneBex
{
    /// <summary>
    /// View model for ClientView, the customer's screen: reads the car into the client file
    /// (VIN.trx, with the customer's details) for the tuner, and writes the tuner's file back to
    /// the car. Flash's jobs run off the UI thread; Status and ProgressBarMain show what they report.
    /// </summary>
    [Export]
    public class ClientViewModel : Screen
    {
        private readonly IWindowManager windowManager;

        private readonly UiTaskRunner uiTaskRunner;

        private readonly Flash.Flash flash;

        private string status;

        private double progressBarMain;

        /// <summary>
        /// Created on the UI thread; the cable is looked for now, so it must be plugged in first.
        /// </summary>
        [ImportingConstructor]
        public ClientViewModel(IWindowManager windowManager)
        {
            this.windowManager = windowManager;
            this.uiTaskRunner = new UiTaskRunner();
            this.flash = new Flash.Flash(new FlashReadData());
            this.FlashConfiguration = this.flash.LoadClientConfiguration();
            this.OutputPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        public FlashConfiguration FlashConfiguration { get; private set; }

        /// <summary>
        /// The folder the client file is written to (no control of ClientView sets it).
        /// </summary>
        public string OutputPath { get; set; }

        /// <summary>
        /// The tuner's file WriteECU writes to the car; WriteECU asks for it while it is empty.
        /// </summary>
        public string TuneFile { get; set; }

        public string CustomerName { get; set; }

        public string CustomerEmail { get; set; }

        public string CustomerPhone { get; set; }

        public string CustomerComment { get; set; }

        public string Status
        {
            get { return this.status; }
            set { this.Set(ref this.status, value, "Status"); }
        }

        public double ProgressBarMain
        {
            get { return this.progressBarMain; }
            set { this.Set(ref this.progressBarMain, value, "ProgressBarMain"); }
        }

        public void Back()
        {
            this.Status = string.Empty;
            this.ProgressBarMain = 0;
        }

        public void ReadECU()
        {
            this.Back();
            this.Status = "Enter your details, then press Start";
        }

        /// <summary>
        /// Reads the car into VIN.trx in OutputPath, the customer's details travelling in it.
        /// </summary>
        public Task StartRead()
        {
            var customer = new Customer { CustomerName = this.CustomerName, Email = this.CustomerEmail, Phone = this.CustomerPhone, Comment = this.CustomerComment };
            var readData = new FlashReadData { OutputPath = this.OutputPath, Customer = customer };
            return this.Run(() => this.flash.ReadClient(readData));
        }

        /// <summary>
        /// Asks for the tuner's file when none is chosen, loads it and, once the customer agrees to
        /// the warning, writes it to the car. Cancelling the file dialog ends it.
        /// </summary>
        public async Task WriteECU()
        {
            this.Back();
            if (string.IsNullOrEmpty(this.TuneFile))
            {
                this.TuneFile = AskForTuneFile();
                if (this.TuneFile == null)
                {
                    return;
                }
            }
            try
            {
                this.flash.LoadClientTuneFile(this.TuneFile, out bool licenseValid);
            }
            catch (Exception e)
            {
                this.Status = e.Message;
                return;
            }
            if (await this.windowManager.ShowDialogAsync(new WarningViewModel()) == true)
            {
                await this.Run(this.flash.WriteClientFile);
            }
        }

        public Task FinishedClose()
        {
            return this.TryCloseAsync();
        }

        // WPF's open-file dialog, on the files a tuner sends (Flash encrypts them to <VIN>.trx and
        // <VIN>.aclx). In a method of its own, so that only a call loads PresentationFramework.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string AskForTuneFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Tuner's files (*.trx;*.aclx)|*.trx;*.aclx|All files (*.*)|*.*" };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        // Flash's outcome fields are cleared before each job, which runs on a worker thread while
        // another shows its progress on the UI thread until it ends.
        private Task Run(Func<bool> job)
        {
            Flash.Flash.ProgressMessages.Clear();
            Flash.Flash.ErrorMessages.Clear();
            Flash.Flash.ProgressPercent = 0;
            Flash.Flash.CriticalError = Flash.Flash.ProcessComplete = false;
            Task<bool> work = Task.Run(job);
            Task watch = Task.Run(() =>
            {
                while (!work.IsCompleted)
                {
                    this.uiTaskRunner.RunOnUiAndWait(this.ShowProgress);
                    Thread.Sleep(100);
                }
            });
            return this.uiTaskRunner.ContinueWithUi(watch, () =>
            {
                this.ShowProgress();
                if (work.IsFaulted)
                {
                    this.Status = work.Exception.GetBaseException().Message;
                }
            });
        }

        // The last error Flash reported, else its last progress message.
        private void ShowProgress()
        {
            List<string> messages = Flash.Flash.ErrorMessages.Count > 0 ? Flash.Flash.ErrorMessages : Flash.Flash.ProgressMessages;
            this.Status = messages.Count > 0 ? messages[messages.Count - 1] : string.Empty;
            this.ProgressBarMain = Flash.Flash.ProgressPercent;
        }
    }
}
