using System.Threading.Tasks;

namespace RALNEVEX.BLEDevices
{
    /// <summary>
    /// The status line of a meter or page: its text, and whether it blinks. While ShouldBlink is
    /// set the opacity alternates between 1 and 0 every 700 ms; otherwise it stays 1.
    /// </summary>
    public class StatusHandler : ObservableObject
    {
        private string status;
        private bool shouldBlink;
        private double statusOpacity = 1;
        private bool disposed;

        public StatusHandler()
        {
            Task.Run(Blink);
        }

        public string Status
        {
            get { return status; }
            set
            {
                status = value;
                RaisePropertyChangedEvent(nameof(Status));
            }
        }

        public bool ShouldBlink
        {
            get { return shouldBlink; }
            set
            {
                shouldBlink = value;
                RaisePropertyChangedEvent(nameof(ShouldBlink));
            }
        }

        public double StatusOpacity
        {
            get { return statusOpacity; }
            private set
            {
                statusOpacity = value;
                RaisePropertyChangedEvent(nameof(StatusOpacity));
            }
        }

        private async Task Blink()
        {
            while (!disposed)
            {
                await Task.Delay(700);
                double next = ShouldBlink && StatusOpacity == 1 ? 0 : 1;
                if (next != StatusOpacity && !disposed)
                    StatusOpacity = next;
            }
        }

        /// <summary>Ends the blinking.</summary>
        public void Dispose()
        {
            disposed = true;
        }

        /// <summary>The status texts the meters and pages show.</summary>
        public class Strings
        {
            public string Value { get; }

            private Strings(string value)
            {
                Value = value;
            }

            public static readonly Strings Searching = new Strings("Waiting/Searching");
            public static readonly Strings CheckingBluetooth = new Strings("Checking bluetooth availability");
            public static readonly Strings Initializing = new Strings("Initializing...");
            public static readonly Strings Connected = new Strings("Connected");
            public static readonly Strings Disconnected = new Strings("Disconnected");
            public static readonly Strings ClickToPair = new Strings("Tap Pair Device to pair this meter");
            public static readonly Strings Pairing = new Strings("Pairing...");
            public static readonly Strings PairSuccess = new Strings("Paired successfully");
            public static readonly Strings WrongDeviceSelected = new Strings("Wrong device selected!");
            public static readonly Strings SomethingWrong = new Strings("Something went wrong, please try again");
            public static readonly Strings NoPairedDevices = new Strings("No paired devices. Open the menu to pair a device.");
        }
    }
}
