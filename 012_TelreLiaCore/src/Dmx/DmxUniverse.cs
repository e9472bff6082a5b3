namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// One DMX universe: 512 channel values addressed 1 to 512.
    /// </summary>
    public class DmxUniverse
    {
        private readonly byte[] _channels = new byte[512];
        private readonly object _lock = new();

        /// <summary>Universe number this buffer belongs to.</summary>
        public int UniverseNumber { get; }

        public DmxUniverse(int universeNumber)
        {
            UniverseNumber = universeNumber;
        }

        /// <summary>
        /// Channel value by 1-based channel number; reads outside 1-512 give 0 and writes there are ignored.
        /// </summary>
        public byte this[int channel]
        {
            get
            {
                if (channel < 1 || channel > 512) return 0;
                lock (_lock) return _channels[channel - 1];
            }
            set
            {
                if (channel < 1 || channel > 512) return;
                lock (_lock) _channels[channel - 1] = value;
            }
        }

        /// <summary>Copy of all 512 channel values.</summary>
        public byte[] GetChannelsCopy()
        {
            lock (_lock) return (byte[])_channels.Clone();
        }

        /// <summary>Sets every channel to zero.</summary>
        public void Blackout()
        {
            lock (_lock) Array.Clear(_channels);
        }

        /// <summary>
        /// Writes values starting at the 1-based channel <paramref name="startChannel"/>; values past channel 512 are dropped.
        /// </summary>
        public void SetChannels(int startChannel, byte[] values)
        {
            if (startChannel < 1) startChannel = 1;
            lock (_lock)
            {
                var count = Math.Min(values.Length, 513 - startChannel);
                if (count > 0) Array.Copy(values, 0, _channels, startChannel - 1, count);
            }
        }
    }
}
