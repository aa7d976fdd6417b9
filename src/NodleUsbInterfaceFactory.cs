/*
 * Asks the native driver for the connected Nodle interfaces, turns its fixed serial buffer into
 * metadata, and builds NodleUsbInterface objects that get the factory itself as a constructor
 * argument. The constructor registers one driver callback for input block changes, and each
 * callback is raised again as the NodleInputChangeBlock event. GetInterfaces is lazy: the driver
 * is queried only when enumeration starts, and again on every new enumeration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DMXLIB;

namespace org.symefen.lumos.Kernel.DMX
{
  // ---------------------------------------------------------------------
  // The plug-in's start: lists the connected Nodle interfaces, creates them,
  // and hands the driver's input block changes on to them.
  public class NodleUsbInterfaceFactory
  {
    /// <summary>
    /// Indexed by the driver's interface type cast to int; because index 0 is null, a type of 0 is
    /// left out of the listing.
    /// </summary>
    private static readonly string[] ModelIDs = new string[] { null, "Nodle U1", "Nodle U2", "Nodle R4S" };
    private const string NoSerial = "0000000000000000";

    public event EventHandler<NodleUsbEventArgs> NodleInputChangeBlock;

    /// <summary>
    /// Kept in a field so the delegate stays referenced as long as the factory; the driver holds
    /// only an unmanaged pointer to it, and a collected delegate would break later callbacks.
    /// </summary>
    private readonly NodleWrapper.InputChangeBlockDelegate _inputChangeBlockDelegate;

    public NodleUsbInterfaceFactory()
    {
      _inputChangeBlockDelegate = InputChangeBlock;
      NodleWrapper.RegisterInputChangeBlockNotification(_inputChangeBlockDelegate);
    }

    private void InputChangeBlock(byte block)
    {
      // With no subscribers the block number is dropped.
      NodleInputChangeBlock?.Invoke(this, new NodleUsbEventArgs(block));
    }

    public IEnumerable<DMXInterfaceMetadata> GetInterfaces()
    {
      // 32 slots of 16 ASCII bytes, 512 bytes in all.
      var serials = new byte[32 * 16];
      NodleWrapper.GetAllConnectedInterfaces(serials);

      for (int i = 0; i < 32; i++)
      {
        // Slot i spans bytes i*16 to i*16+15, so slot 2 starts at byte 32.
        var serialNr = Encoding.ASCII.GetString(serials, i * 16, 16);
        if (serialNr == NoSerial)
        {
          // Slots after the first all-zero serial are never read; with all 32 filled, the loop
          // simply ends.
          yield break;
        }

        var serial = new NodleWrapper.TSerial { Serial = serialNr.ToCharArray() };
        var modelID = ModelIDs[(int)NodleWrapper.GetInterfaceType(ref serial)];
        if (modelID != null)
        {
          yield return new DMXInterfaceMetadata(modelID, serialNr);
        }
      }
    }

    public NodleUsbInterface CreateInterface(DMXInterfaceMetadata metadata)
    {
      return new NodleUsbInterface(metadata, this);
    }
  }
}
