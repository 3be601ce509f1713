/*
 * Drives ClientViewModel the way a customer would and checks the files and memory it leaves
 * behind. Client installs one windowless Windows object as both Caliburn's platform provider and
 * its window manager, then sets a plain synchronization context. Read fills in the customer
 * fields, records every Status change and runs StartRead, which writes VIN.trx into the shared
 * folder. The write test then builds a tune file with its own Flash instance and answers the
 * WarningViewModel dialog through Press, so Press must be set before WriteECU runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Flash;
using Xunit;

namespace PelneBex.Tests
{
    /// <summary>
    /// The client's screens through their view models, made as the app makes them: on the UI
    /// thread's synchronization context, with Caliburn's window manager handed in.
    /// </summary>
    [Collection("Flash")]
    public class ClientViewModelTests : StandIns
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own Press and
        /// Shown even though Client installs this object globally.
        /// </summary>
        private readonly Windows _windows = new Windows();

        // Caliburn's window manager and platform without windows: a dialog is shown by activating
        // its view model and pressing the button named Press; its result is the one the view model
        // closes with.
        private class Windows : DefaultPlatformProvider, IWindowManager
        {
            /// <summary>
            /// Name of a public parameterless method on the dialog's view model that returns a
            /// Task. ShowDialogAsync calls it by reflection, so a null or unknown name throws
            /// there.
            /// </summary>
            public string Press;
            /// <summary>
            /// Every view model passed to ShowDialogAsync, in order. The write test expects exactly
            /// one entry.
            /// </summary>
            public List<object> Shown = new List<object>();
            /// <summary>
            /// Set only by the close action below. If the pressed method never closes the view
            /// model, it stays null and ShowDialogAsync returns null.
            /// </summary>
            private bool? _result;

            /// <summary>
            /// Activation comes before the press so the view model is active when its button method
            /// runs. Awaiting the press lets the close action store _result before it is returned.
            /// </summary>
            public async Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null)
            {
                Shown.Add(rootModel);
                await ScreenExtensions.TryActivateAsync(rootModel);
                await (Task)rootModel.GetType().GetMethod(Press).Invoke(rootModel, null);
                return _result;
            }

            /// <summary>
            /// When a view model closes, Caliburn asks the platform provider for this action.
            /// Instead of closing a window, it keeps dialogResult for ShowDialogAsync to return.
            /// </summary>
            public override Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
            {
                return token => { _result = dialogResult; return Task.CompletedTask; };
            }
        }

        private ClientViewModel Client()
        {
            // Both are set before the view model is built. SynchronizationContext's base Post
            // queues work to the thread pool rather than to a UI dispatcher.
            PlatformProvider.Current = _windows;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            return new ClientViewModel(_windows) { OutputPath = _folder };
        }

        private async Task<ClientViewModel> Read(List<string> statuses = null)
        {
            ClientViewModel client = Client();
            client.ReadECU();
            client.CustomerName = "Ann Example";
            client.CustomerEmail = "ann@example.org";
            client.CustomerPhone = "+49 711 0";
            client.CustomerComment = "More power";
            // The handler is attached only after ReadECU and the field assignments, so only Status
            // changes made during StartRead are recorded. A null list records nothing.
            client.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "Status") statuses?.Add(client.Status);
            };
            await client.StartRead();
            return client;
        }

        [Fact]
        public async Task StartReadWritesClientFileWithCustomer()
        {
            var tuner = new Flash.Flash(new FlashReadData());
            Link();
            List<string> statuses = new List<string>();
            ClientViewModel client = await Read(statuses);

            FlashReadData read = tuner.DeSerializeFromXML(Path.Combine(_folder, Vin + ".trx"));
            Assert.Equal(_image, read.ReadData);
            Assert.Equal(new[] { "Ann Example", "ann@example.org", "+49 711 0", "More power" },
                new[] { read.Customer.CustomerName, read.Customer.Email, read.Customer.Phone, read.Customer.Comment });
            // Every non-empty status the view model reported must appear among Flash's progress
            // messages, in the same order, and without repeats that ProgressMessages lacks.
            Assert.Equal(statuses.Where(s => s != ""), Flash.Flash.ProgressMessages.Where(statuses.Contains));
            Assert.Equal("Data file has been created successfully", client.Status);
            Assert.Equal(100, client.ProgressBarMain);
        }

        // The tuner makes a tune file from the client file; the customer writes it, agreeing to the
        // warning or not.
        [Theory]
        [InlineData("Agree", true)]
        [InlineData("Cancel", false)]
        public async Task WriteECUWritesTuneFileOnlyAfterAgree(string press, bool written)
        {
            var tuner = new Flash.Flash(new FlashReadData());
            Link();
            ClientViewModel client = await Read();
            FlashReadData read = tuner.DeSerializeFromXML(Path.Combine(_folder, Vin + ".trx"));
            // Inverting each byte makes the tune differ from _image at every address, so memory
            // equal to neither would show a partial write.
            byte[] tuned = read.ReadData.Select(b => (byte)~b).ToArray();
            string bin = Path.Combine(_folder, "tune.bin"), tune = Path.Combine(_folder, "tune.tr");
            File.WriteAllBytes(bin, tuned);
            tuner.CreateClientTuneFile(new FlashClientTune { VIN = Vin, OrigFlashReadData = read }, new List<string> { bin }, tune);

            _windows.Press = press;
            // CreateClientTuneFile was given tune, but the file handed on is tune plus "x", as in
            // FlashTests.
            client.TuneFile = tune + "x";
            await client.WriteECU();
            // The warning dialog appears in both rows; only the pressed button decides whether
            // memory and Status change.
            Assert.IsType<WarningViewModel>(_windows.Shown.Single());
            Assert.Equal(written ? tuned : _image, _ecu.Memory);
            Assert.Equal(written ? "Programming has been completed successfully, turn car off then on again before starting." : "", client.Status);
        }

        [Fact]
        public async Task StartReadWithoutCableShowsFlashError()
        {
            // Link is never called here, so Flash finds no cable, and the folder stays empty.
            ClientViewModel client = Client();
            await client.StartRead();
            Assert.Equal("Could not find interface cable", client.Status);
            Assert.Empty(Directory.GetFiles(_folder));
        }
    }
}
