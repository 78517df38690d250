/*
 * Drives one axonCashDrawer on the COM port given as the first argument, or port 5 if there is
 * none. It clears the log and turns on verbose logging, then reads the state and sends an open,
 * reporting the error text when either fails. It then prints each StatusChanged until Enter stops
 * the polling, and moves the log to AxonDebug.old.txt.
 */
using System;
using System.IO;

axonCashDrawer.axonCashDrawer drawer = new axonCashDrawer.axonCashDrawer();
drawer.COMPortNum = args.Length > 0 ? int.Parse(args[0]) : 5;
drawer.RawDebugFile = "AxonDebug.txt";
drawer.DeleteLOG();
drawer.RawDebugActive = axonCashDrawer.axonCashDrawer.RawDebugActiveType.RawDebugVerbose;

if (drawer.ReadDrawer())
    Console.WriteLine("Stato del cassetto: " + drawer.Stato_Drawer_Info);
else
    Console.WriteLine(drawer.ErroreDescription);

if (drawer.OpenDrawer())
    Console.WriteLine("Comando di apertura inviato");
else
    Console.WriteLine(drawer.ErroreDescription);

// The handler is attached before StartCheckStatus, so every change the poller reports is printed.
drawer.StatusChanged += (sender, e) => Console.WriteLine("Cambio stato: " + drawer.Stato_Drawer_Info);
drawer.StartCheckStatus();
Console.WriteLine("Invio per terminare");
Console.ReadLine();
drawer.StopCheckStatus();

string fileLog = Path.GetFullPath("AxonDebug.old.txt");
if (drawer.MoveLOG(fileLog))
    Console.WriteLine("Log spostato in " + fileLog);
