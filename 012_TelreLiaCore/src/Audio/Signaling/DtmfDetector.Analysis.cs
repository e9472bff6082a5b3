namespace TelreLia.Core.Audio.Signaling;

public sealed partial class DtmfDetector
{
    /// <summary>
    /// Analyses the full block: the strongest row and column tone must each be loud enough,
    /// dominate their group and together hold most of the block's energy. A symbol that passes in
    /// <see cref="ConfirmBlocks"/> blocks in a row is reported once, until the tone ends.
    /// </summary>
    private void AnalyzeBlock()
    {
        Span<double> rowPowers = stackalloc double[4];
        Span<double> colPowers = stackalloc double[4];
        for (var i = 0; i < 4; i++)
        {
            rowPowers[i] = GoertzelPower(_coeffRow[i]);
            colPowers[i] = GoertzelPower(_coeffCol[i]);
        }

        var totalEnergy = 0.0;
        for (var i = 0; i < _blockSize; i++)
        {
            totalEnergy += _block[i] * (double)_block[i];
        }

        var row = ArgMax(rowPowers);
        var col = ArgMax(colPowers);
        // A sinusoid of amplitude A gives power (A·N/2)², so A = 2·sqrt(power)/N.
        var rowAmplitude = 2.0 * Math.Sqrt(rowPowers[row]) / _blockSize;
        var colAmplitude = 2.0 * Math.Sqrt(colPowers[col]) / _blockSize;
        var rowDb = 20.0 * Math.Log10(Math.Max(rowAmplitude, 1e-12));
        var colDb = 20.0 * Math.Log10(Math.Max(colAmplitude, 1e-12));

        var isTone = rowDb >= MinLevelDb && colDb >= MinLevelDb
            && Dominates(rowPowers, row) && Dominates(colPowers, col)
            && ToneEnergyFraction(rowPowers[row], totalEnergy) + ToneEnergyFraction(colPowers[col], totalEnergy) >= TonePurity;

        if (!isTone)
        {
            EndOfTone();
            return;
        }

        var symbol = Dtmf.SymbolAt(row, col);
        var levelDb = 20.0 * Math.Log10(rowAmplitude + colAmplitude);
        if (symbol == _candidate)
        {
            _candidateBlocks++;
            _candidatePeakDb = Math.Max(_candidatePeakDb, levelDb);
        }
        else
        {
            // A different symbol without silence between restarts confirmation.
            _activeSymbol = '\0';
            _candidate = symbol;
            _candidateBlocks = 1;
            _candidatePeakDb = levelDb;
        }

        if (_candidateBlocks >= ConfirmBlocks && _activeSymbol != symbol)
        {
            _activeSymbol = symbol;
            var startSample = _samplesConsumed - (long)_candidateBlocks * _blockSize;
            ToneDetected?.Invoke(new DtmfDetection(symbol, _candidatePeakDb, TimeSpan.FromSeconds((double)startSample / SampleRate)));
        }
    }
}
