// Stands in for the Lumos kernel's library DMXLIB, which is not to be had here:
// only the part of it that the Nodle plug-in uses, so that the plug-in builds and a host can run it.
using System;
using System.Collections.Generic;

namespace DMXLIB
{
  public enum EInterfaceOptions { None, Heartbeat }

  public enum ESendMode { Speed, Fifo }

  public enum EReceiveMode { Speed }

  public enum EDMXInterfaceParameterType { Enum, Text, Action }

  public record DMXInterfaceMetadata(string ModelID, string SerialNr);

  public record DMXInterfaceParameter(string Name, Type Type, EDMXInterfaceParameterType Kind, string[] EnumValues = null);

  public static class I18N
  {
    public static class T
    {
      public static string _(string text)
      {
        return text;
      }
    }
  }

  public static class IntPtrExtensions
  {
    public static IntPtr Offset(this IntPtr pointer, int offset)
    {
      return pointer + offset;
    }
  }

  public class Logger
  {
    public void Debug(string message)
    {
      Console.WriteLine("DEBUG " + message);
    }

    public void Warn(string message)
    {
      Console.WriteLine("WARN " + message);
    }
  }

  public abstract class AbstractDMXInterface : IDisposable
  {
    private bool enabled;

    protected AbstractDMXInterface(DMXInterfaceMetadata metadata, bool modeFader)
    {
      Metadata = metadata;
    }

    public DMXInterfaceMetadata Metadata { get; }

    protected Logger Logger { get; } = new Logger();

    public event Action<int, int, byte> DMXInChanged;

    public event Action Heartbeat;

    public bool Enabled
    {
      get { return enabled; }
      set
      {
        enabled = value;
        if (value)
        {
          OnEnable();
        }
        else
        {
          OnDisable();
        }
      }
    }

    public abstract EInterfaceOptions Options { get; }

    public abstract ESendMode SendMode { get; }

    public abstract EReceiveMode ReceiveMode { get; }

    public abstract int HeartbeatMsInterval { get; }

    public abstract void initialize();

    protected abstract void DisposeHook();

    protected abstract void OnEnable();

    protected abstract void OnDisable();

    protected abstract void SendDMXInternal(int port, int address, byte[] values);

    protected abstract void SendDMXInternal(int port, int address, byte value);

    protected abstract byte[] GetDMXInternal(int port, int address, int count);

    protected abstract byte GetDMXInternal(int port, int address);

    protected abstract IEnumerable<DMXInterfaceParameter> ParametersInternal { get; }

    protected virtual object GetParameterInternal(string parameter)
    {
      return null;
    }

    protected virtual bool SetParameterInternal(string parameter, object value)
    {
      return false;
    }

    protected abstract bool TestParameterInternal(string parameter, object value);

    public void SendDMX(int port, int address, byte[] values)
    {
      SendDMXInternal(port, address, values);
    }

    public void SendDMX(int port, int address, byte value)
    {
      SendDMXInternal(port, address, value);
    }

    public byte[] GetDMX(int port, int address, int count)
    {
      return GetDMXInternal(port, address, count);
    }

    public byte GetDMX(int port, int address)
    {
      return GetDMXInternal(port, address);
    }

    public IEnumerable<DMXInterfaceParameter> Parameters
    {
      get { return ParametersInternal; }
    }

    public object GetParameter(string parameter)
    {
      return GetParameterInternal(parameter);
    }

    public bool SetParameter(string parameter, object value)
    {
      return SetParameterInternal(parameter, value);
    }

    public bool TestParameter(string parameter, object value)
    {
      return TestParameterInternal(parameter, value);
    }

    public void Dispose()
    {
      DisposeHook();
    }

    protected void OnDMXInChanged(int port, int address, byte value)
    {
      DMXInChanged?.Invoke(port, address, value);
    }

    protected void OnHeartbeat()
    {
      Heartbeat?.Invoke();
    }
  }
}
