using System;

namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// One source feeding a <see cref="Patch"/>: the last 512 channel values received from it and how it merges.
    /// </summary>
    public class PatchInput
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>Source id that <see cref="DmxPatchEngine.ProcessInput"/> matches (e.g. "direct", "scene", an endpoint id).</summary>
        public string SourceId { get; set; } = "";
        public int SourceUniverse { get; set; }
        public byte[] ChannelValues { get; set; } = new byte[512];
        public DateTime? LastDataReceived { get; set; }
        /// <summary>Selected input in backup mode; a backup input merges only while active.</summary>
        public bool IsActive { get; set; }
        public bool IsBackup { get; set; }
        public int Priority { get; set; } = 100;
    }
}
