/*
 * Declares microphone control: starting, stopping, toggling mute, switching and listing inputs;
 * AudioMutedChanged signals mute changes with a bool.
 */
using System;
using System.Threading.Tasks;

namespace SelmeVex.TeleService.RequesterClient.Core.Media
{
    public interface IAudioInputMedia
    {
        bool IsMuted { get; }

        Task StartAudioInput();

        Task StopAudioInput();

        void ToggleMuteAudioInput();

        Task ChangeAudioInput();

        Task<MediaDevice[]> GetAvailableInputs();

        event EventHandler<bool> AudioMutedChanged;
    }
}
