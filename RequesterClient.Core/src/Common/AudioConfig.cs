/*
 * Holds audio encoding and processing options with their defaults. One shared instance lives in
 * the static Current property, which callers can read or replace.
 */
namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class AudioConfig
    {
        public int EncoderBitrate { get; set; } = 32;

        public bool DisablePlc { get; set; } = true;

        public bool DisableFec { get; set; } = false;

        public int FecThreshold { get; set; } = 5;

        public bool UseNAudio { get; set; } = false;

        public bool UseSpecificAecConfig { get; set; } = false;

        public static AudioConfig Current { get; set; } = new AudioConfig();
    }
}
