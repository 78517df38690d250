// STAND-IN, not the real device: a plain stand-in for a cash drawer hung on an ESC/POS receipt printer.
// It makes a pseudo-terminal and links its slave side under a name in the working folder (default COM5),
// where the library's COMPortNum 5 looks. ESC 'p' m t1 t2 opens the drawer, which closes again a set time
// later; GS 'r' 2 is answered with 0x00 while open and 0x01 while closed. Other bytes are ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace CashDrawerDevice
{
    public sealed class CashDrawerDevice : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);

        private readonly string nome;
        private readonly TimeSpan chiusuraDopo;
        private readonly Action<string> comando;
        private readonly FileStream master;
        private readonly int slave;
        private DateTime apertoFino = DateTime.MinValue;

        /// <summary>The last ESC 'p' m t1 t2 received, or null.</summary>
        public byte[] LastKick { get; private set; }

        public CashDrawerDevice(string name = "COM5", int closeAfterMs = 3000, Action<string> onCommand = null)
        {
            nome = name;
            chiusuraDopo = TimeSpan.FromMilliseconds(closeAfterMs);
            comando = onCommand;
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("posix_openpt failed: errno " + Marshal.GetLastPInvokeError());
            master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 0);
            string percorso = Marshal.PtrToStringAnsi(ptsname(fd));
            // Held open here, so reads on the master go on while the library has closed the port.
            slave = open(percorso, O_RDWR | O_NOCTTY);
            File.Delete(nome);
            File.CreateSymbolicLink(nome, percorso);
            new Thread(Leggi) { IsBackground = true }.Start();
        }

        private void Leggi()
        {
            List<byte> dati = new List<byte>();
            byte[] buffer = new byte[256];
            try
            {
                int n;
                while ((n = master.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                        dati.Add(buffer[i]);
                    while (dati.Count > 0)
                    {
                        if (dati[0] == 27 && (dati.Count < 2 || dati[1] == 112))
                        {
                            if (dati.Count < 5)
                                break;
                            LastKick = dati.GetRange(0, 5).ToArray();
                            apertoFino = DateTime.Now + chiusuraDopo;
                            comando?.Invoke("ESC p " + string.Join(" ", dati.GetRange(2, 3)) + ": cassetto aperto");
                            dati.RemoveRange(0, 5);
                        }
                        else if (dati[0] == 29 && (dati.Count < 2 || dati[1] == 114) && (dati.Count < 3 || dati[2] == 2))
                        {
                            if (dati.Count < 3)
                                break;
                            bool aperto = DateTime.Now < apertoFino;
                            master.Write(new[] { aperto ? (byte)0 : (byte)1 }, 0, 1);
                            comando?.Invoke("GS r 2: " + (aperto ? "APERTO" : "CHIUSO"));
                            dati.RemoveRange(0, 3);
                        }
                        else
                            dati.RemoveAt(0);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The line is gone: the device was disposed.
            }
        }

        public void Dispose()
        {
            File.Delete(nome);
            close(slave);
            master.Dispose();
        }

        public static void Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "COM5";
            int closeAfterMs = args.Length > 1 ? int.Parse(args[1]) : 3000;
            using (new CashDrawerDevice(name, closeAfterMs, Console.WriteLine))
            {
                Console.WriteLine("Cassetto su " + name + ", si chiude " + closeAfterMs + " ms dopo l'apertura. Invio per uscire.");
                Console.ReadLine();
            }
        }
    }
}
