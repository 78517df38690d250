/*
 * Checks the library when its port cannot be opened. Every drawer comes from NuovoDrawer on COM
 * 99, and its log goes into a temporary folder that xUnit's per-test instance creates and Dispose
 * deletes. The tests cover the error text and which lines each debug mode writes. They also check
 * that StartCheckStatus waits after a failed read, and what DeleteLOG and MoveLOG return.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The library opens its port and writes its log in the working folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace axonCashDrawer.Tests
{
    public class axonCashDrawerTests : IDisposable
    {
        private readonly string cartella = Directory.CreateTempSubdirectory("axonTest").FullName;

        public void Dispose()
        {
            Directory.Delete(cartella, true);
        }

        private axonCashDrawer NuovoDrawer(axonCashDrawer.RawDebugActiveType debug)
        {
            axonCashDrawer drawer = new axonCashDrawer();
            // No test creates port 99, so every open attempt fails.
            drawer.COMPortNum = 99;
            drawer.RawDebugActive = debug;
            drawer.RawDebugFile = Path.Combine(cartella, "log.txt");
            return drawer;
        }

        [Fact]
        public void MissingPortFailsOpenAndRead()
        {
            axonCashDrawer drawer = NuovoDrawer(axonCashDrawer.RawDebugActiveType.RawDebug_Off);

            Assert.False(drawer.ReadDrawer());
            // Read and open both fail at the same step, and the text names the port number.
            Assert.Equal("Apertura porta COM 99 non riuscita!", drawer.ErroreDescription);
            Assert.False(drawer.OpenDrawer());
            Assert.Equal("Apertura porta COM 99 non riuscita!", drawer.ErroreDescription);
        }

        [Theory]
        [InlineData(axonCashDrawer.RawDebugActiveType.RawDebug_Off)]
        [InlineData(axonCashDrawer.RawDebugActiveType.RawDebugCompact)]
        [InlineData(axonCashDrawer.RawDebugActiveType.RawDebugVerbose)]
        public void DebugLogFollowsItsMode(axonCashDrawer.RawDebugActiveType debug)
        {
            axonCashDrawer drawer = NuovoDrawer(debug);
            drawer.ReadDrawer();
            // Two reads make two open attempts, which the assertions below count.
            drawer.ReadDrawer();

            if (debug == axonCashDrawer.RawDebugActiveType.RawDebug_Off)
            {
                // With logging off, the file is never created.
                Assert.False(File.Exists(drawer.RawDebugFile));
                return;
            }
            // Lines starting with = are skipped. Every other line must begin with a date, then a
            // time with dots between hours, minutes, seconds and milliseconds, then " - ".
            string[] righe = File.ReadAllLines(drawer.RawDebugFile).Where(r => !r.StartsWith("=")).ToArray();
            Assert.All(righe, r => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d\.\d\d\.\d\d\.\d{3} - ", r));
            Assert.Equal(2, righe.Count(r => r.Contains("tentativo di apertura")));
            // Only verbose mode writes the error line tagged LeggiStatoDrawer.
            Assert.Equal(debug == axonCashDrawer.RawDebugActiveType.RawDebugVerbose,
                righe.Any(r => r.EndsWith("LeggiStatoDrawer - Apertura porta COM 99 non riuscita!")));
            // Compact mode writes nothing but the two attempt lines.
            if (debug == axonCashDrawer.RawDebugActiveType.RawDebugCompact)
                Assert.Equal(2, righe.Length);
        }

        [Fact]
        public void CheckStatusWaitsAfterAFailedRead()
        {
            axonCashDrawer drawer = NuovoDrawer(axonCashDrawer.RawDebugActiveType.RawDebugCompact);
            Assert.True(drawer.StartCheckStatus());
            Thread.Sleep(1500);
            Assert.True(drawer.StopCheckStatus());

            // One or two attempts in 1500 ms means the poller pauses after a failed read instead
            // of retrying at once.
            Assert.InRange(File.ReadAllLines(drawer.RawDebugFile).Count(r => r.Contains("tentativo di apertura")), 1, 2);
        }

        [Fact]
        public void DeleteLOGRemovesTheLog()
        {
            axonCashDrawer drawer = NuovoDrawer(axonCashDrawer.RawDebugActiveType.RawDebugVerbose);
            drawer.ReadDrawer();

            // The first call deletes the file and returns true. With no file left, the second
            // returns false.
            Assert.True(drawer.DeleteLOG());
            Assert.False(File.Exists(drawer.RawDebugFile));
            Assert.False(drawer.DeleteLOG());
        }

        [Fact]
        public void MoveLOGNeedsAnExistingFolder()
        {
            axonCashDrawer drawer = NuovoDrawer(axonCashDrawer.RawDebugActiveType.RawDebugVerbose);
            drawer.ReadDrawer();
            string testo = File.ReadAllText(drawer.RawDebugFile);

            // A target inside a folder that does not exist makes MoveLOG return false and leaves
            // the log in place.
            Assert.False(drawer.MoveLOG(Path.Combine(cartella, "manca", "log.old.txt")));
            Assert.True(File.Exists(drawer.RawDebugFile));

            string nuovo = Path.Combine(cartella, "log.old.txt");
            Assert.True(drawer.MoveLOG(nuovo));
            Assert.False(File.Exists(drawer.RawDebugFile));
            // The moved file keeps the log's text unchanged.
            Assert.Equal(testo, File.ReadAllText(nuovo));
        }
    }
}
