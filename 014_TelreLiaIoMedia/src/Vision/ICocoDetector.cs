/*
 * Defines a COCO object detector that reports labelled, scored boxes from a BGRA frame above a
 * confidence threshold.
 */
using TelreLia.Io.Media.Ndi;

namespace TelreLia.Io.Media.Vision;

/// <summary>COCO object detector.</summary>
public interface ICocoDetector : IDisposable
{
    string BackendName { get; }

    IReadOnlyList<CocoDetection> Detect(in BgraFrame frame, float confidenceThreshold);
}

public sealed record CocoDetection(string Label, float Score, float X, float Y, float Width, float Height);
