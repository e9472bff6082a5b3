using System;
using System.Collections.Generic;

namespace TelreLia.Core.Dmx
{
    /// <summary>
    /// Routes one or more DMX inputs, merged by <see cref="MergeMode"/>, to one output universe.
    /// </summary>
    public class Patch
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<PatchInput> Inputs { get; set; } = new();
        public string OutputId { get; set; } = "";
        public int OutputUniverse { get; set; }
        public MergeMode MergeMode { get; set; } = MergeMode.HTP;
    }
}
