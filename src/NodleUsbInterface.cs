/*
 * Drives a USB DMX interface through the NodleWrapper native calls, exposing one 512-channel
 * universe on port 0 to the AbstractDMXInterface base. Output goes into an unmanaged 512-byte
 * buffer handed to OpenLink, or, when FIFO mode is chosen, out as whole universes through
 * SendDmxUniverse. Input lands in a second unmanaged buffer; the parent factory's
 * NodleInputChangeBlock event names a 32-byte block, which is compared against a managed shadow
 * copy to raise per-channel change events. initialize sets the FIFO and heartbeat flags that
 * OnEnable reads, from the model ID and firmware version, and zeroes all buffers. Timing
 * parameters are read from the device on first request and written back through
 * SendInterfaceAdvConfig.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using DMXLIB;


namespace org.symefen.lumos.Kernel.DMX
{
  // ---------------------------------------------------------------------
  public class NodleUsbInterface : AbstractDMXInterface
  {

    public static readonly string PInterfaceMode = I18N.T._("Set Interface Mode");
    /// <summary>
    /// The array index is the mode byte sent to the device, and each label's leading digit matches
    /// its index, so interfacemode indexes this array directly.
    /// </summary>
    private static readonly string[] PInterfaceModes = new string[] {
      "0 - Standby",
      "1 - DMX In -> DMX Out",
      "2 - PC Out -> DMX Out",
      "3 - DMX In + PC Out -> DMX Out",
      "4 - DMX In -> PC In",
      "5 - DMX In -> DMX Out & DMX In -> PC In",
      "6 - PC Out -> DMX Out & DMX In -> PC In",
      "7 - DMX In + PC Out -> DMX Out & DMX In -> PC In"
    };

    public static readonly string PVersion = I18N.T._("Version");
    public static readonly string PBreaktime = I18N.T._("Set Breaktime");
    public static readonly string PMarktime = I18N.T._("Set Marktime");
    public static readonly string PInterbytetime = I18N.T._("Set Interbytetime");
    public static readonly string PInterframetime = I18N.T._("Set Interframetime");
    public static readonly string PStoreEEPROM = I18N.T._("Store configuration permanently");

    private readonly NodleUsbInterfaceFactory parent;
    /// <summary>
    /// Holds the 16-character serial set in the constructor; every wrapper call passes it by ref to
    /// pick the device.
    /// </summary>
    private NodleWrapper.TSerial serial = new NodleWrapper.TSerial();
    private bool _useFifoMode = false;
    private bool _useHeartbeat = false;
    public const string PLUGIN_VERSION = "1.1.0.0";

    /// <summary>
    /// Lower bounds enforced by TestParameterInternal, and fallbacks used whenever the matching
    /// nullable field is still null.
    /// </summary>
    private const ushort MIN_BREAKTIME = 22;
    private const ushort MIN_MARKTIME = 7;
    private const ushort MIN_INTERBYTETIME = 0;
    private const ushort MIN_INTERFRAMETIME = 10;
    private int interfacemode;
    /// <summary>
    /// Null means the value has not yet been read from the device; getConfig fills all four at
    /// once.
    /// </summary>
    private ushort? breaktime;
    private ushort? marktime;
    private ushort? interbytetime;
    private ushort? interframetime;

    /// <summary>
    /// Keeping the delegate in a field holds a reference for the object's lifetime, so the instance
    /// passed to native code through RegisterHeartbeatNotification is not garbage-collected while
    /// registered.
    /// </summary>
    private readonly NodleWrapper.HeartbeatDelegate _heartbeatDelegate;

    private readonly IntPtr BufferOut;
    /// <summary>
    /// Shadow of the last input values delivered as change events; GetDMXInternal answers from
    /// here, not from unmanaged memory.
    /// </summary>
    private readonly byte[] BufferInManaged;
    private readonly IntPtr BufferIn;

    public NodleUsbInterface(DMXInterfaceMetadata metadata, NodleUsbInterfaceFactory parent)
      : base(metadata, modeFader: false)
    {

      // All three recognised model IDs start in mode 6; any other ID leaves the field at 0, the
      // standby entry.
      if (metadata.ModelID.Equals("Nodle U1")){
        interfacemode = 6;
      } else if (metadata.ModelID.Equals("Nodle U2")){
        interfacemode = 6;
      }else if(metadata.ModelID.Equals("Nodle R4S")){
        interfacemode = 6;
      }

      // The check runs before any unmanaged memory is allocated, so a rejected serial leaves
      // nothing to free.
      if (base.Metadata.SerialNr == null || base.Metadata.SerialNr.Length != 16)
      {
        throw new ArgumentOutOfRangeException("metadata", "not a valid nodle interface serial number");
      }

      serial.Serial = base.Metadata.SerialNr.ToCharArray();

      // One byte per channel of a 512-channel universe; AllocHGlobal memory is not zeroed, which
      // initialize takes care of.
      this.BufferOut = Marshal.AllocHGlobal(512);
      this.BufferIn = Marshal.AllocHGlobal(512);
      this.BufferInManaged = new byte[512];

      this.parent = parent;
      this.parent.NodleInputChangeBlock += this.DmxInChangedBlock;

      _heartbeatDelegate = HeartbeatFired;
    }


    private void DmxInChanged()
    {
    }

    private void DmxInChangedBlock(object sender, NodleUsbEventArgs e)
    {


      // Block index times 32 gives the first channel, e.g. block 3 covers channels 96 to 127.
      int blockOffset = e.Block*32;
      byte[] buffer = new byte[32];
      // The block is copied out of unmanaged memory first, so the comparison works on a stable
      // snapshot of its 32 bytes.
      Marshal.Copy(BufferIn.Offset(blockOffset), buffer, 0, buffer.Length);

      for (int i = 0; i < 32; i++)
      {
        int k = blockOffset + i;

        // Only channels whose value differs from the shadow raise an event, and the shadow is
        // updated before raising it so a handler reading back sees the new value.
        if (buffer[i] != BufferInManaged[k])
        {
          BufferInManaged[k] = buffer[i];
          OnDMXInChanged(0, k, buffer[i]);
        }

      }
    }

    private void HeartbeatFired()
    {
      OnHeartbeat();
    }

    private void DmxInterfaceChanged()
    {
    }

    public override EInterfaceOptions Options
    {
      get
      {
        // Heartbeat support is decided in initialize; without it the base gets no heartbeat option
        // and an interval of 0.
        if (!_useHeartbeat)
        {
          return EInterfaceOptions.None;
        }
        return EInterfaceOptions.Heartbeat;
      }
    }

    public override ESendMode SendMode
    {
      get
      {
        if (!_useFifoMode)
        {
          return ESendMode.Speed;
        }
        return ESendMode.Fifo;
      }
    }

    public override EReceiveMode ReceiveMode
    {
      get { return EReceiveMode.Speed; }
    }

    public override int HeartbeatMsInterval
    {
      get {
        if (!_useHeartbeat)
        {
          return 0;
        }
        return 500;
      }
    }

    public override void initialize()
    {
      var u1Model = Metadata.ModelID.Equals("Nodle U1");
      var r4sModel = Metadata.ModelID.Equals("Nodle R4S");

      // FIFO mode needs an R4S at any firmware from 1.0.0, or a U1 from 1.0.5; VersionGE reads the
      // device version on each call.
      if ((r4sModel && VersionGE(1, 0, 0)) || (u1Model && VersionGE(1, 0, 5)))
      {
        if (u1Model)
        {
          Logger.Debug("Found Nodle U1 with firmware version >= 1.05, using FIFO mode");
        }

        if(r4sModel)
        {
          Logger.Debug("Found R4S, using FIFO mode");
        }
        

        _useFifoMode = true;
      }
      else
      {
        _useFifoMode = false;
      }

      // Heartbeat needs the same R4S condition but a U1 at 1.0.6 or later, so a U1 at 1.0.5 gets
      // FIFO without heartbeat.
      if ((r4sModel && VersionGE(1, 0, 0)) || (u1Model && VersionGE(1, 0, 6)))
      {

        if(u1Model){
          Logger.Debug("Found Nodle U1 with firmware version >= 1.06, using Heartbeat");
        }

        if(r4sModel)
        {
          Logger.Debug("Found R4S, using Heartbeat");
        }        
        _useHeartbeat = true;
      }
      else
      {
        _useHeartbeat = false;
      }

      // The cleared managed array also serves as a 512-byte zero source to wipe both unmanaged
      // buffers.
      Array.Clear(this.BufferInManaged, 0, this.BufferInManaged.Length);
      Marshal.Copy(this.BufferInManaged, 0, this.BufferOut, BufferInManaged.Length);
      Marshal.Copy(this.BufferInManaged, 0, this.BufferIn, BufferInManaged.Length);

    }

    protected override void DisposeHook()
    {
      // Unsubscribing before the buffers are freed stops a late block event from copying out of
      // freed memory.
      parent.NodleInputChangeBlock -= this.DmxInChangedBlock;
      Marshal.FreeHGlobal(BufferOut);
      Marshal.FreeHGlobal(BufferIn);
    }

    protected override void OnEnable()
    {
      if (_useFifoMode)
      {
        // In FIFO mode no output buffer is linked; outputs reach the device only through
        // SendDmxUniverse in SendDMXInternal.
        NodleWrapper.OpenLink(ref serial, IntPtr.Zero, BufferIn);
      }
      else
      {
        NodleWrapper.OpenLink(ref serial, BufferOut, BufferIn);
      }

      // When the configuration read fails, the link stays open but neither the mode nor the
      // heartbeat is set.
      if (this.getConfig())
      {
        NodleWrapper.SetInterfaceMode(ref this.serial, (byte)this.interfacemode);


        if (_useHeartbeat)
        {
          NodleWrapper.RegisterHeartbeatNotification(ref this.serial, _heartbeatDelegate);
        }
      }
    }

    /// <summary>
    /// Lets parameter reads work while the interface is disabled by opening a temporary link, with
    /// 50 ms pauses on either side, and closing it afterwards.
    /// </summary>
    private void getConfigCheckEnabled()
    {
      if (!this.Enabled)
      {
        NodleWrapper.OpenLink(ref this.serial, this.BufferOut, this.BufferIn);
        Thread.Sleep(50);
      }

      getConfig();

      if (!this.Enabled)
      {
        Thread.Sleep(50);
        NodleWrapper.CloseLink(ref this.serial);
      }
    }

    private bool getConfig()
    {
      byte mode = 0;
      ushort breakTime = 0;
      ushort markTime = 0;
      ushort interByteTime = 0;
      ushort interFrameTime = 0;
      ushort cruiseTime = 0;
      ushort transmitTime = 0;

      //sleep needed for r4s
      Thread.Sleep(250);
      // The mode read here is discarded; cruise and transmit times serve only in the all-zero
      // check below.
      NodleWrapper.GetInterfaceConfig(ref this.serial, ref mode, ref breakTime, ref markTime, ref interByteTime, ref interFrameTime, ref cruiseTime, ref transmitTime);

      // A read that returns all six timing values as zero is treated as the device being held by
      // another program, and the cached fields stay as they were.
      if (breakTime == 0 && markTime == 0 && interByteTime == 0 && interFrameTime == 0 && cruiseTime == 0 && transmitTime == 0)
      {
        Logger.Warn("A different application seems to access the interface.\nPlease close all other applications that could control this interface, then disable and enable it again.");
        return false;
      }

      breaktime = breakTime;
      marktime = markTime;
      interbytetime = interByteTime;
      interframetime = interFrameTime;

      return true;
    }


    protected override void OnDisable()
    {
      // Heartbeat is unregistered and the device put into standby (mode 0) before the link is
      // closed.
      NodleWrapper.UnregisterHeartbeatNotification(ref this.serial);
      NodleWrapper.SetInterfaceMode(ref this.serial, 0);
      NodleWrapper.CloseLink(ref this.serial);

    }


    /// <summary>
    /// Sends all four timings at once, so changing one parameter resends the others from their
    /// cached values or minimums.
    /// </summary>
    private void SendInterfaceAdvConfig()
    {
      if (!this.Enabled)
      {
        NodleWrapper.OpenLink(ref this.serial, this.BufferOut, this.BufferIn);
        Thread.Sleep(50);
      }

      byte mask = 0x00;
      // Lifted comparison: a null value compares false, so the bit stays clear. Example:
      // interbytetime 0 and interframetime 20 give mask 0x02.
      if (this.interbytetime > 0)
      {
        mask = (byte)(mask | 0x01);
      }

      if (this.interframetime > 0)
      {
        mask = (byte)(mask | 0x02);
      }

      NodleWrapper.SetInterfaceAdvTxConfig(
        ref this.serial,
        mask,
        this.breaktime ?? NodleUsbInterface.MIN_BREAKTIME,
        this.marktime ?? NodleUsbInterface.MIN_MARKTIME,
        this.interbytetime ?? NodleUsbInterface.MIN_INTERBYTETIME,
        this.interframetime ?? NodleUsbInterface.MIN_INTERFRAMETIME,
        this.BufferInManaged.Length,
        0
      );

      if (!this.Enabled)
      {
        Thread.Sleep(50);
        NodleWrapper.CloseLink(ref this.serial);
      }

    }

    protected override void SendDMXInternal(int port, int address, byte[] values)
    {

      if (_useFifoMode)
      {
        // A FIFO send always carries a full universe; shorter arrays are copied to the start of a
        // zeroed 512-byte array, so channels past their length go out as 0.
        if (values.Length >= 512)
        {
          NodleWrapper.SendDmxUniverse(ref serial, values);
        }
        else
        {
          var buffer = new byte[512];
          values.CopyTo(buffer, 0);
          NodleWrapper.SendDmxUniverse(ref serial, buffer);
        }
      }
      else
      {
        // In non-FIFO mode values are written at the channel offset of the buffer linked in
        // OnEnable.
        Marshal.Copy(values, 0, BufferOut.Offset(address), values.Length);
      }
    }

    protected override void SendDMXInternal(int port, int address, byte value)
    {
      Marshal.WriteByte(BufferOut, address, value);
    }

    protected override byte[] GetDMXInternal(int port, int address, int count)
    {
      // Only port 0 exists. Example: address 500 with count 12 reaches channel 511 and passes;
      // count 13 throws.
      if (port != 0) throw new ArgumentOutOfRangeException();
      if (address + count > 512) throw new ArgumentOutOfRangeException();

      var result = new byte[count];
      Array.Copy(BufferInManaged, address, result, 0, count);
      return result;
    }

    protected override byte GetDMXInternal(int port, int address)
    {
      return BufferInManaged[address];
    }

    protected override IEnumerable<DMXInterfaceParameter> ParametersInternal
    {
      get
      {
        yield return new DMXInterfaceParameter(PInterfaceMode, typeof(string), EDMXInterfaceParameterType.Enum, PInterfaceModes);
        yield return new DMXInterfaceParameter(PVersion, typeof(string), EDMXInterfaceParameterType.Text);
        yield return new DMXInterfaceParameter(PBreaktime, typeof(ushort), EDMXInterfaceParameterType.Enum);
        yield return new DMXInterfaceParameter(PMarktime, typeof(ushort), EDMXInterfaceParameterType.Enum);
        yield return new DMXInterfaceParameter(PInterbytetime, typeof(ushort), EDMXInterfaceParameterType.Enum);
        yield return new DMXInterfaceParameter(PInterframetime, typeof(ushort), EDMXInterfaceParameterType.Enum);
        yield return new DMXInterfaceParameter(PStoreEEPROM, typeof(bool), EDMXInterfaceParameterType.Action);
      }
    }

    protected override object GetParameterInternal(string parameter)
    {
      if (Equals(parameter, PInterfaceMode))
      {
        // Returns the label, not the number, e.g. mode 6 gives its "6 - ..." entry.
        return PInterfaceModes[this.interfacemode];
      }

      if (Equals(parameter, PVersion))
      {
        byte major = 0;
        byte minor = 0;
        byte build = 0;

        ParseVersion(out major, out minor, out build);
        // Minor and build are joined without a separator, so version 0x105 reads as "1.05".
        return String.Format("{0}.{1}{2}", major, minor, build);
      }

      if (Equals(parameter, PBreaktime))
      {
        // If the lazy read fails the field stays null and the minimum is returned, and the next
        // request tries the device again.
        if (this.breaktime == null)
        {
          getConfigCheckEnabled();
        }

        return this.breaktime ?? MIN_BREAKTIME;
      }

      if (Equals(parameter, PMarktime))
      {

        if (this.marktime == null)
        {
          getConfigCheckEnabled();
        }

        return this.marktime ?? MIN_MARKTIME;
      }

      if (Equals(parameter, PInterbytetime))
      {
        if (this.interbytetime == null)
        {
          getConfigCheckEnabled();
        }

        return this.interbytetime ?? MIN_INTERBYTETIME;
      }

      if (Equals(parameter, PInterframetime))
      {
        if (this.interframetime == null)
        {
          getConfigCheckEnabled();
        }

        return this.interframetime ?? MIN_INTERFRAMETIME;
      }

      if (Equals(parameter, PStoreEEPROM))
      {
        // The store parameter is an action, so it always reads as false.
        return false;
      }

      return base.GetParameterInternal(parameter);
    }

    protected override bool SetParameterInternal(string parameter, object value)
    { 

      if (Equals(parameter, PInterfaceMode))
      {
        int pos = -1;

        // A label is looked up by text and an int is taken as the index; any other type leaves pos
        // at -1 and the method returns false.
        if (value is string)
        {
          pos = Array.IndexOf(PInterfaceModes, (string)value);
        }
        else if (value is int)
        {
          pos = (int)value;
        }

        if (pos >= 0 && pos < NodleUsbInterface.PInterfaceModes.Length)
        {
          // The device is only sent a new mode when it differs from the cached one, yet an
          // unchanged valid value still returns true.
          if (this.interfacemode != pos)
          {
            this.interfacemode = pos;
            NodleWrapper.SetInterfaceMode(ref this.serial, (byte)this.interfacemode);
          }
          return true;
        }

        return false;
      }

      if (Equals(parameter, PVersion))
      {
        return true;
      }

      ushort converted;

      if (Equals(parameter, PBreaktime))
      {
        // Values that fail conversion are ignored silently while still reporting success; range
        // checks live in TestParameterInternal.
        if (ConvertUshort(value, out converted))
        {
          if (this.breaktime != converted)
          {
            this.breaktime = converted;
            SendInterfaceAdvConfig();
          }
        }
        return true;
      }

      if (Equals(parameter, PMarktime))
      {
        if (ConvertUshort(value, out converted))
        {
          if (this.marktime != converted)
          {
            this.marktime = converted;
            SendInterfaceAdvConfig();
          }
        }
        return true;
      }

      if (Equals(parameter, PInterbytetime))
      {
        if (ConvertUshort(value, out converted))
        {
          if (this.interbytetime != converted)
          {
            this.interbytetime = converted;
            SendInterfaceAdvConfig();
          }
        }
        return true;
      }

      if (Equals(parameter, PInterframetime))
      {
        if (ConvertUshort(value, out converted))
        {
          if (this.interframetime != converted)
          {
            this.interframetime = converted;
            SendInterfaceAdvConfig();
          }
        }
        return true;
      }

      if (Equals(parameter, PStoreEEPROM))
      {
        // Only true triggers the store; the value is cast directly to bool.
        if ((bool)value)
        {
          NodleWrapper.StoreInterfaceAdvTxConfig(ref this.serial);
        }
        return true;
      }


      return base.SetParameterInternal(parameter, value);
    }

    protected override bool TestParameterInternal(string parameter, object value)
    {
      if (Equals(parameter, PInterfaceMode))
      {
        // Only a text label from PInterfaceModes passes this test.
        return PInterfaceModes.Contains((string)value);
      }
      if (Equals(parameter, PBreaktime))
      {
        ushort prm;
        // Each timing must lie between its minimum and 255, the byte maximum, though the fields
        // hold ushort.
        if (!ConvertUshort(value, out prm) || prm < MIN_BREAKTIME || prm > byte.MaxValue)
        {
          throw new ArgumentOutOfRangeException(String.Format("Valid range for Breaktime: {0} - {1}", MIN_BREAKTIME, byte.MaxValue));
        }
      }
      else if (Equals(parameter, PMarktime))
      {
        ushort prm;
        if (!ConvertUshort(value, out prm) || prm < MIN_MARKTIME || prm > byte.MaxValue)
        {
          throw new ArgumentOutOfRangeException(String.Format("Valid range for Marktime: {0} - {1}", MIN_MARKTIME, byte.MaxValue));
        }
      }
      else if (Equals(parameter, PInterbytetime))
      {
        ushort prm;
        if (!ConvertUshort(value, out prm) || prm < MIN_INTERBYTETIME || prm > byte.MaxValue)
        {
          throw new ArgumentOutOfRangeException(String.Format("Valid range for Interbytetime: {0} - {1}", MIN_INTERBYTETIME, byte.MaxValue));
        }
      }
      else if (Equals(parameter, PInterframetime))
      {
        ushort prm;
        if (!ConvertUshort(value, out prm) || prm < MIN_INTERFRAMETIME || prm > byte.MaxValue)
        {
          throw new ArgumentOutOfRangeException(String.Format("Valid range for Interframetime: {0} - {1}", MIN_INTERFRAMETIME, byte.MaxValue));
        }
      }
      // Parameters not listed here, including version and store, pass without checks.
      return true;
    }

    /// <summary>
    /// Any exception from the conversion, such as a non-numeric string or a value beyond 65535,
    /// gives false with erg set to 0.
    /// </summary>
    private bool ConvertUshort(object value, out ushort erg)
    {
      try
      {
        erg = Convert.ToUInt16(value);
        return true;
      }
      catch
      {
        erg = 0;
        return false;
      }
    }

    /// <summary>
    /// The version is read as three 4-bit fields of its low 12 bits; e.g. 0x106 gives major 1,
    /// minor 0, build 6, and higher bits are ignored.
    /// </summary>
    private void ParseVersion(out byte major, out byte minor, out byte build)
    {
      int version = NodleWrapper.GetDeviceVersion(ref this.serial);
      major = (byte)((version & 0xF00) >> 8);
      minor = (byte)((version & 0x0f0) >> 4);
      build = (byte)(version & 0x00F);
    }

    /// <summary>
    /// Compares major, then minor, then build, so only the build test allows equality. Example:
    /// device 1.0.6 against 1.0.5 ties on major and minor, then 6 &gt;= 5 returns true.
    /// </summary>
    private bool VersionGE(byte major, byte minor, byte build)
    {
      byte d_major = 0;
      byte d_minor = 0;
      byte d_build = 0;

      ParseVersion(out d_major, out d_minor, out d_build);

      if (d_major > major)
      {
        return true;
      }

      if (d_major < major)
      {
        return false;
      }

      if (d_minor > minor)
      {
        return true;
      }

      if (d_minor < minor)
      {
        return false;
      }


      if (d_build >= build)
      {
        return true;
      }

      return false;
    }


  }
}
