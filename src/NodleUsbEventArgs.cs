/*
 * Event data holding one byte, the index of the 32-byte input block whose channel values changed.
 */
using System;

namespace org.symefen.lumos.Kernel.DMX
{
  public class NodleUsbEventArgs : EventArgs
  {
    byte block;
    public NodleUsbEventArgs (byte Block)
    {
      block = Block;
    }

    public byte Block {
      get { return block; }
    }
  }
}
