/*
 * Collects per-connection audio and video transport and codec statistics as bindable properties.
 * Each setter calls Set from SafeObservableObject, which stores the value and raises a change
 * notification under the property's name. The two loss ratios are computed on read and have no
 * backing field. For that reason the lost, discarded and received counters also raise a
 * notification for the matching ratio whenever Set reports a change. UserId and the two audio
 * level properties are plain auto-properties and raise no notification.
 */
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Utils;
using System;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    public class ConnectionStats : SafeObservableObject
    {
        /// <summary>
        /// Byte totals are longs and per-second rates are doubles. The class computes no rates
        /// itself, so callers set the total and the rate separately.
        /// </summary>
        public long AudioBytesSent
        {
            get => audioBytesSent;
            set => Set(ref audioBytesSent, value, nameof(AudioBytesSent));
        }

        public double AudioBytesSentPerSecond
        {
            get => audioBytesSentPerSecond;
            set => Set(ref audioBytesSentPerSecond, value, nameof(AudioBytesSentPerSecond));
        }

        public long VideoBytesSent
        {
            get => videoBytesSent;
            set => Set(ref videoBytesSent, value, nameof(VideoBytesSent));
        }

        public double VideoBytesSentPerSecond
        {
            get => videoBytesSentPerSecond;
            set => Set(ref videoBytesSentPerSecond, value, nameof(VideoBytesSentPerSecond));
        }

        /// <summary>
        /// The backing field drops the Sender suffix, but the notification carries the property
        /// name AudioRoundTripTimeSender, and bindings must match that name.
        /// </summary>
        public int AudioRoundTripTimeSender
        {
            get => audioRoundTripTime;
            set => Set(ref audioRoundTripTime, value, nameof(AudioRoundTripTimeSender));
        }

        public int VideoRoundTripTimeSender
        {
            get => videoRoundTripTime;
            set => Set(ref videoRoundTripTime, value, nameof(VideoRoundTripTimeSender));
        }

        public long AudioBytesReceived
        {
            get => audioBytesReceived;
            set => Set(ref audioBytesReceived, value, nameof(AudioBytesReceived));
        }

        public double AudioBytesReceivedPerSecond
        {
            get => audioBytesReceivedPerSecond;
            set => Set(ref audioBytesReceivedPerSecond, value, nameof(AudioBytesReceivedPerSecond));
        }

        public long VideoBytesReceived
        {
            get => videoBytesReceived;
            set => Set(ref videoBytesReceived, value, nameof(VideoBytesReceived));
        }

        public double VideoBytesReceivedPerSecond
        {
            get => videoBytesReceivedPerSecond;
            set => Set(ref videoBytesReceivedPerSecond, value, nameof(VideoBytesReceivedPerSecond));
        }

        /// <summary>
        /// A changed count alters AudioPacketsLostRelation, so a real change also notifies that
        /// ratio. Setting the same value again raises nothing.
        /// </summary>
        public long AudioPacketsDiscarded
        {
            get => audioPacketsDiscarded;
            set
            {
                if (Set(ref audioPacketsDiscarded, value, nameof(AudioPacketsDiscarded)))
                {
                    RaisePropertyChanged(nameof(AudioPacketsLostRelation));
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the audio counter: a real change also notifies
        /// VideoPacketsLostRelation.
        /// </summary>
        public long VideoPacketsDiscarded
        {
            get => videoPacketsDiscarded;
            set
            {
                if (Set(ref videoPacketsDiscarded, value, nameof(VideoPacketsDiscarded)))
                {
                    RaisePropertyChanged(nameof(VideoPacketsLostRelation));
                }
            }
        }

        /// <summary>
        /// The ratio adds lost and discarded packets together, so both setters notify it.
        /// </summary>
        public long AudioPacketsLost
        {
            get => audioPacketsLost;
            set
            {
                if (Set(ref audioPacketsLost, value, nameof(AudioPacketsLost)))
                {
                    RaisePropertyChanged(nameof(AudioPacketsLostRelation));
                }
            }
        }

        public long VideoPacketsLost
        {
            get => videoPacketsLost;
            set
            {
                if (Set(ref videoPacketsLost, value, nameof(VideoPacketsLost)))
                {
                    RaisePropertyChanged(nameof(VideoPacketsLostRelation));
                }
            }
        }

        /// <summary>
        /// This count is the ratio's denominator, so changing it notifies the ratio as well.
        /// </summary>
        public long AudioPacketsReceived
        {
            get => audioPacketsReceived;
            set
            {
                if (Set(ref audioPacketsReceived, value, nameof(AudioPacketsReceived)))
                {
                    RaisePropertyChanged(nameof(AudioPacketsLostRelation));
                }
            }
        }

        /// <summary>
        /// This is the denominator of the video ratio, so a change here notifies
        /// VideoPacketsLostRelation.
        /// </summary>
        public long VideoPacketsReceived
        {
            get => videoPacketsReceived;
            set
            {
                if (Set(ref videoPacketsReceived, value, nameof(VideoPacketsReceived)))
                {
                    RaisePropertyChanged(nameof(VideoPacketsLostRelation));
                }
            }
        }

        public int AudioJitter
        {
            get => audioJitter;
            set => Set(ref audioJitter, value, nameof(AudioJitter));
        }

        public int VideoJitter
        {
            get => videoJitter;
            set => Set(ref videoJitter, value, nameof(VideoJitter));
        }

        /// <summary>
        /// Computed from the backing fields on each read as (lost + discarded) / received. The cast
        /// to double happens before dividing, so the result is not truncated. Zero received returns
        /// 0 instead of Infinity or NaN. Example: 3 lost, 1 discarded and 200 received give 4 / 200
        /// = 0.02. Nothing caps the value, so it goes above 1 when lost plus discarded outnumber
        /// received.
        /// </summary>
        public double AudioPacketsLostRelation
        {
            get
            {
                return audioPacketsReceived == 0 ? 0 : (double)(audioPacketsLost + audioPacketsDiscarded) / audioPacketsReceived;
            }
        }

        /// <summary>
        /// Uses the same formula with the video fields. For example, 10 lost, 0 discarded and 1000
        /// received give 0.01.
        /// </summary>
        public double VideoPacketsLostRelation
        {
            get
            {
                return videoPacketsReceived == 0 ? 0 : (double)(videoPacketsLost + videoPacketsDiscarded) / videoPacketsReceived;
            }
        }

        /// <summary>
        /// Frame totals and frames per second are stored independently, and setting one does not
        /// update the other.
        /// </summary>
        public long AudioEncoderFrames
        {
            get => audioEncoderFrames;
            set => Set(ref audioEncoderFrames, value, nameof(AudioEncoderFrames));
        }

        public double AudioEncoderFramesPerSecond
        {
            get => audioEncoderFramesPerSecond;
            set => Set(ref audioEncoderFramesPerSecond, value, nameof(AudioEncoderFramesPerSecond));
        }

        public long AudioDecoderFrames
        {
            get => audioDecoderFrames;
            set => Set(ref audioDecoderFrames, value, nameof(AudioDecoderFrames));
        }

        public double AudioDecoderFramesPerSecond
        {
            get => audioDecoderFramesPerSecond;
            set => Set(ref audioDecoderFramesPerSecond, value, nameof(AudioDecoderFramesPerSecond));
        }

        public string ClientName
        {
            get => clientName;
            set => Set(ref clientName, value, nameof(ClientName));
        }
        /// <summary>
        /// Codec names are plain strings, stored as given and used only for display and
        /// notification.
        /// </summary>
        public string ActiveAudioEncoder
        {
            get => activeAudioEncoder;
            set => Set(ref activeAudioEncoder, value, nameof(ActiveAudioEncoder));
        }

        public int AudioEncoderBitrate
        {
            get => audioEncoderBitrate;
            set => Set(ref audioEncoderBitrate, value, nameof(AudioEncoderBitrate));
        }

        public double AudioEncoderGain
        {
            get => audioEncoderGain;
            set => Set(ref audioEncoderGain, value, nameof(AudioEncoderGain));
        }

        public double AudioEncoderQuality
        {
            get => audioEncoderQuality;
            set => Set(ref audioEncoderQuality, value, nameof(AudioEncoderQuality));
        }

        public string ActiveAudioDecoder
        {
            get => activeAudioDecoder;
            set => Set(ref activeAudioDecoder, value, nameof(ActiveAudioDecoder));
        }

        public string ActiveVideoEncoder
        {
            get => activeVideoEncoder;
            set => Set(ref activeVideoEncoder, value, nameof(ActiveVideoEncoder));
        }

        public int VideoEncoderBitrate
        {
            get => videoEncoderBitrate;
            set => Set(ref videoEncoderBitrate, value, nameof(VideoEncoderBitrate));
        }

        public string ActiveVideoDecoder
        {
            get => activeVideoDecoder;
            set => Set(ref activeVideoDecoder, value, nameof(ActiveVideoDecoder));
        }

        /// <summary>
        /// A constant with no backing field that is never notified, so anything bound to it stays
        /// visible.
        /// </summary>
        public bool IsVisible => true;

        public string ConnectionInfo
        {
            get => connectionInfo;
            set => Set(ref connectionInfo, value, nameof(ConnectionInfo));
        }

        public double VideoEncoderQuality
        {
            get => videoEncoderQuality;
            set => Set(ref videoEncoderQuality, value, nameof(VideoEncoderQuality));
        }

        /// <summary>
        /// These three sit outside the Set pattern. Bindings get no notification when they change
        /// and must re-read them.
        /// </summary>
        public Guid UserId { get; set; }
        public double RemoteAudioLevel { get; set; }
        public double LocalAudioLevel { get; set; }

        /// <summary>
        /// Backing fields start at zero or null. The loss ratios read the six packet counters here
        /// directly, not through the properties.
        /// </summary>
        private int audioJitter;
        private int audioRoundTripTime;
        private long audioBytesSent;
        private double audioBytesSentPerSecond;
        private long audioPacketsLost;
        private long audioBytesReceived;
        private double audioBytesReceivedPerSecond;
        private long audioPacketsDiscarded;
        private long audioPacketsReceived;
        private int videoJitter;
        private int videoRoundTripTime;
        private long videoBytesSent;
        private double videoBytesSentPerSecond;
        private long videoPacketsLost;
        private long videoBytesReceived;
        private double videoBytesReceivedPerSecond;
        private long videoPacketsDiscarded;
        private long videoPacketsReceived;
        private string activeAudioEncoder;
        private string activeAudioDecoder;
        private long audioEncoderFrames;
        private double audioEncoderFramesPerSecond;
        private long audioDecoderFrames;
        private double audioDecoderFramesPerSecond;
        private string activeVideoEncoder;
        private string activeVideoDecoder;
        private string clientName;
        private string connectionInfo;
        private int audioEncoderBitrate;
        private int videoEncoderBitrate;
        private double audioEncoderGain;
        private double audioEncoderQuality;
        private double videoEncoderQuality;
    }
}
