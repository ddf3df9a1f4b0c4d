// Stand-in for FM.IceLink's data channels (DataChannel, DataStream, DataChannelReceiveArgs, DataBuffer, DataBufferPool): messages travel over the connection's TCP link.
using System;
using System.Text;

namespace FM.IceLink
{
    public enum DataChannelState
    {
        New,
        Connecting,
        Connected,
        Closing,
        Closed,
        Failed
    }

    public class DataBuffer
    {
        private DataBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public static DataBuffer Wrap(byte[] data)
        {
            return new DataBuffer(data);
        }

        /// <summary>
        /// Returns the buffer to its pool; the stand-in's pool does not reuse buffers.
        /// </summary>
        public void Free()
        {
        }
    }

    public class DataBufferPool
    {
        public static DataBufferPool Instance { get; } = new DataBufferPool();

        public DataBuffer Take(int size)
        {
            return DataBuffer.Wrap(new byte[size]);
        }
    }

    /// <summary>
    /// A received message: DataString for text, DataBytes for binary.
    /// </summary>
    public class DataChannelReceiveArgs
    {
        internal DataChannelReceiveArgs(DataChannel dataChannel, string dataString, DataBuffer dataBytes)
        {
            DataChannel = dataChannel;
            DataString = dataString;
            DataBytes = dataBytes;
        }

        public DataChannel DataChannel { get; }

        public string DataString { get; }

        public DataBuffer DataBytes { get; }
    }

    /// <summary>
    /// A labelled message channel; the channel with the same label on the peer receives its messages.
    /// </summary>
    public class DataChannel
    {
        private readonly object stateLock = new object();

        public DataChannel(string label)
        {
            Label = label;
        }

        public string Label { get; }

        public DataChannelState State { get; private set; }

        /// <summary>
        /// Called on the connection's receive thread for each message, in order.
        /// </summary>
        public Action1<DataChannelReceiveArgs> OnReceive { get; set; }

        public event Action1<DataChannel> OnStateChange;

        internal Connection Connection { get; set; }

        /// <summary>
        /// Only binary sending exists in this stub, whereas FM.IceLink's DataChannel also offers
        /// SendDataString for text messages.
        /// </summary>
        public Future<object> SendDataBytes(DataBuffer dataBytes)
        {
            return Send(Connection.FrameBinary, dataBytes.Data);
        }

        private Future<object> Send(byte kind, byte[] payload)
        {
            var connection = Connection;
            if (State != DataChannelState.Connected || connection == null)
            {
                return Promise<object>.RejectNow(new InvalidOperationException($"Data channel '{Label}' is {State}."));
            }
            try
            {
                connection.Send(kind, Label, payload);
                return Promise<object>.ResolveNow(null);
            }
            catch (Exception e)
            {
                return Promise<object>.RejectNow(e);
            }
        }

        internal void Receive(byte kind, byte[] payload)
        {
            var args = kind == Connection.FrameText
                ? new DataChannelReceiveArgs(this, Encoding.UTF8.GetString(payload), null)
                : new DataChannelReceiveArgs(this, null, DataBuffer.Wrap(payload));
            try
            {
                OnReceive?.Invoke(args);
            }
            catch (Exception e)
            {
                Log.Error("FM.IceLink.DataChannel", $"OnReceive of '{Label}' threw.", e);
            }
        }

        internal void SetState(DataChannelState state)
        {
            lock (stateLock)
            {
                if (State == state || State == DataChannelState.Closed || State == DataChannelState.Failed)
                {
                    return;
                }
                State = state;
                OnStateChange?.Invoke(this);
            }
        }
    }

    public class DataStream
    {
        public DataStream(params DataChannel[] channels)
        {
            Channels = channels ?? new DataChannel[0];
        }

        public DataChannel[] Channels { get; }
    }
}
