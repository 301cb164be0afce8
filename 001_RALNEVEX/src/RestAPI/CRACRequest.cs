namespace RALNEVEX.RestAPI.CRACRequest
{
    /// <summary>What every uploaded reading carries.</summary>
    public abstract class ReadingRequest
    {
        public string CaptureDateTime { get; set; }
        public string SerialNumber { get; set; }
    }

    public class OmronRequest : ReadingRequest
    {
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
        public int PulseRate { get; set; }
        public bool ErroredDate { get; set; }
    }

    public class OneTouchRequest : ReadingRequest
    {
        public int Glucose { get; set; }
    }

    public class ForaPremiumV10Request : ReadingRequest
    {
        public int Glucose { get; set; }
    }

    public class ReliOnPremierBLURequest : ReadingRequest
    {
        public int Glucose { get; set; }
        public byte[] RawData { get; set; }
    }

    public class TrueMetrixAirRequest : ReadingRequest
    {
        public int Glucose { get; set; }
        public byte[] RawData { get; set; }
    }

    public class IndieHealth51_1490Request : ReadingRequest
    {
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
        public int PulseRate { get; set; }
        public int UserId { get; set; }
    }

    public class IndieHealth51_102Request : ReadingRequest
    {
        public double Weight { get; set; }
        public bool isLBS { get; set; }
    }

    public class IndieHealthTS42BRequest : ReadingRequest
    {
        public double Value { get; set; }
        public string Source { get; set; }
        public string Unit { get; set; }
    }

    public class ChoiceMMedMD300CI218Request : ReadingRequest
    {
        public double SPo2 { get; set; }
        public int Pulse { get; set; }
    }

    /// <summary>Registers a meter's serial number and asks whom it is assigned to.</summary>
    public class DeviceRequest
    {
        public string SerialNumber { get; set; }
    }

    /// <summary>Assigns a meter to a patient; PatientId -1 un-assigns it.</summary>
    public class AssignDeviceRequest
    {
        public string SerialNumber { get; set; }
        public int PatientId { get; set; }
    }

    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
