using SQLite;

namespace RALNEVEX.DataModels.Models
{
    /// <summary>
    /// What every stored reading has: its key, when it was taken (as shown), the meter's serial
    /// number and whether the enterprise server has accepted it.
    /// </summary>
    public abstract class Reading
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string CaptureDateTime { get; set; }
        public string SerialNumber { get; set; }
        public bool IsUploaded { get; set; }
    }

    public class Omron : Reading
    {
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
        public int MeanArterialPressure { get; set; }
        public int PulseRate { get; set; }
        /// <summary>The meter's date was no real date, so CaptureDateTime is the phone's time.</summary>
        public bool ErroredDate { get; set; }
    }

    public class OneTouch : Reading
    {
        public int Glucose { get; set; }
    }

    public class ForaPremiumV10 : Reading
    {
        public int Glucose { get; set; }
    }

    public class ReliOnPremierBLU : Reading
    {
        public int Glucose { get; set; }
        public byte[] RawData { get; set; }
    }

    public class TrueMetrixAir : Reading
    {
        public int Glucose { get; set; }
        public byte[] RawData { get; set; }
    }

    public class IndieHealth51_1490 : Reading
    {
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
        public int PulseRate { get; set; }
        public int UserId { get; set; }
    }

    public class IndieHealth51_102 : Reading
    {
        public double Weight { get; set; }
        public bool isLBS { get; set; }
    }

    public class IndieHealthTS42B : Reading
    {
        /// <summary>Where on the body the temperature was taken (Bluetooth SIG temperature type).</summary>
        public enum MeasurementSource
        {
            Unknown = 0, Armpit = 1, Body = 2, Ear = 3, Finger = 4, GastroIntestinalTract = 5, Mouth = 6, Rectum = 7, Toe = 8, Tympanum = 9
        }

        public enum MeasurementUnit
        {
            Celsius = 0, Farenheight = 1
        }

        public double Value { get; set; }
        public MeasurementSource Source { get; set; }
        public MeasurementUnit Unit { get; set; }
    }

    public class ChoiceMMedMD300CI218 : Reading
    {
        public double SPo2 { get; set; }
        public int Pulse { get; set; }
    }

    public class OhCareLiteIGM_1003F : Reading
    {
    }

    /// <summary>A meter kind the user has paired, one row per kind.</summary>
    public class BLEPairedDevice
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string bleDeviceType { get; set; }
    }

    public class Settings
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        /// <summary>The enterprise server's address.</summary>
        public string SOEURL { get; set; }
    }
}
