using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace RALNEVEX.Tests
{
    public class VerioTests
    {
        const string RecordFirstPart = "02 02 18 00 04 06 2A 01 00 2A 01 F8 C3 D9 2D 70 00 00 00 00";

        static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        /// <summary>MainPageOriginal's helper, writing to a simulated OneTouch meter.</summary>
        static async Task<OneTouchBLE> Owner()
        {
            World.Fresh(World.Meter("OneTouch 3A4B"));
            var service = await World.Loaded[0].Gatt.GetPrimaryServiceAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
            return new OneTouchBLE(null) { commandWriter = await service.GetCharacteristicAsync(new Guid("af9df7a2-e595-11e3-96b4-0002a5d5c51b")) };
        }

        [Fact]
        public async Task ABadCrcGivesNothingAndIsNotAcknowledged()
        {
            var owner = await Owner();
            owner.waitingForData = true;
            await VerioHelper.parseMessage(Hex(RecordFirstPart), owner, "XFW2345DK");
            Assert.Null(await VerioHelper.parseMessage(Hex("41 0B 00 03 68 6B"), owner, "XFW2345DK"));

            Assert.True(owner.waitingForData);
            Assert.Equal(0, VerioHelper.last_received_record);
        }

        [Fact]
        public async Task AnAckClearsTheWaitAndOnceTheCountIsKnownOneRequestPerRecordIsQueued()
        {
            var owner = await Owner();
            owner.waitingForACK = true;
            await VerioHelper.parseMessage(new byte[] { 0x81 }, owner, "XFW2345DK");
            Assert.False(owner.waitingForACK);

            await VerioHelper.parseMessage(Hex("01 02 0A 00 04 06 2A 01 03 1C A1"), owner, "XFW2345DK");
            Assert.Equal(298, VerioHelper.highest_record_number);
            Assert.Empty(owner.actionQueue);

            await VerioHelper.parseMessage(Hex("01 02 0A 00 04 06 02 00 03 4A BD"), owner, "XFW2345DK");
            await VerioHelper.parseMessage(Hex("01 02 0A 00 04 06 02 00 03 4A BD"), owner, "XFW2345DK");
            Assert.Equal(2, VerioHelper.number_of_records);
            Assert.Equal(2, VerioHelper.last_request_record);
            Assert.Equal(new[] { "VerioHelper.getRecordCMD(0)", "VerioHelper.getRecordCMD(1)" }, owner.actionQueue.Select(a => a.description));
            Assert.All(owner.actionQueue, a => Assert.True(a.waitForACK && a.waitForData));
        }
    }

    /// <summary>MainPageOriginal's loops run for the life of the process, so this test runs last (World.LastCollection).</summary>
    public class MainPageOriginalTests
    {
        [Fact]
        public void MainPageOriginalListsBothMetersReadingsAndUploadsThem()
        {
            var omron = World.Meter("BLEsmart_00000116");
            var oneTouch = World.Meter("OneTouch 3A4B");
            omron["Paired"] = oneTouch["Paired"] = true;
            // The simulated meter's clock stands still, so a second session could date the same
            // records a minute later: the meter keeps the link.
            oneTouch["DisconnectAfterMs"] = 0;
            // A reading dated month 0 is dropped; the others still arrive.
            var dated = omron.SelectToken("Services[3].Characteristics[0].OnSubscribe[1]");
            var impossible = dated.DeepClone();
            impossible["Value"] = "1E 87 00 58 00 68 00 E8 07 00 11 14 05 00 48 00 01 00 00";
            dated.AddBeforeSelf(impossible);
            World.Fresh(omron, oneTouch);
            var state = World.Server(out WebApplication server);
            // The page uploads to the address it names; here that points at the server stand-in.
            string named = MainPageOriginal.SOEURL;
            MainPageOriginal.SOEURL = Security.SOEURL;
            try
            {
                using (server)
                {
                    var page = new MainPageOriginal();
                    World.Until(() => page.OmronValues.Count + page.OneTouchValues.Count > 0, 30);
                    World.Until(() => state.Readings.Count == 4, 40);

                    Assert.Equal(new[] { "Omron 128", "Omron 135", "OneTouch 112", "OneTouch 131" },
                        state.Readings.Select(r => r.kind + " " + (r.reading["Systolic"] ?? r.reading["Glucose"])).OrderBy(x => x));
                    World.Until(() => page.OmronValues.Count + page.OneTouchValues.Count == 0);
                    Assert.Empty(Dal.OmronStore.GetAllPendingUploads());
                }
            }
            finally
            {
                MainPageOriginal.SOEURL = named;
            }
        }
    }
}
