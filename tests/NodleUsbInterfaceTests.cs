/*
 * xUnit tests that run the plug-in end to end: discovery, initialization by model and firmware,
 * sending and reading back a universe, heartbeats, parameters, and refused serials and addresses.
 * Each test looks up one interface by serial, initializes it and exercises it, waiting on driver
 * callbacks with SpinWait and a 2000 ms limit. They expect five interfaces, serials ending 1 to 5,
 * with fixed models and firmware versions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DMXLIB;
using org.symefen.lumos.Kernel.DMX;
using Xunit;

namespace NodleUsb.Tests
{
  // Through the factory, as the host joins the parts, on the interfaces that usbdmx.runsettings connects.
  // One class, so that the tests take the driver's shared interfaces one after another.
  public class NodleUsbInterfaceTests
  {
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own factory, and each
    /// factory constructor registers the input change callback with the driver again.
    /// </summary>
    private readonly NodleUsbInterfaceFactory factory = new NodleUsbInterfaceFactory();

    private NodleUsbInterface Create(string serialNr)
    {
      // Single throws when the serial is not listed or is listed twice, so a missing interface
      // fails the test here; each call queries the driver anew.
      var iface = factory.CreateInterface(factory.GetInterfaces().Single(m => m.SerialNr == serialNr));
      iface.initialize();
      return iface;
    }

    [Fact]
    public void DiscoveryListsTheConnectedInterfacesAndCreatesThem()
    {
      // ToList makes the enumeration, and so the driver query, run once.
      var interfaces = factory.GetInterfaces().ToList();

      Assert.Equal(new[]
      {
        new DMXInterfaceMetadata("Nodle U1", "0000000000000001"),
        new DMXInterfaceMetadata("Nodle U1", "0000000000000002"),
        new DMXInterfaceMetadata("Nodle U1", "0000000000000003"),
        new DMXInterfaceMetadata("Nodle R4S", "0000000000000004"),
        new DMXInterfaceMetadata("Nodle U2", "0000000000000005")
      }, interfaces);
      // The version is read from interfaces that are created but neither initialized nor disposed.
      Assert.Equal(new object[] { "1.06", "1.05", "1.04", "1.00", "1.06" },
        interfaces.Select(m => factory.CreateInterface(m).GetParameter(NodleUsbInterface.PVersion)));
    }

    /// <summary>
    /// Read with the versions above: U1 at 1.06 gets Fifo with a 500 ms heartbeat, U1 at 1.05 Fifo
    /// without one, U1 at 1.04 Speed, R4S at 1.00 Fifo with heartbeat, and U2 at 1.06 Speed.
    /// </summary>
    [Theory]
    [InlineData("0000000000000003", ESendMode.Speed, EInterfaceOptions.None, 0)]
    [InlineData("0000000000000002", ESendMode.Fifo, EInterfaceOptions.None, 0)]
    [InlineData("0000000000000001", ESendMode.Fifo, EInterfaceOptions.Heartbeat, 500)]
    [InlineData("0000000000000004", ESendMode.Fifo, EInterfaceOptions.Heartbeat, 500)]
    [InlineData("0000000000000005", ESendMode.Speed, EInterfaceOptions.None, 0)]
    public void InitializeChoosesFifoAndHeartbeatByModelAndFirmware(string serialNr, ESendMode sendMode, EInterfaceOptions options, int heartbeatMsInterval)
    {
      var iface = Create(serialNr);

      Assert.Equal(sendMode, iface.SendMode);
      Assert.Equal(options, iface.Options);
      Assert.Equal(heartbeatMsInterval, iface.HeartbeatMsInterval);
    }

    [Theory]
    [InlineData("0000000000000001")]
    [InlineData("0000000000000005")]
    public void SentUniverseComesBackAsDmxIn(string serialNr)
    {
      var iface = Create(serialNr);
      var changes = new ConcurrentDictionary<int, byte>();
      // Keyed by address with the last value winning; the test expects events for only the three
      // nonzero channels, so a change reported for a zero channel would push the count past 3.
      iface.DMXInChanged += (port, address, value) => changes[address] = value;
      iface.Enabled = true;
      var universe = new byte[512];
      universe[0] = 10;
      universe[100] = 200;
      universe[511] = 255;

      iface.SendDMX(0, 0, universe);

      // SpinUntil returns false after 2000 ms instead of hanging, and the assert then fails.
      Assert.True(SpinWait.SpinUntil(() => changes.Count == 3, 2000));
      Assert.Equal(new Dictionary<int, byte> { { 0, 10 }, { 100, 200 }, { 511, 255 } }, changes);
      Assert.Equal(universe, iface.GetDMX(0, 0, 512));
      iface.Enabled = false;
      iface.Dispose();
    }

    [Fact]
    public void HeartbeatsComeWhileEnabled()
    {
      var iface = Create("0000000000000004");
      int heartbeats = 0;
      iface.Heartbeat += () => Interlocked.Increment(ref heartbeats);
      iface.Enabled = true;

      // At a 500 ms interval, two heartbeats take about a second, well inside the limit.
      Assert.True(SpinWait.SpinUntil(() => heartbeats >= 2, 2000));
      iface.Enabled = false;
      // Snapshot after disabling; the 600 ms sleep is longer than one 500 ms interval, so any
      // heartbeat still arriving would raise the count.
      int counted = heartbeats;
      Thread.Sleep(600);
      Assert.Equal(counted, heartbeats);
      iface.Dispose();
    }

    [Fact]
    public void ParametersReadSetAndStoreTheInterfaceSettings()
    {
      var iface = Create("0000000000000001");
      Assert.Equal("1.06", iface.GetParameter(NodleUsbInterface.PVersion));
      iface.Enabled = true;

      Assert.True(iface.SetParameter(NodleUsbInterface.PInterfaceMode, "4 - DMX In -> PC In"));
      Assert.Equal("4 - DMX In -> PC In", iface.GetParameter(NodleUsbInterface.PInterfaceMode));
      // A plain number is accepted too and reads back as its text.
      Assert.True(iface.SetParameter(NodleUsbInterface.PInterfaceMode, 2));
      Assert.Equal("2 - PC Out -> DMX Out", iface.GetParameter(NodleUsbInterface.PInterfaceMode));
      // Unknown mode text gives false from both Test and Set rather than an exception.
      Assert.False(iface.TestParameter(NodleUsbInterface.PInterfaceMode, "8 - Unknown"));
      Assert.False(iface.SetParameter(NodleUsbInterface.PInterfaceMode, "8 - Unknown"));

      // Unlike the mode, an out-of-range breaktime makes TestParameter throw, with the valid range
      // in the message.
      var refusal = Assert.Throws<ArgumentOutOfRangeException>(() => iface.TestParameter(NodleUsbInterface.PBreaktime, 5));
      Assert.Contains("Valid range for Breaktime: 22 - 255", refusal.Message);

      // Breaktime 100 is stored to EEPROM before marktime 50 is set; after disabling and enabling,
      // the test expects 100 for breaktime and 8 for marktime, both as ushort, so only the stored
      // value survives the re-enable.
      Assert.True(iface.SetParameter(NodleUsbInterface.PBreaktime, 100));
      Assert.True(iface.SetParameter(NodleUsbInterface.PStoreEEPROM, true));
      Assert.True(iface.SetParameter(NodleUsbInterface.PMarktime, 50));
      iface.Enabled = false;
      iface.Enabled = true;
      Assert.Equal((ushort)100, iface.GetParameter(NodleUsbInterface.PBreaktime));
      Assert.Equal((ushort)8, iface.GetParameter(NodleUsbInterface.PMarktime));
      iface.Enabled = false;
      iface.Dispose();
    }

    [Fact]
    public void BadSerialsAndAddressesAreRefused()
    {
      // A 4-character serial is refused when the interface is created.
      Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateInterface(new DMXInterfaceMetadata("Nodle U1", "0001")));

      var iface = Create("0000000000000003");
      // Port 1 is refused.
      Assert.Throws<ArgumentOutOfRangeException>(() => iface.GetDMX(1, 0, 1));
      // 500 + 13 = 513 channels, one past the 512 of a universe.
      Assert.Throws<ArgumentOutOfRangeException>(() => iface.GetDMX(0, 500, 13));
      iface.Dispose();
    }
  }
}
