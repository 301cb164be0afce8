using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InTheHand.Bluetooth;

namespace RALNEVEX
{
    /// <summary>
    /// The OneTouch Verio Flex's binary protocol: packets
    /// STX len-lo len-hi 04 message ETX crc-lo crc-hi, split into notifications of at most 20
    /// bytes behind a header byte, acknowledged with 0x81. Its owner (OneTouchBLE or
    /// OneTouchVerioFlex.Device) has commandWriter, waitingForACK, waitingForData and AddToQueue.
    /// </summary>
    public static class VerioHelper
    {
        public class GlucoseReadingRx
        {
            public int mgdl { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
        }

        public static int last_request_record = 0;
        public static int last_received_record = 0;
        public static int highest_record_number = -1;
        public static int number_of_records = -1;

        private const byte STX = 0x02, ETX = 0x03, PREFIX = 0x04, SUCCESS = 0x06, ACK = 0x81;
        private static readonly DateTime meterEpoch = new DateTime(2000, 1, 1);

        /// <summary>Phone time less meter time, from the last clock reply.</summary>
        private static TimeSpan clockOffset = TimeSpan.Zero;
        private static List<byte> packet;
        private static int packetParts, packetPartsReceived;

        public static byte[] getAckCMD() => new byte[] { ACK };
        public static byte[] getTimeCMD() => Command(0x20, 0x02);
        public static byte[] getTcounterCMD() => Command(0x0A, 0x02, 0x06);
        public static byte[] getRcounterCMD() => Command(0x27, 0x00);
        /// <summary>Record n, 0 being the newest.</summary>
        public static byte[] getRecordCMD(int n) => Command(0x31, 0x02, (byte)n, (byte)(n >> 8), 0x00);

        /// <summary>A command packet in one write, behind the header 0x01.</summary>
        private static byte[] Command(params byte[] message)
        {
            var p = new List<byte> { STX, 0, 0, PREFIX };
            p.AddRange(message);
            p.Add(ETX);
            int length = p.Count + 2;
            p[1] = (byte)length;
            p[2] = (byte)(length >> 8);
            ushort crc = Crc(p);
            p.Add((byte)crc);
            p.Add((byte)(crc >> 8));
            p.Insert(0, 0x01);
            return p.ToArray();
        }

        /// <summary>CRC-16-CCITT (polynomial 0x1021) seeded with 0xFFFF.</summary>
        public static ushort Crc(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 0x8000) != 0 ? (crc << 1) ^ 0x1021 : crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// Takes one notification. An ACK clears the owner's waitingForACK; a data notification is
        /// gathered until its packet is whole. A whole packet with a good CRC is acknowledged and
        /// read: the clock, the counters (which queue one request per record) or a record, which is
        /// returned. Anything else gives null.
        /// </summary>
        public static async Task<GlucoseReadingRx> parseMessage(byte[] value, dynamic owner, string serialNumber)
        {
            if (value == null || value.Length == 0)
                return null;
            byte header = value[0];
            if (value.Length == 1 && header == ACK)
            {
                owner.waitingForACK = false;
                return null;
            }
            if (header >= 0x01 && header <= 0x0F)
            {
                packet = value.Skip(1).ToList();
                packetParts = header;
                packetPartsReceived = 1;
            }
            else if (packet != null && header == 0x40 + packetPartsReceived)
            {
                packet.AddRange(value.Skip(1));
                packetPartsReceived++;
            }
            else
            {
                return null;
            }
            if (packetPartsReceived < packetParts)
                return null;

            byte[] p = packet.ToArray();
            packet = null;
            if (p.Length < 8 || p[0] != STX || p[1] + (p[2] << 8) != p.Length || p[p.Length - 3] != ETX
                || Crc(p.Take(p.Length - 2)) != p[p.Length - 2] + (p[p.Length - 1] << 8))
                return null;

            GattCharacteristic writer = owner.commandWriter;
            await writer.WriteValueWithResponseAsync(getAckCMD());
            owner.waitingForData = false;

            if (p[4] != SUCCESS)
                return null;
            return Read(p.Skip(5).Take(p.Length - 8).ToArray(), owner, serialNumber);
        }

        private static GlucoseReadingRx Read(byte[] reply, dynamic owner, string serialNumber)
        {
            switch (reply.Length)
            {
                case 4:
                    clockOffset = DateTime.Now - meterEpoch.AddSeconds(BitConverter.ToUInt32(reply, 0));
                    return null;
                case 2:
                    int counter = BitConverter.ToUInt16(reply, 0);
                    if (highest_record_number < 0)
                    {
                        highest_record_number = counter;
                        return null;
                    }
                    number_of_records = counter;
                    for (; last_request_record < number_of_records; last_request_record++)
                    {
                        byte[] request = getRecordCMD(last_request_record);
                        owner.AddToQueue((Func<Task>)(async () =>
                        {
                            GattCharacteristic w = owner.commandWriter;
                            await w.WriteValueWithResponseAsync(request);
                        }), "VerioHelper.getRecordCMD(" + last_request_record + ")", true, true);
                    }
                    return null;
                case 16:
                    last_received_record++;
                    DateTime taken = meterEpoch.AddSeconds(BitConverter.ToUInt32(reply, 5)) + clockOffset;
                    return new GlucoseReadingRx
                    {
                        mgdl = BitConverter.ToUInt16(reply, 9),
                        CaptureDateTime = taken.ToString(MainPageOriginal.DateTimeDisplayFormat),
                        SerialNumber = serialNumber
                    };
                default:
                    return null;
            }
        }
    }
}
