using TelreLia.Core.Storage;
using TelreLia.Io.Media.Ndi;

namespace TelreLia.Io.Media.Vision;

/// <summary>
/// The SSD-MobileNet COCO detector of a show. It needs the model file <c>models/coco-ssd.onnx</c>
/// in the show folder and a runtime to run it; this build ships neither, so it has no backend
/// and <see cref="Detect"/> reports the missing model instead of detecting.
/// </summary>
public sealed class CocoSsdDetector : ICocoDetector
{
    public CocoSsdDetector(ShowDataDirectory showData)
    {
        ModelPath = Path.Combine(showData.Directory, "models", "coco-ssd.onnx");
    }

    /// <summary>Where the model file is looked for: <c>&lt;show&gt;/models/coco-ssd.onnx</c>.</summary>
    public string ModelPath { get; }

    /// <summary>"none": no detection runtime is available.</summary>
    public string BackendName => "none";

    /// <summary>Always throws: no model can be run, naming the model file that would be needed.</summary>
    public IReadOnlyList<CocoDetection> Detect(in BgraFrame frame, float confidenceThreshold)
        => throw new InvalidOperationException(
            $"COCO-SSD detection is not available: no detection runtime, and the model file {ModelPath} " +
            (File.Exists(ModelPath) ? "cannot be run." : "is missing."));

    public void Dispose()
    {
    }
}
