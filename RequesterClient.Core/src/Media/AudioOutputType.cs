/*
 * Bit flags for audio outputs; values combine with bitwise OR, for example Speaker|Headphones is
 * 0x09.
 */
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    [Flags]
    public enum AudioOutputType
    {
        Unknown = 0,
        Speaker = 0x01,
        Headset = 0x02,
        Loudspeaker = 0x04,
        Headphones = 0x08,
        HeadsetMic = 0x10
    }
}
