// Calls the library as a test station would, for the serial given on the command line.
using MesInterfacelib;
using System;

string sn = args.Length > 0 ? args[0] : "DEMO0001";
Interfacelib lib = new Interfacelib();

int code = lib.CheckSnRoute(sn, out string msg);
Console.WriteLine($"CheckSnRoute: {code} {msg}");
code = lib.CheckSnRouteNA(sn, out string route, out msg);
Console.WriteLine($"CheckSnRouteNA: {code} {msg} {route}");
code = lib.GetKeyPartsInfo(sn, out string keyParts, out msg);
Console.WriteLine($"GetKeyPartsInfo: {code} {msg} {keyParts}");
