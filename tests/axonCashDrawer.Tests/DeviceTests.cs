/*
 * Runs OpenDrawer, ReadDrawer and StartCheckStatus against a CashDrawerDevice, which links a
 * pseudo-terminal as COM5 in the working folder, where the library looks for its default port 5.
 * Each test builds its own device with using, and disposing it removes the link. The device parses
 * bytes on its own reader thread, so AttendiKick polls LastKick for up to two seconds instead of
 * reading it once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace axonCashDrawer.Tests
{
    // Jobs 1-3 through the stand-in drawer, linked as COM5 in the working folder (the default COMPortNum 5).
    public class DeviceTests
    {
        private static bool AttendiKick(CashDrawerDevice.CashDrawerDevice dispositivo, params byte[] kick)
        {
            // The null check covers the time before any kick arrives, and SequenceEqual compares
            // all five bytes ESC p m t1 t2.
            return SpinWait.SpinUntil(() => dispositivo.LastKick != null && dispositivo.LastKick.SequenceEqual(kick), 2000);
        }

        [Fact]
        public void OpenDrawerSendsTheKick()
        {
            using CashDrawerDevice.CashDrawerDevice dispositivo = new CashDrawerDevice.CashDrawerDevice();
            axonCashDrawer drawer = new axonCashDrawer();
            drawer.DrawerNumber = 1;
            drawer.DrawerPulseT1 = 60;
            drawer.DrawerPulseT2 = 120;
            Assert.True(drawer.OpenDrawer());
            // In-range values are sent as given: drawer 1 becomes m=1, and the pulse times 60 and
            // 120 pass through unchanged.
            Assert.True(AttendiKick(dispositivo, 27, 112, 1, 60, 120));

            drawer.DrawerNumber = 7;
            drawer.DrawerPulseT1 = 0;
            drawer.DrawerPulseT2 = 0;
            Assert.True(drawer.OpenDrawer());
            // Out-of-range values are expected to fall back: drawer 7 is sent as m=0, and pulse
            // times of 0 as 50 and 100.
            Assert.True(AttendiKick(dispositivo, 27, 112, 0, 50, 100));

            drawer.DrawerPulseT1 = 300;
            // A T1 of 300 makes OpenDrawer fail with the description below.
            Assert.False(drawer.OpenDrawer());
            Assert.Equal("Errore nell'apertura del Drawer!", drawer.ErroreDescription);
        }

        [Fact]
        public void ReadDrawerReadsTheState()
        {
            using CashDrawerDevice.CashDrawerDevice dispositivo = new CashDrawerDevice.CashDrawerDevice();
            axonCashDrawer drawer = new axonCashDrawer();
            Assert.True(drawer.ReadDrawer());
            // Before any kick the device answers GS r 2 with 0x01, which the library reports as
            // CHIUSO.
            Assert.Equal("CHIUSO", drawer.Stato_Drawer_Info);

            drawer.OpenDrawer();
            Assert.True(drawer.ReadDrawer());
            // After a kick the device reports open for its default 3000 ms, so an immediate read
            // sees APERTO.
            Assert.Equal("APERTO", drawer.Stato_Drawer_Info);
        }

        [Fact]
        public void ReadDrawerFailsWhenNothingAnswers()
        {
            // Any earlier COM5 link is replaced by one to /dev/ptmx, so the port opens but the
            // status request never gets a reply.
            File.Delete("COM5");
            // Each open of /dev/ptmx makes a new pseudo-terminal that nobody reads.
            File.CreateSymbolicLink("COM5", "/dev/ptmx");
            try
            {
                axonCashDrawer drawer = new axonCashDrawer();
                Assert.False(drawer.ReadDrawer());
                Assert.Equal("Errore nella lettura dello stato del Drawer!", drawer.ErroreDescription);
                // A failed read leaves Stato_Drawer_Info empty.
                Assert.Equal(string.Empty, drawer.Stato_Drawer_Info);
            }
            finally
            {
                // The link is removed in finally, so it does not outlive the test even when an
                // assert fails.
                File.Delete("COM5");
            }
        }

        [Fact]
        public void CheckStatusRaisesStatusChanged()
        {
            using CashDrawerDevice.CashDrawerDevice dispositivo = new CashDrawerDevice.CashDrawerDevice("COM5", 1500);
            // The device closes 1500 ms after the kick, so the poller should report APERTO and
            // then CHIUSO well within the ten-second wait.
            axonCashDrawer drawer = new axonCashDrawer();
            ConcurrentQueue<string> stati = new ConcurrentQueue<string>();
            drawer.StatusChanged += (sender, e) => stati.Enqueue(drawer.Stato_Drawer_Info);
            Assert.True(drawer.OpenDrawer());
            Assert.True(drawer.StartCheckStatus());

            Assert.True(SpinWait.SpinUntil(() => stati.Count >= 2, 10000));
            Assert.Equal(new[] { "APERTO", "CHIUSO" }, stati.Take(2));

            // Calls from this thread, for three polls of the worker on the same port.
            DateTime fine = DateTime.Now.AddSeconds(3);
            while (DateTime.Now < fine)
            {
                // ErroreDescription is the assert message, so a failure shows why the read or open
                // failed while the worker shares the port.
                Assert.True(drawer.ReadDrawer(), drawer.ErroreDescription);
                Assert.True(drawer.OpenDrawer(), drawer.ErroreDescription);
            }

            // A restart while the stopped worker is still in its poll: the new one goes on alone.
            Assert.True(drawer.StopCheckStatus());
            Assert.True(drawer.StartCheckStatus());
            int riavvio = stati.Count;
            // Skipping the first riavvio entries means only states queued after the restart count.
            Assert.True(SpinWait.SpinUntil(() => stati.Skip(riavvio).Contains("CHIUSO"), 10000));
            Assert.True(drawer.StopCheckStatus());
        }
    }
}
