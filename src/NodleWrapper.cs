using System;
using System.Runtime.InteropServices;

namespace org.symefen.lumos.Kernel.DMX
{
  // ---------------------------------------------------------------------
  // The calls of the Nodle USB driver (native library usbdmx) that the plug-in makes.
  public static class NodleWrapper
  {
    private const string Driver = "usbdmx";

    /// <summary>
    /// With ByValArray and SizeConst 16, the struct is 16 bytes with no pointer; GetInterfaces
    /// fills Serial from a 16-character string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct TSerial
    {
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
      public char[] Serial;
    }

    /// <summary>
    /// The native side keeps only a function pointer, so the caller must keep each instance passed
    /// to it referenced while it is registered.
    /// </summary>
    public delegate void HeartbeatDelegate();

    public delegate void InputChangeBlockDelegate(byte block);

    // serials: 32 serials of 16 characters, the list ending at the first "0000000000000000"
    [DllImport(Driver)]
    public static extern bool GetAllConnectedInterfaces(byte[] serials);

    /// <summary>
    /// The result indexes the factory's model table.
    /// </summary>
    [DllImport(Driver)]
    public static extern EInterfaceType GetInterfaceType(ref TSerial serial);

    /// <summary>
    /// Raw pointers, so the marshaler neither copies nor pins anything; the memory behind them is
    /// the caller's.
    /// </summary>
    [DllImport(Driver)]
    public static extern bool OpenLink(ref TSerial serial, IntPtr dmxOut, IntPtr dmxIn);

    [DllImport(Driver)]
    public static extern bool CloseLink(ref TSerial serial);

    [DllImport(Driver)]
    public static extern bool SetInterfaceMode(ref TSerial serial, byte mode);

    // 0x106 is firmware 1.06
    [DllImport(Driver)]
    public static extern int GetDeviceVersion(ref TSerial serial);

    /// <summary>
    /// Every setting is passed by ref so the driver writes it into the caller's variables.
    /// </summary>
    [DllImport(Driver)]
    public static extern bool GetInterfaceConfig(ref TSerial serial, ref byte mode, ref ushort breakTime, ref ushort markTime, ref ushort interByteTime, ref ushort interFrameTime, ref ushort cruiseTime, ref ushort transmitTime);

    /// <summary>
    /// EntryPoint is needed because the managed name differs from the native export.
    /// </summary>
    [DllImport(Driver, EntryPoint = "SetInterfaceAdvTxConfig")]
    private static extern bool SetInterfaceAdvTxConfig16(ref TSerial serial, byte mask, ushort breakTime, ushort markTime, ushort interByteTime, ushort interFrameTime, ushort channelCount, ushort startByte);

    public static bool SetInterfaceAdvTxConfig(ref TSerial serial, byte mask, ushort breakTime, ushort markTime, ushort interByteTime, ushort interFrameTime, int channelCount, int startByte)
    {
      // The casts drop the high bits in an unchecked context: 513 stays 513, but 70000 becomes
      // 4464.
      return SetInterfaceAdvTxConfig16(ref serial, mask, breakTime, markTime, interByteTime, interFrameTime, (ushort)channelCount, (ushort)startByte);
    }

    [DllImport(Driver)]
    public static extern bool StoreInterfaceAdvTxConfig(ref TSerial serial);

    // universe: 512 channels
    [DllImport(Driver)]
    public static extern bool SendDmxUniverse(ref TSerial serial, byte[] universe);

    /// <summary>
    /// Registration is per serial, unlike the input block notification, which is registered once
    /// for all interfaces.
    /// </summary>
    [DllImport(Driver)]
    public static extern bool RegisterHeartbeatNotification(ref TSerial serial, HeartbeatDelegate heartbeat);

    [DllImport(Driver)]
    public static extern bool UnregisterHeartbeatNotification(ref TSerial serial);

    [DllImport(Driver)]
    public static extern bool RegisterInputChangeBlockNotification(InputChangeBlockDelegate inputChangeBlock);
  }
}
