// A plain stand-in for the host's licence registration: writes into Mono's registry the HKLM values that the
// program reads (under $MONO_REGISTRY_PATH when it is set), for the stand-in host's version 2024.00.
// Usage: csharp stubs/register.csx -- <ActiveCode> <AUTHCODE> <LOCKCODE> <EXPIRYDATE as yyyyMMdd>
using Microsoft.Win32;

var cwls = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CaseWare\Working Papers\2024.00\CWLS");
cwls.SetValue("ActiveCode", Args[0]);
var registration = cwls.CreateSubKey(@"REGISTRATIONS\" + Args[0]);
registration.SetValue("AUTHCODE", Args[1]);
registration.SetValue("LOCKCODE", Args[2]);
registration.SetValue("EXPIRYDATE", Args[3]);
registration.Close();
cwls.Close();
