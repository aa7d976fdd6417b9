// Does the Lumos kernel's part for the plug-in, and no more: for each Nodle interface listed, initializes and
// enables it, applies the arguments in order (CH=VALUE sets a channel of the universe sent, NAME=VALUE a
// parameter), sends the universe and reads it back, then disables and disposes it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DMXLIB;
using org.symefen.lumos.Kernel.DMX;

// Creating the factory registers the driver's input-change callback, before any interface is
// listed.
var factory = new NodleUsbInterfaceFactory();
foreach (var metadata in factory.GetInterfaces())
{
  Console.WriteLine("{0} {1}", metadata.ModelID, metadata.SerialNr);
  var iface = factory.CreateInterface(metadata);
  iface.initialize();
  Console.WriteLine("Options {0}, SendMode {1}, HeartbeatMsInterval {2}", iface.Options, iface.SendMode, iface.HeartbeatMsInterval);
  int heartbeats = 0;
  iface.DMXInChanged += (port, address, value) => Console.WriteLine("  DMX in: channel {0} = {1}", address + 1, value);
  // Interlocked keeps each increment atomic if heartbeats arrive on another thread than this loop.
  iface.Heartbeat += () => Interlocked.Increment(ref heartbeats);
  iface.Enabled = true;
  PrintParameters(iface);

  var universe = new byte[512];
  var channels = new List<int>();
  foreach (var arg in args)
  {
    // At most two parts, so a value may itself contain '='.
    var parts = arg.Split('=', 2);
    if (int.TryParse(parts[0], out int channel))
    {
      // CH counts from 1, so channel 1 is universe[0]. CH must lie in 1 to 512 and VALUE in 0 to
      // 255, and this branch is outside the try.
      universe[channel - 1] = byte.Parse(parts[1]);
      channels.Add(channel);
      continue;
    }
    try
    {
      // Single throws when no parameter, or more than one, has the name, and the catch reports
      // that as refused.
      var value = Convert.ChangeType(parts[1], iface.Parameters.Single(p => p.Name == parts[0]).Type);
      // SetParameter runs only when TestParameter has accepted the value.
      bool set = iface.TestParameter(parts[0], value) && iface.SetParameter(parts[0], value);
      Console.WriteLine("{0}: {1}", arg, set ? "set" : "refused");
    }
    catch (Exception e)
    {
      Console.WriteLine("{0}: refused, {1}", arg, e.Message);
    }
  }

  iface.SendDMX(0, 0, universe);
  // Gives the driver a second to send the universe and read it back.
  Thread.Sleep(1000);
  foreach (var channel in channels)
  {
    Console.WriteLine("GetDMX channel {0} = {1}", channel, iface.GetDMX(0, channel - 1));
  }
  Console.WriteLine("Heartbeats: {0}", heartbeats);
  PrintParameters(iface);
  iface.Enabled = false;
  iface.Dispose();
}

static void PrintParameters(AbstractDMXInterface iface)
{
  foreach (var parameter in iface.Parameters)
  {
    Console.WriteLine("  {0} = {1}", parameter.Name, iface.GetParameter(parameter.Name));
  }
}
