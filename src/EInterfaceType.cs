/*
 * Names the supported kinds of DMX interface, serializable for saving.
 */
using System;

namespace org.symefen.lumos.Kernel.DMX
{
    [Serializable]
    public enum EInterfaceType
    {
        /// <summary>
        /// Value zero, so an unset field reads as Unknown.
        /// </summary>
        Unknown,
        NodleU1,
        NodleU2,
        NodleR4S
    }
}
