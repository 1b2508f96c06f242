using System;

namespace PacketConsolePro;

/// <summary>
/// Turns interleaved 16-bit little-endian PCM into gain-adjusted mono samples in the range -1 to 1.
/// It also keeps a ring of the most recent 60,000 samples. All state is guarded by syncRoot, so
/// capture and UI threads can call in concurrently.
/// </summary>
internal sealed class SoundcardRxPipeline
{
    private const int RingBufferSampleCount = 60_000;
    /// <summary>
    /// This is the one-pole DC tracker coefficient, with a time constant of about 1 / 0.0008 = 1250
    /// samples, or roughly 26 ms at 48 kHz.
    /// </summary>
    private const double DcTrackingSpeed = 0.0008;

    private readonly object syncRoot = new();
    private readonly double[] ringBuffer = new double[RingBufferSampleCount];

    private int ringWriteIndex;
    private int bufferedSampleCount;
    private long totalSamplesProcessed;
    private long totalBlocksProcessed;

    private double dcEstimate;
    private double lastPeak;
    private double lastRms;
    private double lastLeftPeak;
    private double lastRightPeak;

    public long TotalSamplesProcessed { get { lock (syncRoot) { return totalSamplesProcessed; } } }
    public long TotalBlocksProcessed { get { lock (syncRoot) { return totalBlocksProcessed; } } }
    public int BufferedSampleCount { get { lock (syncRoot) { return bufferedSampleCount; } } }
    public double LastPeak { get { lock (syncRoot) { return lastPeak; } } }
    public double LastRms { get { lock (syncRoot) { return lastRms; } } }
    public double LastLeftPeak { get { lock (syncRoot) { return lastLeftPeak; } } }
    public double LastRightPeak { get { lock (syncRoot) { return lastRightPeak; } } }

    public string BuildChannelDiagnosticText()
    {
        lock (syncRoot)
        {
            // Peaks are in 0..1 and are shown as whole percentages, so a peak of 0.734 reads as
            // 73.
            int leftLevel = ClampPercent((int)Math.Round(lastLeftPeak * 100.0));
            int rightLevel = ClampPercent((int)Math.Round(lastRightPeak * 100.0));
            return "mono L+R average, L " + leftLevel.ToString() + ", R " + rightLevel.ToString();
        }
    }

    public void Reset()
    {
        lock (syncRoot)
        {
            Array.Clear(ringBuffer, 0, ringBuffer.Length);
            ringWriteIndex = 0;
            bufferedSampleCount = 0;
            totalSamplesProcessed = 0;
            totalBlocksProcessed = 0;
            dcEstimate = 0;
            lastPeak = 0;
            lastRms = 0;
            lastLeftPeak = 0;
            lastRightPeak = 0;
        }
    }

    public SoundcardRxPipelineBlock ProcessPcm16LittleEndian(byte[] data, int recordedBytes)
    {
        return ProcessPcm16LittleEndian(data, recordedBytes, 1, 100);
    }

    public SoundcardRxPipelineBlock ProcessPcm16LittleEndian(byte[] data, int recordedBytes, int channelCount)
    {
        return ProcessPcm16LittleEndian(data, recordedBytes, channelCount, 100);
    }

    /// <summary>
    /// A gain of 100 is unity and 150 multiplies by 1.5. A negative gain is treated as 0, which
    /// silences the output but still advances the DC estimate.
    /// </summary>
    public SoundcardRxPipelineBlock ProcessPcm16LittleEndian(byte[] data, int recordedBytes, int channelCount, int inputGainPercent)
    {
        if (data == null || recordedBytes < 2)
        {
            return SoundcardRxPipelineBlock.Empty;
        }

        int normalizedChannelCount = channelCount < 1 ? 1 : channelCount;
        double normalizedGain = (inputGainPercent < 0 ? 0 : inputGainPercent) / 100.0;
        int frameSizeBytes = normalizedChannelCount * 2;
        // Only bytes that are both reported and present are read, so an overstated recordedBytes
        // cannot index past the array.
        int availableBytes = Math.Min(recordedBytes, data.Length);
        // A trailing partial frame is dropped. For example, 10 bytes of stereo gives 4-byte frames
        // and 2 samples, and the last 2 bytes are ignored.
        int sampleCount = availableBytes / frameSizeBytes;
        if (sampleCount <= 0)
        {
            return SoundcardRxPipelineBlock.Empty;
        }

        double[] processedBlock = new double[sampleCount];
        double blockPeak = 0;
        double sumSquares = 0;
        double leftPeak = 0;
        double rightPeak = 0;

        lock (syncRoot)
        {
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                int frameOffset = sampleIndex * frameSizeBytes;
                double monoSum = 0;

                for (int channelIndex = 0; channelIndex < normalizedChannelCount; channelIndex++)
                {
                    int byteIndex = frameOffset + (channelIndex * 2);
                    if (byteIndex + 1 >= availableBytes)
                    {
                        continue;
                    }

                    // Assembles the little-endian pair and reinterprets it as signed, so bytes
                    // 0x00 0x80 give -32768.
                    short rawSample = unchecked((short)(data[byteIndex] | (data[byteIndex + 1] << 8)));
                    // Dividing by 32768 maps the 16-bit range to -1.0 up to just under 1.0.
                    double normalizedChannelSample = rawSample / 32768.0;
                    double absoluteChannelSample = Math.Abs(normalizedChannelSample);
                    // Only the first two channels are tracked as left and right. Higher channels
                    // still feed the mono average.
                    if (channelIndex == 0 && absoluteChannelSample > leftPeak)
                    {
                        leftPeak = absoluteChannelSample;
                    }
                    else if (channelIndex == 1 && absoluteChannelSample > rightPeak)
                    {
                        rightPeak = absoluteChannelSample;
                    }

                    monoSum += normalizedChannelSample;
                }

                // Dividing by the full channel count averages the channels, so mono stays within
                // -1 to 1 before gain.
                double normalizedSample = monoSum / normalizedChannelCount;
                // The estimate is updated before subtraction, so each sample is centred against an
                // offset that already includes it.
                dcEstimate += (normalizedSample - dcEstimate) * DcTrackingSpeed;
                double centeredSample = (normalizedSample - dcEstimate) * normalizedGain;
                // Clipping comes after gain, so values above 100 can saturate at ±1.
                if (centeredSample > 1.0)
                {
                    centeredSample = 1.0;
                }
                else if (centeredSample < -1.0)
                {
                    centeredSample = -1.0;
                }

                double absoluteSample = Math.Abs(centeredSample);
                if (absoluteSample > blockPeak)
                {
                    blockPeak = absoluteSample;
                }

                sumSquares += centeredSample * centeredSample;
                processedBlock[sampleIndex] = centeredSample;

                ringBuffer[ringWriteIndex] = centeredSample;
                ringWriteIndex = ringWriteIndex + 1;
                if (ringWriteIndex >= ringBuffer.Length)
                {
                    ringWriteIndex = 0;
                }

                // The count saturates at capacity once the ring has wrapped, which tells readers
                // how much history is valid.
                if (bufferedSampleCount < ringBuffer.Length)
                {
                    bufferedSampleCount = bufferedSampleCount + 1;
                }
            }

            totalSamplesProcessed += sampleCount;
            totalBlocksProcessed = totalBlocksProcessed + 1;
            lastPeak = blockPeak;
            // sampleCount is at least 1 here, so there is no division by zero.
            lastRms = Math.Sqrt(sumSquares / sampleCount);
            lastLeftPeak = leftPeak;
            lastRightPeak = rightPeak;
        }

        // Clamping is defensive, since blockPeak is already within 0..1 after clipping.
        int levelPercent = (int)Math.Round(blockPeak * 100.0);
        if (levelPercent < 0)
        {
            levelPercent = 0;
        }
        else if (levelPercent > 100)
        {
            levelPercent = 100;
        }

        return new SoundcardRxPipelineBlock(true, sampleCount, levelPercent, blockPeak, Math.Sqrt(sumSquares / sampleCount), processedBlock);
    }

    private int ClampPercent(int value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 100)
        {
            return 100;
        }

        return value;
    }

    /// <summary>
    /// Copies the newest samples oldest-first into the start of destination and returns how many
    /// were written. It never writes more than have been buffered since the last Reset.
    /// </summary>
    public int ReadLatestSamples(double[] destination)
    {
        if (destination == null || destination.Length == 0)
        {
            return 0;
        }

        lock (syncRoot)
        {
            int sampleCount = Math.Min(destination.Length, bufferedSampleCount);
            // This steps back from the write position. With 100 buffered, a write index of 30, and
            // a request for 50, the read starts at 59980 and wraps.
            int readStart = ringWriteIndex - sampleCount;
            if (readStart < 0)
            {
                readStart += ringBuffer.Length;
            }

            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                int sourceIndex = readStart + sampleIndex;
                if (sourceIndex >= ringBuffer.Length)
                {
                    sourceIndex -= ringBuffer.Length;
                }

                destination[sampleIndex] = ringBuffer[sourceIndex];
            }

            return sampleCount;
        }
    }
}

/// <summary>
/// One processed block's result. Empty has HasSamples false and a non-null, zero-length sample
/// array.
/// </summary>
internal readonly struct SoundcardRxPipelineBlock
{
    public static readonly SoundcardRxPipelineBlock Empty = new SoundcardRxPipelineBlock(false, 0, 0, 0, 0, Array.Empty<double>());

    public SoundcardRxPipelineBlock(bool hasSamples, int sampleCount, int levelPercent, double peak, double rms, double[] processedSamples)
    {
        HasSamples = hasSamples;
        SampleCount = sampleCount;
        LevelPercent = levelPercent;
        Peak = peak;
        Rms = rms;
        ProcessedSamples = processedSamples ?? Array.Empty<double>();
    }

    public bool HasSamples { get; }
    public int SampleCount { get; }
    public int LevelPercent { get; }
    public double Peak { get; }
    public double Rms { get; }
    public double[] ProcessedSamples { get; }
}
