namespace TelreLia.Io.Audio.Abstractions;

/// <summary>A pull source of interleaved float PCM that a mixer bus can take as an input.</summary>
public interface IAudioSource
{
    /// <summary>Unique id of the source.</summary>
    string Id { get; }

    /// <summary>Display name of the source.</summary>
    string Name { get; }

    /// <summary>Format of the samples <see cref="Read"/> delivers.</summary>
    AudioFormat Format { get; }

    /// <summary>False once the source has stopped; mixers then read silence from it.</summary>
    bool IsActive { get; }

    /// <summary>Fills <paramref name="buffer"/> with up to <paramref name="count"/> interleaved samples; returns how many were written.</summary>
    int Read(float[] buffer, int offset, int count);
}
