using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using InTheHand.Bluetooth;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALNEVEX.Tests
{
    /// <summary>Each test starts with a fresh phone: an empty documents folder and the app's shared parts made anew.</summary>
    static class World
    {
        public static string Fresh(string devicesJson = null)
        {
            string documents = Directory.CreateTempSubdirectory("ralnevex").FullName;
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
            foreach (string field in new[] { "_dal", "_devices", "_security", "_listener", "_cRACMethods" })
                typeof(RALNEVEX).GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, null);
            string devices = Path.Combine(documents, "devices.json");
            File.WriteAllText(devices, devicesJson ?? "{\"Meters\": []}");
            Bluetooth.Load(devices);
            Bluetooth.IsAvailable = true;
            return documents;
        }

        /// <summary>Waits until the condition holds (the app works on background tasks).</summary>
        public static void Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }
    }
}
