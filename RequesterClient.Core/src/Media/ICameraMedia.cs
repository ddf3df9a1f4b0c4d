/*
 * Declares camera control for a call: picking the front or rear device, starting and stopping
 * input, the flashlight and video playback state, and video configuration, where supported
 * VideoConfig values can be queried before one is applied.
 */
using SelmeVex.TeleService.RequesterClient.Core.Common;
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public interface ICameraMedia
    {
        bool IsFrontFacing { get; }

        int CameraCount { get; }

        Task SwitchCameraDevice(bool isFrontFacing);

        Task StartCameraInput();

        Task StopCameraInput();

        bool IsFlashlightEnabled { get; set; }

        bool IsVideoPlaying { get; }

        event EventHandler<bool> VideoPlayingChanged;

        Task<VideoConfig[]> GetSupportedConfigurations();

        VideoConfig CurrentVideoConfig { get; }

        Task UpdateConfiguration(VideoConfig config);
    }
}
