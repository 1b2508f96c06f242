/*
 * Turns a stream of demodulated bit samples into AX.25 frames. Each bit passes through an 8-bit
 * lookahead delay line, so flags (exact 0x7E, plus 0xFE and a 9-bit zero, seven ones, zero
 * pattern) are found before their bits can enter a frame. Stuffed zeros are removed, and each
 * frame's bits and LSB-first bytes are collected between flags. When a flag or an abort closes a
 * long enough frame that doesn't look like repeated flags, the saved bits are re-sliced at eight
 * bit phases and start offsets of 0 to 96 bytes. Each slice is scored as an address header and
 * FCS-checked at every length, with missing tail bits guessed for strong headers. The best slice
 * is kept for diagnostics, and each FCS-valid frame loses its FCS and is queued for
 * TryDequeueDecodedFrameNoFcs; all state carries across ProcessBits calls until Reset.
 */
using System;
using System.Collections.Generic;

namespace PacketConsolePro
{
    /// <summary>
    /// All decoder state lives in instance fields, so one instance follows one bit stream and must
    /// get its bits in order: flag detection, unstuffing and byte assembly each carry state from
    /// one bit to the next and across ProcessBits calls.
    /// </summary>
    internal sealed class Ax25BitstreamDecoder
    {
        /// <summary>
        /// 01111110 reads the same in either bit order, so the shift register's layout (newest bit
        /// in bit 0) doesn't matter when comparing against it.
        /// </summary>
        private const byte Ax25Flag = 0x7E;
        /// <summary>
        /// Caps both the collected bytes and the bytes taken from any one re-sliced candidate.
        /// </summary>
        private const int MaxFrameBytes = 512;
        private const int MaxFrameBits = MaxFrameBytes * 8;
        /// <summary>
        /// Smallest slice that is scored at all; times eight it also gives MinimumWideGapBits, the
        /// 64 data bits a flag-closed frame needs before it is evaluated.
        /// </summary>
        private const int MinimumAx25CandidateBytes = 8;
        /// <summary>
        /// FCS checks only run on lengths of at least 16 bytes, and an abort-closed frame needs 16
        /// bytes' worth of data bits (128) before it is evaluated.
        /// </summary>
        private const int MinimumCrcCandidateBytes = 16;
        private const int MinimumWideGapBits = MinimumAx25CandidateBytes * 8;
        /// <summary>
        /// Up to this many leading bytes of a frame can be skipped while looking for where the real
        /// header starts.
        /// </summary>
        private const int MaxCandidateStartOffsetBytes = 96;
        /// <summary>
        /// Running the CRC over a frame plus its correct FCS leaves this constant residue, so no
        /// separate FCS comparison is needed.
        /// </summary>
        private const ushort Ax25GoodFcsResidue = 0xF0B8;
        /// <summary>
        /// Data bits are held back this many bits; the delay line has one extra slot so the 9-bit
        /// fuzzy flag pattern fits in it.
        /// </summary>
        private const int FlagLookaheadBits = 8;
        /// <summary>
        /// Only slices whose header scores at least this high get the costly tail-bit guessing in
        /// the FCS search.
        /// </summary>
        private const int MinimumTailPadAddressScore = 100;

        /// <summary>
        /// Bytes assembled at phase 0 as bits arrive; used by the flag-shadow test, not by the FCS
        /// search.
        /// </summary>
        private readonly byte[] frameBuffer = new byte[MaxFrameBytes];
        /// <summary>
        /// One array entry per unstuffed data bit, so a frame can be repacked into bytes starting
        /// at any bit phase.
        /// </summary>
        private readonly byte[] frameBitBuffer = new byte[MaxFrameBits];
        /// <summary>
        /// Scratch space for repacked slices; it is overwritten for each start offset and each
        /// tail-pad value, so anything read from it must be read before the next extraction.
        /// </summary>
        private readonly byte[] candidateBuffer = new byte[MaxFrameBytes];
        /// <summary>
        /// Holds raw bits in arrival order, index 0 oldest; delayedBitCount says how many are
        /// valid.
        /// </summary>
        private readonly int[] delayedBits = new int[FlagLookaheadBits + 1];
        /// <summary>
        /// Holds FCS-stripped frames for TryDequeueDecodedFrameNoFcs; capped at 16 entries on
        /// enqueue.
        /// </summary>
        private readonly Queue<byte[]> decodedFrameQueue = new Queue<byte[]>();

        /// <summary>
        /// Counts every frame ever queued, including those later dropped by the cap.
        /// </summary>
        private int decodedFrameQueueTotal;

        /// <summary>
        /// True between an opening flag and an abort, an invalid sample or a discarded partial
        /// frame; data bits arriving while it is false are thrown away.
        /// </summary>
        private bool insideFrame;
        /// <summary>
        /// Last raw bits, newest in bit 0, masked to 8 bits; flagShiftBitCount saturates at 8 and
        /// gates the exact-pattern checks after each clear.
        /// </summary>
        private int flagShiftRegister;
        private int flagShiftBitCount;
        private int delayedBitCount;
        /// <summary>
        /// Unstuffed ones held back; they are written to the frame only once a following zero or
        /// flag shows whether they were a stuffing run or an abort.
        /// </summary>
        private int dataConsecutiveOnes;
        /// <summary>
        /// Byte being built LSB first; currentByteBitCount is how many of its 8 bits are filled.
        /// </summary>
        private int currentByte;
        private int currentByteBitCount;
        /// <summary>
        /// Completed bytes and total data bits of the open frame; both return to zero when a flag
        /// opens a new frame.
        /// </summary>
        private int frameByteCount;
        private int currentFrameDataBits;

        private long totalBitsProcessed;
        private long flagsSeen;
        private long fuzzyFlagsSeen;
        private long flagShadowFrames;
        private long fuzzyFlagsIgnored;
        private long frameCandidates;
        private long abortFrameCandidates;
        private long abortedFrames;
        private long stuffedZerosRemoved;
        private long bytesCollected;
        private long crcOkCandidates;
        private long crcFailCandidates;
        private long longOneRuns;
        private int longestOneRun;
        private long shortFrames;
        /// <summary>
        /// Valid bits since the last accepted flag, flag bits included; HandleFlag subtracts the
        /// flag length to get the gap.
        /// </summary>
        private int bitsSinceLastFlag;
        private int lastFlagGapBits;
        /// <summary>
        /// Zero stands for "not set yet", which is why HandleFlag overwrites it when it is still
        /// zero.
        /// </summary>
        private int shortestFlagGapBits;
        private int longestFlagGapBits;
        private long wideFlagGaps;
        private int lastWideRawGapBits;
        private int lastWideDataBits;
        private int lastWideByteCount;
        private int lastWideRemainderBits;
        private int longestWideDataBits;
        /// <summary>
        /// -1 means no candidate has been stored since construction or Reset.
        /// </summary>
        private int lastCandidatePhase = -1;
        private int lastCandidateOffsetBytes;
        private int lastCandidateBytes;
        private int lastCandidateRemainderBits;
        private int lastCandidateTailPadBits;
        private int lastCandidateTailPadValue;
        /// <summary>
        /// One of "none", "ok", "fail" or "short"; an "ok" entry can only be replaced by a better
        /// "ok".
        /// </summary>
        private string lastCandidateCrcStatus = "none";
        private string lastCandidateHex = "";
        private int lastCandidateAddressScore;
        private string lastCandidateAddressText = "";
        private string lastCandidateAddressQualityText = "";
        private string lastCandidateTransformText = "";
        /// <summary>
        /// Last step reached, shown in the diagnostic text; it does not steer decoding.
        /// </summary>
        private string lastState = "waiting";

        /// <summary>
        /// Read-only views of the counters and last-candidate fields for display.
        /// </summary>
        public long TotalBitsProcessed { get { return totalBitsProcessed; } }
        public long FlagsSeen { get { return flagsSeen; } }
        public long FuzzyFlagsSeen { get { return fuzzyFlagsSeen; } }
        public long FlagShadowFrames { get { return flagShadowFrames; } }
        public long FuzzyFlagsIgnored { get { return fuzzyFlagsIgnored; } }
        public long FrameCandidates { get { return frameCandidates; } }
        public long AbortFrameCandidates { get { return abortFrameCandidates; } }
        public long AbortedFrames { get { return abortedFrames; } }
        public long StuffedZerosRemoved { get { return stuffedZerosRemoved; } }
        public long BytesCollected { get { return bytesCollected; } }
        public long CrcOkCandidates { get { return crcOkCandidates; } }
        public long CrcFailCandidates { get { return crcFailCandidates; } }
        public string LastState { get { return lastState; } }
        public long LongOneRuns { get { return longOneRuns; } }
        public int LongestOneRun { get { return longestOneRun; } }
        public long ShortFrames { get { return shortFrames; } }
        public int LastFlagGapBits { get { return lastFlagGapBits; } }
        public int ShortestFlagGapBits { get { return shortestFlagGapBits; } }
        public int LongestFlagGapBits { get { return longestFlagGapBits; } }
        public long WideFlagGaps { get { return wideFlagGaps; } }
        public int LastWideRawGapBits { get { return lastWideRawGapBits; } }
        public int LastWideDataBits { get { return lastWideDataBits; } }
        public int LastWideByteCount { get { return lastWideByteCount; } }
        public int LastWideRemainderBits { get { return lastWideRemainderBits; } }
        public int LongestWideDataBits { get { return longestWideDataBits; } }
        public int LastCandidatePhase { get { return lastCandidatePhase; } }
        public int LastCandidateOffsetBytes { get { return lastCandidateOffsetBytes; } }
        public int LastCandidateBytes { get { return lastCandidateBytes; } }
        public int LastCandidateRemainderBits { get { return lastCandidateRemainderBits; } }
        public int LastCandidateTailPadBits { get { return lastCandidateTailPadBits; } }
        public int LastCandidateTailPadValue { get { return lastCandidateTailPadValue; } }
        public string LastCandidateCrcStatus { get { return lastCandidateCrcStatus; } }
        public int DecodedFrameQueueTotal { get { return decodedFrameQueueTotal; } }
        public string LastCandidateHex { get { return lastCandidateHex; } }
        public int LastCandidateAddressScore { get { return lastCandidateAddressScore; } }
        public string LastCandidateAddressText { get { return lastCandidateAddressText; } }
        public string LastCandidateAddressQualityText { get { return lastCandidateAddressQualityText; } }
        public string LastCandidateTransformText { get { return lastCandidateTransformText; } }
        /// <summary>
        /// Progress of the frame still being collected, not of a finished one.
        /// </summary>
        public int CurrentFrameDataBits { get { return currentFrameDataBits; } }
        public int CurrentFrameByteCount { get { return frameByteCount; } }
        /// <summary>
        /// Returns the decoder to its construction state: the frame and lookahead are empty, every
        /// counter and last-candidate field is cleared, and queued frames not yet dequeued are
        /// discarded.
        /// </summary>
        public void Reset()
        {
            insideFrame = false;
            flagShiftRegister = 0;
            flagShiftBitCount = 0;
            delayedBitCount = 0;
            dataConsecutiveOnes = 0;
            currentByte = 0;
            currentByteBitCount = 0;
            frameByteCount = 0;
            currentFrameDataBits = 0;

            totalBitsProcessed = 0;
            flagsSeen = 0;
            fuzzyFlagsSeen = 0;
            flagShadowFrames = 0;
            fuzzyFlagsIgnored = 0;
            frameCandidates = 0;
            abortFrameCandidates = 0;
            abortedFrames = 0;
            stuffedZerosRemoved = 0;
            bytesCollected = 0;
            crcOkCandidates = 0;
            crcFailCandidates = 0;
            longOneRuns = 0;
            longestOneRun = 0;
            shortFrames = 0;
            bitsSinceLastFlag = 0;
            lastFlagGapBits = 0;
            shortestFlagGapBits = 0;
            longestFlagGapBits = 0;
            wideFlagGaps = 0;
            lastWideRawGapBits = 0;
            lastWideDataBits = 0;
            lastWideByteCount = 0;
            lastWideRemainderBits = 0;
            longestWideDataBits = 0;
            lastCandidatePhase = -1;
            lastCandidateOffsetBytes = 0;
            lastCandidateBytes = 0;
            lastCandidateRemainderBits = 0;
            lastCandidateTailPadBits = 0;
            lastCandidateTailPadValue = 0;
            lastCandidateCrcStatus = "none";
            // Queued frames are dropped too, so callers must dequeue before Reset if they want
            // them.
            decodedFrameQueue.Clear();
            decodedFrameQueueTotal = 0;
            lastCandidateHex = "";
            lastCandidateAddressScore = 0;
            lastCandidateAddressText = "";
            lastCandidateAddressQualityText = "";
            lastCandidateTransformText = "";
            lastState = "waiting";
            Array.Clear(frameBuffer, 0, frameBuffer.Length);
            Array.Clear(frameBitBuffer, 0, frameBitBuffer.Length);
            Array.Clear(candidateBuffer, 0, candidateBuffer.Length);
            Array.Clear(delayedBits, 0, delayedBits.Length);
        }

        /// <summary>
        /// Returns false on an empty queue and then leaves frameBytes as an empty array; frames
        /// come out oldest first.
        /// </summary>
        public bool TryDequeueDecodedFrameNoFcs(out byte[] frameBytes)
        {
            frameBytes = Array.Empty<byte>();
            if (decodedFrameQueue.Count == 0)
            {
                return false;
            }

            frameBytes = decodedFrameQueue.Dequeue();
            // Enqueue only accepts payloads of at least 15 bytes, so a dequeued frame always makes
            // this true.
            return frameBytes.Length > 0;
        }

        /// <summary>
        /// Feeds the first min(bitCount, bits.Length) samples through the decoder and returns
        /// per-call tallies; the lifetime counters on the instance keep growing across calls.
        /// </summary>
        public Ax25BitstreamDecoderBlock ProcessBits(AfskNrziBitSample[] bits, int bitCount)
        {
            if (bits == null || bitCount <= 0)
            {
                return Ax25BitstreamDecoderBlock.Empty;
            }

            // A bitCount larger than the array is clamped instead of overrunning it.
            int safeCount = Math.Min(bitCount, bits.Length);
            if (safeCount <= 0)
            {
                return Ax25BitstreamDecoderBlock.Empty;
            }

            int flagsSeenBlock = 0;
            int frameCandidatesBlock = 0;
            int bytesCollectedBlock = 0;
            int abortedFramesBlock = 0;
            int longOneRunsBlock = 0;
            int maxOneRunBlock = 0;

            for (int i = 0; i < safeCount; i++)
            {
                AfskNrziBitSample sample = bits[i];
                // An invalid sample drops the partial frame and the lookahead bits, so data on the
                // two sides of a gap is never joined; the sample itself is not counted in
                // totalBitsProcessed or bitsSinceLastFlag.
                if (!sample.Valid)
                {
                    ResetFrameState(false);
                    ClearDelayedFlagDetector();
                    lastState = "waiting";
                    continue;
                }

                totalBitsProcessed++;
                bitsSinceLastFlag++;

                bool flagSeen;
                bool frameCandidate;
                bool abortSeen;
                bool longOneRunSeen;
                int oneRunLength;
                int byteCountFromBit;

                // One incoming bit can release at most one delayed data bit, so these outputs
                // describe that bit plus any flag it completed.
                ProcessIncomingBit(sample.Bit, out flagSeen, out frameCandidate, out abortSeen, out longOneRunSeen, out oneRunLength, out byteCountFromBit);

                if (flagSeen)
                {
                    flagsSeenBlock++;
                }

                if (frameCandidate)
                {
                    frameCandidatesBlock++;
                }

                if (abortSeen)
                {
                    abortedFramesBlock++;
                }

                if (longOneRunSeen)
                {
                    longOneRunsBlock++;
                }

                if (oneRunLength > maxOneRunBlock)
                {
                    maxOneRunBlock = oneRunLength;
                }

                bytesCollectedBlock += byteCountFromBit;
            }

            // The first argument is true when the call saw any flag, candidate, collected byte or
            // abort; long one-runs alone don't set it.
            return new Ax25BitstreamDecoderBlock(flagsSeenBlock > 0 || frameCandidatesBlock > 0 || bytesCollectedBlock > 0 || abortedFramesBlock > 0, flagsSeenBlock, frameCandidatesBlock, bytesCollectedBlock, abortedFramesBlock, longOneRunsBlock, maxOneRunBlock);
        }

        /// <summary>
        /// Pushes one raw bit into the shift register and delay line, checks for a flag, and
        /// otherwise releases the bit that is now 8 bits old into unstuffing. A flag therefore
        /// never reaches ProcessDataBit as data, because its bits are still in the delay line when
        /// it is found.
        /// </summary>
        private void ProcessIncomingBit(int bit, out bool flagSeen, out bool frameCandidate, out bool abortSeen, out bool longOneRunSeen, out int oneRunLength, out int byteCountFromBit)
        {
            flagSeen = false;
            frameCandidate = false;
            abortSeen = false;
            longOneRunSeen = false;
            oneRunLength = 0;
            byteCountFromBit = 0;

            // Any nonzero input counts as a one.
            int normalizedBit = bit != 0 ? 1 : 0;
            // The mask keeps only the last 8 bits, so the register can be compared directly with a
            // byte pattern.
            flagShiftRegister = ((flagShiftRegister << 1) | normalizedBit) & 0xFF;
            // After a clear the count restarts at zero, so an exact flag needs 8 fresh bits and
            // two flags can't be matched on shared bits.
            if (flagShiftBitCount < 8)
            {
                flagShiftBitCount++;
            }

            // The new bit goes into the delay line before the checks so the fuzzy 9-bit test sees
            // it.
            AppendDelayedBit(normalizedBit);

            // Eight consecutive bits exactly equal to 01111110.
            bool exact7EFlag = flagShiftBitCount >= 8 && flagShiftRegister == Ax25Flag;
            // 0xFE here is seven older ones followed by the newest bit as zero; it goes down the
            // flag path as a non-exact flag.
            bool exactAbort = flagShiftBitCount >= 8 && flagShiftRegister == 0xFE;
            // True for 0xFE as well, and for a 9-bit zero, seven ones, zero pattern in the delay
            // line.
            bool fuzzy7EFlag = IsFuzzySevenOneFlag();
            if (exact7EFlag || exactAbort || fuzzy7EFlag)
            {
                // A non-exact flag is refused in the middle of a frame. The held bits are cleared
                // anyway, so those up to 9 bits never reach the frame, and the held ones count is
                // dropped.
                if (!ShouldAcceptDetectedFlag(exact7EFlag))
                {
                    fuzzyFlagsIgnored++;
                    dataConsecutiveOnes = 0;
                    ClearDelayedFlagDetector();
                    lastState = "ignored fuzzy consumed";
                    return;
                }

                // A bit ahead of an exact flag's eight is the frame's last data bit; it is released
                // first. Ones still counted before the flag belong to the frame; they must be
                // written out before HandleFlag closes it, or the frame loses its last bits.
                while (exact7EFlag && delayedBitCount > 8)
                {
                    // The delay line holds at most 9 bits, so this loop runs at most once; for
                    // non-exact flags nothing is released, and the clear below drops every held
                    // bit.
                    byteCountFromBit += ProcessDataBit(PopOldestDelayedBit(), out abortSeen, out longOneRunSeen, out frameCandidate, out oneRunLength);
                }

                // If more than six ones are held here, the frame is discarded instead of written.
                FlushPendingDataOnes();
                flagSeen = true;
                flagsSeen++;
                if (!exact7EFlag)
                {
                    fuzzyFlagsSeen++;
                }
                // A fuzzy flag is measured as 9 bits when HandleFlag works out the gap.
                frameCandidate = HandleFlag(!exact7EFlag);
                // The flag's bits are discarded rather than released, so they never become the
                // first data bits of the frame HandleFlag just opened.
                ClearDelayedFlagDetector();
                return;
            }

            // Without a flag, the delay line reaching 9 bits releases the oldest. This keeps 8
            // bits of lookahead, so every data bit is processed 8 bits after it arrived.
            while (delayedBitCount > FlagLookaheadBits)
            {
                int releasedBit = PopOldestDelayedBit();
                bool abortSeenFromBit;
                bool longOneRunFromBit;
                bool frameCandidateFromBit;
                int oneRunLengthFromBit;
                byteCountFromBit += ProcessDataBit(releasedBit, out abortSeenFromBit, out longOneRunFromBit, out frameCandidateFromBit, out oneRunLengthFromBit);

                if (frameCandidateFromBit)
                {
                    frameCandidate = true;
                }

                if (abortSeenFromBit)
                {
                    abortSeen = true;
                }

                if (longOneRunFromBit)
                {
                    longOneRunSeen = true;
                }

                if (oneRunLengthFromBit > oneRunLength)
                {
                    oneRunLength = oneRunLengthFromBit;
                }
            }
        }

        /// <summary>
        /// Exact flags are always accepted. A non-exact one is accepted only before any frame is
        /// open or when the open frame has no bit at all. For example, right after an opening flag,
        /// a fuzzy flag is still accepted; one bit later it is not.
        /// </summary>
        private bool ShouldAcceptDetectedFlag(bool exactFlag)
        {
            if (exactFlag)
            {
                return true;
            }

            if (!insideFrame)
            {
                return true;
            }

            if (currentFrameDataBits == 0 && frameByteCount == 0 && currentByteBitCount == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes bit stuffing from one released bit and returns how many frame bytes were
        /// completed, 0 or 1 in practice. Ones are only counted here; they reach the frame when the
        /// next zero shows what the run was.
        /// </summary>
        private int ProcessDataBit(int bit, out bool abortSeen, out bool longOneRunSeen, out bool frameCandidate, out int oneRunLength)
        {
            abortSeen = false;
            longOneRunSeen = false;
            frameCandidate = false;
            oneRunLength = 0;

            if (bit == 1)
            {
                dataConsecutiveOnes++;
                // A seventh one cannot come from valid stuffed data, so the frame ends here. Later
                // ones repeat the abort because the count restarts from zero after the reset.
                if (dataConsecutiveOnes > 6)
                {
                    abortedFrames++;
                    longOneRuns++;
                    abortSeen = true;
                    longOneRunSeen = true;
                    oneRunLength = dataConsecutiveOnes;
                    if (dataConsecutiveOnes > longestOneRun)
                    {
                        longestOneRun = dataConsecutiveOnes;
                    }
                    // The reset inside TryAbortFrameCandidate leaves the frame, so bits are
                    // dropped until the next accepted flag.
                    frameCandidate = TryAbortFrameCandidate("abort run " + oneRunLength.ToString());
                }

                // A one never completes a byte by itself, since held ones are written only later.
                return 0;
            }

            int addedBytes = 0;
            // Six ones and a zero in data position is the flag pattern reaching unstuffing, so it
            // is handled as an abort and the zero is not written.
            if (dataConsecutiveOnes == 6)
            {
                abortedFrames++;
                longOneRuns++;
                abortSeen = true;
                longOneRunSeen = true;
                oneRunLength = dataConsecutiveOnes;
                if (dataConsecutiveOnes > longestOneRun)
                {
                    longestOneRun = dataConsecutiveOnes;
                }
                frameCandidate = TryAbortFrameCandidate("abort before zero");
            }
            else if (dataConsecutiveOnes == 5)
            {
                // Five ones then a zero is a stuffing run: the ones are written and the zero is
                // dropped. For example, 1111101 becomes 111111.
                addedBytes += AddPendingOnesToFrame(5);
                stuffedZerosRemoved++;
                dataConsecutiveOnes = 0;
                lastState = insideFrame ? "unstuff" : "waiting";
            }
            else
            {
                // A run shorter than five is ordinary data: the held ones go in first, then the
                // zero, keeping bit order.
                if (dataConsecutiveOnes > 0)
                {
                    addedBytes += AddPendingOnesToFrame(dataConsecutiveOnes);
                    dataConsecutiveOnes = 0;
                }

                addedBytes += AddDataBitToFrame(0);
            }

            return addedBytes;
        }

        /// <summary>
        /// Closes the frame on an abort. A frame holding at least 128 data bits that isn't a flag
        /// shadow is first run through the full FCS search. The frame is dropped in every case, and
        /// the decoder waits for the next flag.
        /// </summary>
        private bool TryAbortFrameCandidate(string abortText)
        {
            bool frameCandidate = false;

            // Needs more data than a flag-closed frame: 128 bits here against 64 in HandleFlag.
            if (insideFrame && currentFrameDataBits >= MinimumCrcCandidateBytes * 8 && !IsCurrentFrameFlagShadow())
            {
                abortFrameCandidates++;
                frameCandidates++;
                TryCandidateCrcAcrossPhases();
                frameCandidate = true;
                lastState = abortText + " candidate";
            }
            else
            {
                lastState = abortText;
            }

            // false means bits are ignored until a flag reopens a frame.
            ResetFrameState(false);
            return frameCandidate;
        }

        /// <summary>
        /// Writes count ones in order and returns how many bytes they completed.
        /// </summary>
        private int AddPendingOnesToFrame(int count)
        {
            int addedBytes = 0;
            for (int i = 0; i < count; i++)
            {
                addedBytes += AddDataBitToFrame(1);
            }

            return addedBytes;
        }

        /// <summary>
        /// Writes held ones out before a flag closes the frame; without this, a frame ending in one
        /// to six ones would lose them.
        /// </summary>
        private void FlushPendingDataOnes()
        {
            if (dataConsecutiveOnes <= 0)
            {
                return;
            }

            // Too many held ones discard the partial frame without an FCS search; HandleFlag then
            // finds no open frame and only opens a new one.
            if (dataConsecutiveOnes > 6)
            {
                abortedFrames++;
                longOneRuns++;
                if (dataConsecutiveOnes > longestOneRun)
                {
                    longestOneRun = dataConsecutiveOnes;
                }
                ResetFrameState(false);
                return;
            }

            AddPendingOnesToFrame(dataConsecutiveOnes);
            dataConsecutiveOnes = 0;
        }

        /// <summary>
        /// Appends in arrival order. If the line is already full, the oldest bit is overwritten
        /// without being processed, although the release loop normally keeps the count at 8 or
        /// below between bits.
        /// </summary>
        private void AppendDelayedBit(int bit)
        {
            if (delayedBitCount < delayedBits.Length)
            {
                delayedBits[delayedBitCount] = bit;
                delayedBitCount++;
                return;
            }

            for (int i = 1; i < delayedBits.Length; i++)
            {
                delayedBits[i - 1] = delayedBits[i];
            }

            delayedBits[delayedBits.Length - 1] = bit;
            delayedBitCount = delayedBits.Length;
        }

        /// <summary>
        /// Shifts the remaining bits down one slot. Callers only pop when more than 8 bits are
        /// held, so the line is never empty here.
        /// </summary>
        private int PopOldestDelayedBit()
        {
            int bit = delayedBits[0];
            for (int i = 1; i < delayedBitCount; i++)
            {
                delayedBits[i - 1] = delayedBits[i];
            }

            delayedBitCount--;
            return bit;
        }

        /// <summary>
        /// Drops every lookahead bit and the flag history; the next exact flag needs 8 new bits.
        /// </summary>
        private void ClearDelayedFlagDetector()
        {
            delayedBitCount = 0;
            flagShiftRegister = 0;
            flagShiftBitCount = 0;
            Array.Clear(delayedBits, 0, delayedBits.Length);
        }

        /// <summary>
        /// Spots damaged flags: either the 0xFE shift-register pattern, or nine bits reading
        /// 0,1,1,1,1,1,1,1,0 oldest first (a flag with one extra one).
        /// </summary>
        private bool IsFuzzySevenOneFlag()
        {
            // The 0xFE pattern counts as fuzzy even when the delay line is short.
            if (flagShiftBitCount >= 8 && flagShiftRegister == 0xFE)
            {
                return true;
            }

            if (delayedBitCount < FlagLookaheadBits + 1)
            {
                return false;
            }

            // The delay line never holds more than 9 bits, so start is always 0 here and the
            // window is the whole line.
            int start = delayedBitCount - (FlagLookaheadBits + 1);
            if (delayedBits[start] != 0)
            {
                return false;
            }

            for (int i = start + 1; i <= start + 7; i++)
            {
                if (delayedBits[i] != 1)
                {
                    return false;
                }
            }

            // All nine bits must match; one extra or missing one anywhere fails the test.
            return delayedBits[start + 8] == 0;
        }

        /// <summary>
        /// Records the size of the frame a flag is about to close when either the raw gap or the
        /// data bits reach 64. It must run before HandleFlag clears the frame counters.
        /// </summary>
        private void UpdateWideGapDiagnostic(int rawFlagGapBits)
        {
            if (!insideFrame)
            {
                return;
            }

            // A gap of 64 raw bits qualifies even if unstuffing left fewer data bits, and the
            // reverse also holds.
            if (rawFlagGapBits < MinimumWideGapBits && currentFrameDataBits < MinimumWideGapBits)
            {
                return;
            }

            wideFlagGaps++;
            lastWideRawGapBits = rawFlagGapBits;
            lastWideDataBits = currentFrameDataBits;
            lastWideByteCount = frameByteCount;
            lastWideRemainderBits = currentByteBitCount;
            if (currentFrameDataBits > longestWideDataBits)
            {
                longestWideDataBits = currentFrameDataBits;
            }
        }

        /// <summary>
        /// Closes the open frame and immediately opens a new one, so a single flag both ends one
        /// frame and starts the next. A frame with at least 64 data bits is FCS-searched unless it
        /// looks like a run of flag bytes. Returns whether a candidate was evaluated.
        /// </summary>
        private bool HandleFlag(bool fuzzyFlag)
        {
            bool frameCandidate = false;
            // The fuzzy pattern spans 9 bits, so it is subtracted as 9.
            int flagLength = fuzzyFlag ? 9 : 8;
            // bitsSinceLastFlag includes this flag's own bits. For example, 100 data bits then an
            // exact flag gives 108, and a gap of 100.
            int gapBits = Math.Max(0, bitsSinceLastFlag - flagLength);
            string fuzzyPrefix = fuzzyFlag ? "fuzzy " : "";
            lastFlagGapBits = gapBits;

            // flagsSeen already includes this flag, so min and max gaps start from the second
            // flag, when a gap between two flags exists.
            if (flagsSeen > 1)
            {
                // Zero is treated as unset, so a stored gap of zero is replaced by the next gap.
                if (shortestFlagGapBits == 0 || gapBits < shortestFlagGapBits)
                {
                    shortestFlagGapBits = gapBits;
                }

                if (gapBits > longestFlagGapBits)
                {
                    longestFlagGapBits = gapBits;
                }
            }

            bitsSinceLastFlag = 0;
            // Must run before the reset at the end of this method, since it reads the frame's
            // counters.
            UpdateWideGapDiagnostic(gapBits);

            if (insideFrame)
            {
                // From 64 data bits (8 bytes) on, the frame is worth an FCS search.
                if (currentFrameDataBits >= MinimumWideGapBits)
                {
                    // A frame of repeated flag-like bytes is counted as short and skipped instead
                    // of searched.
                    if (IsCurrentFrameFlagShadow())
                    {
                        flagShadowFrames++;
                        shortFrames++;
                        lastState = fuzzyPrefix + "flag shadow gap " + gapBits.ToString();
                    }
                    else
                    {
                        frameCandidates++;
                        frameCandidate = true;
                        TryCandidateCrcAcrossPhases();
                        lastState = fuzzyPrefix + "frame candidate gap " + gapBits.ToString();
                    }
                }
                else if (currentFrameDataBits > 0 || frameByteCount > 0 || currentByteBitCount > 0)
                {
                    shortFrames++;
                    lastState = fuzzyPrefix + "short gap " + gapBits.ToString();
                }
                else
                {
                    lastState = fuzzyPrefix + "flag gap " + gapBits.ToString();
                }
            }
            else
            {
                lastState = fuzzyPrefix + "flag gap " + gapBits.ToString();
            }

            // Every accepted flag opens a fresh frame here, whether or not a frame was open
            // before.
            insideFrame = true;
            currentByte = 0;
            currentByteBitCount = 0;
            frameByteCount = 0;
            currentFrameDataBits = 0;
            dataConsecutiveOnes = 0;
            Array.Clear(frameBuffer, 0, frameBuffer.Length);
            Array.Clear(frameBitBuffer, 0, frameBitBuffer.Length);

            return frameCandidate;
        }

        /// <summary>
        /// Stores one unstuffed bit in the bit buffer and the byte being built. Returns 1 when it
        /// completes a byte. Bits arriving outside a frame are discarded.
        /// </summary>
        private int AddDataBitToFrame(int bit)
        {
            if (!insideFrame)
            {
                lastState = "waiting";
                return 0;
            }

            // The bit buffer is full: the bit is dropped and the frame restarts empty but stays
            // open, so collection goes on until the next flag.
            if (currentFrameDataBits >= MaxFrameBits)
            {
                abortedFrames++;
                ResetFrameState(true);
                lastState = "too long";
                return 0;
            }

            // Kept one per entry so the FCS search can repack the frame from any bit phase.
            frameBitBuffer[currentFrameDataBits] = (byte)(bit & 1);
            currentFrameDataBits++;

            // AX.25 sends bytes least significant bit first, so the first bit lands in bit 0. For
            // example, bits 1,1,0,0,0,0,0,0 give 0x03.
            currentByte |= ((bit & 1) << currentByteBitCount);
            currentByteBitCount++;

            if (currentByteBitCount < 8)
            {
                lastState = "collecting";
                return 0;
            }

            // Guards frameBuffer against overrun.
            if (frameByteCount < MaxFrameBytes)
            {
                frameBuffer[frameByteCount] = (byte)(currentByte & 0xFF);
                frameByteCount++;
                bytesCollected++;
                currentByte = 0;
                currentByteBitCount = 0;
                lastState = "byte";
                return 1;
            }

            abortedFrames++;
            ResetFrameState(true);
            lastState = "too long";
            return 0;
        }

        /// <summary>
        /// Searches the open frame for a valid AX.25 frame. It tries each bit phase 0 to 7, each
        /// start offset, and every length from the longest down to 16 bytes. For slices with strong
        /// headers it also tries every value of the missing tail bits. The best FCS-valid slice
        /// wins, or the best-scoring slice if none passed, and the result goes to
        /// StoreCandidateIfBetter.
        /// </summary>
        private void TryCandidateCrcAcrossPhases()
        {
            bool anySearched = false;
            bool crcCandidateSearched = false;
            bool anyCrcOk = false;
            int bestPhase = -1;
            int bestOffsetBytes = 0;
            int bestBytes = 0;
            int bestRemainderBits = 0;
            int bestCrcOkOffsetBytes = -1;
            int bestCrcOkBytes = 0;
            int bestCrcOkRemainderBits = 0;
            int bestCrcOkPhase = -1;
            int bestCrcOkTailPadBits = 0;
            int bestCrcOkTailPadValue = 0;
            string bestHex = "";
            int bestAddressScore = -1;
            string bestAddressText = "";
            string bestAddressQualityText = "";
            string bestTransformText = "";
            int bestCrcOkAddressScore = -1;
            string bestCrcOkHex = "";
            string bestCrcOkAddressText = "";
            string bestCrcOkAddressQualityText = "";
            string bestCrcOkTransformText = "";
            byte[] bestCrcOkFrameBytesWithFcs = Array.Empty<byte>();

            // Phase p drops the first p data bits before repacking, which recovers frames whose
            // opening flag was found a few bits off.
            for (int phase = 0; phase < 8; phase++)
            {
                // For example, 203 data bits at phase 3 leave 200 bits: 25 bytes with remainder 0.
                // At phase 0 they give 25 bytes with remainder 3.
                int availableBits = currentFrameDataBits - phase;
                if (availableBits < MinimumWideGapBits)
                {
                    continue;
                }

                // Extra bits past the 512-byte cap are ignored, and remainderBits is the partial
                // byte left at the end.
                int byteCount = Math.Min(MaxFrameBytes, availableBits / 8);
                int remainderBits = availableBits % 8;
                if (byteCount < MinimumAx25CandidateBytes)
                {
                    continue;
                }

                // Offsets stop where fewer than 8 bytes would remain. For example, 30 bytes allow
                // offsets 0 to 22.
                int maxStartOffsetBytes = Math.Min(MaxCandidateStartOffsetBytes, byteCount - MinimumAx25CandidateBytes);
                for (int offsetBytes = 0; offsetBytes <= maxStartOffsetBytes; offsetBytes++)
                {
                    // Re-extracted at every offset because the tail-padding pass below overwrites
                    // candidateBuffer with padded bytes.
                    ExtractCandidateBytes(phase, byteCount);

                    int candidateByteCount = byteCount - offsetBytes;
                    if (candidateByteCount < MinimumAx25CandidateBytes)
                    {
                        continue;
                    }

                    anySearched = true;
                    // The score, preview, quality and transform texts are built for every slice,
                    // even though only the best one is kept.
                    int addressScore = ScoreAx25HeaderCandidate(candidateBuffer, offsetBytes, candidateByteCount);
                    string addressText = BuildAx25AddressPreview(candidateBuffer, offsetBytes, candidateByteCount);
                    string addressQualityText = BuildAx25AddressQualityText(candidateBuffer, offsetBytes, candidateByteCount);
                    string transformText = BuildCandidateTransformText(candidateBuffer, offsetBytes, candidateByteCount);

                    // The first slice always wins, because the best starts at 0 bytes and score
                    // -1.
                    if (IsBetterCandidate(addressScore, candidateByteCount, offsetBytes, bestAddressScore, bestBytes, bestOffsetBytes))
                    {
                        bestPhase = phase;
                        bestOffsetBytes = offsetBytes;
                        bestBytes = candidateByteCount;
                        bestRemainderBits = remainderBits;
                        bestAddressScore = addressScore;
                        // Built now, while candidateBuffer still holds this unpadded slice.
                        bestHex = BuildCandidateHex(offsetBytes, candidateByteCount);
                        bestAddressText = addressText;
                        bestAddressQualityText = addressQualityText;
                        bestTransformText = transformText;
                    }

                    // Remembers that some slice was long enough for an FCS check, so a failed
                    // search reports "fail" rather than "short".
                    if (candidateByteCount >= MinimumCrcCandidateBytes)
                    {
                        crcCandidateSearched = true;
                    }

                    // Trying every shorter length lets trailing junk after the real FCS be
                    // ignored. Each matching length adds to crcOkCandidates, so one slice can
                    // count several times.
                    for (int crcCandidateBytes = candidateByteCount; crcCandidateBytes >= MinimumCrcCandidateBytes; crcCandidateBytes--)
                    {
                        if (ComputeAx25FcsResidue(candidateBuffer, offsetBytes, crcCandidateBytes) == Ax25GoodFcsResidue)
                        {
                            int crcOkAddressScore = ScoreAx25HeaderCandidate(candidateBuffer, offsetBytes, crcCandidateBytes);
                            string crcOkAddressText = BuildAx25AddressPreview(candidateBuffer, offsetBytes, crcCandidateBytes);
                            string crcOkAddressQualityText = BuildAx25AddressQualityText(candidateBuffer, offsetBytes, crcCandidateBytes);
                            string crcOkTransformText = BuildCandidateTransformText(candidateBuffer, offsetBytes, crcCandidateBytes);
                            crcOkCandidates++;
                            // The first match is always taken; later ones must rank higher by
                            // score, then length, then smaller offset.
                            if (!anyCrcOk || IsBetterCrcOkCandidate(crcOkAddressScore, crcCandidateBytes, offsetBytes, bestCrcOkAddressScore, bestCrcOkBytes, bestCrcOkOffsetBytes))
                            {
                                anyCrcOk = true;
                                bestCrcOkPhase = phase;
                                bestCrcOkOffsetBytes = offsetBytes;
                                bestCrcOkBytes = crcCandidateBytes;
                                bestCrcOkRemainderBits = remainderBits;
                                bestCrcOkTailPadBits = 0;
                                bestCrcOkTailPadValue = 0;
                                bestCrcOkAddressScore = crcOkAddressScore;
                                bestCrcOkHex = BuildCandidateHex(offsetBytes, crcCandidateBytes);
                                bestCrcOkAddressText = crcOkAddressText;
                                bestCrcOkAddressQualityText = crcOkAddressQualityText;
                                bestCrcOkTransformText = crcOkTransformText;
                                // Copied now, because the next offset or pad value overwrites
                                // candidateBuffer.
                                bestCrcOkFrameBytesWithFcs = CopyCandidateBytes(offsetBytes, crcCandidateBytes);
                            }
                        }
                    }

                    // Only slices with a strong header and a partial last byte get tail guessing,
                    // and only if one more byte still fits under the cap.
                    if (addressScore >= MinimumTailPadAddressScore && remainderBits > 0 && byteCount < MaxFrameBytes)
                    {
                        // For example, remainder 5 leaves 3 missing bits, so pad values 0 to 7 are
                        // each tried as those bits.
                        int tailPadBits = 8 - remainderBits;
                        int paddedTailValueCount = 1 << tailPadBits;
                        int paddedByteCount = byteCount + 1;
                        // The padded slice is one byte longer than the unpadded one at the same
                        // offset.
                        int paddedCandidateByteCount = paddedByteCount - offsetBytes;
                        if (paddedCandidateByteCount >= MinimumCrcCandidateBytes)
                        {
                            crcCandidateSearched = true;
                        }

                        for (int tailPadValue = 0; tailPadValue < paddedTailValueCount; tailPadValue++)
                        {
                            // Rebuilds the whole slice with one extra byte whose missing bits come
                            // from tailPadValue.
                            ExtractCandidateBytesWithTailPadding(phase, paddedByteCount, tailPadBits, tailPadValue);
                            for (int crcCandidateBytes = paddedCandidateByteCount; crcCandidateBytes >= MinimumCrcCandidateBytes; crcCandidateBytes--)
                            {
                                if (ComputeAx25FcsResidue(candidateBuffer, offsetBytes, crcCandidateBytes) == Ax25GoodFcsResidue)
                                {
                                    int crcOkAddressScore = ScoreAx25HeaderCandidate(candidateBuffer, offsetBytes, crcCandidateBytes);
                                    string crcOkAddressText = BuildAx25AddressPreview(candidateBuffer, offsetBytes, crcCandidateBytes);
                                    string crcOkAddressQualityText = BuildAx25AddressQualityText(candidateBuffer, offsetBytes, crcCandidateBytes);
                                    string crcOkTransformText = BuildCandidateTransformText(candidateBuffer, offsetBytes, crcCandidateBytes);
                                    crcOkCandidates++;
                                    if (!anyCrcOk || IsBetterCrcOkCandidate(crcOkAddressScore, crcCandidateBytes, offsetBytes, bestCrcOkAddressScore, bestCrcOkBytes, bestCrcOkOffsetBytes))
                                    {
                                        anyCrcOk = true;
                                        bestCrcOkPhase = phase;
                                        bestCrcOkOffsetBytes = offsetBytes;
                                        bestCrcOkBytes = crcCandidateBytes;
                                        bestCrcOkRemainderBits = remainderBits;
                                        bestCrcOkTailPadBits = tailPadBits;
                                        bestCrcOkTailPadValue = tailPadValue;
                                        bestCrcOkAddressScore = crcOkAddressScore;
                                        bestCrcOkHex = BuildCandidateHex(offsetBytes, crcCandidateBytes);
                                        bestCrcOkAddressText = crcOkAddressText;
                                        bestCrcOkAddressQualityText = crcOkAddressQualityText;
                                        bestCrcOkTransformText = crcOkTransformText;
                                        bestCrcOkFrameBytesWithFcs = CopyCandidateBytes(offsetBytes, crcCandidateBytes);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Any FCS-valid slice beats every slice that failed, whatever their header scores.
            if (anyCrcOk)
            {
                StoreCandidateIfBetter(bestCrcOkPhase, bestCrcOkOffsetBytes, bestCrcOkBytes, bestCrcOkRemainderBits, bestCrcOkTailPadBits, bestCrcOkTailPadValue, "ok", bestCrcOkHex, Math.Max(0, bestCrcOkAddressScore), bestCrcOkAddressText, bestCrcOkAddressQualityText, bestCrcOkTransformText, bestCrcOkFrameBytesWithFcs);
                return;
            }

            // anySearched stays false when every phase leaves fewer than 8 bytes; then nothing is
            // stored.
            if (anySearched)
            {
                // crcFailCandidates rises at most once for each frame searched.
                string crcStatus = crcCandidateSearched ? "fail" : "short";
                if (crcCandidateSearched)
                {
                    crcFailCandidates++;
                }
                StoreCandidateIfBetter(bestPhase, bestOffsetBytes, bestBytes, bestRemainderBits, 0, 0, crcStatus, bestHex, Math.Max(0, bestAddressScore), bestAddressText, bestAddressQualityText, bestTransformText, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// Keeps the best candidate across frames for diagnostics. Once "ok" has been stored, only
        /// a better "ok" can replace it. Any "ok" replaces a "fail" or "short". A failed candidate
        /// replaces another only when it ranks higher. Every "ok" frame is queued, whether or not it
        /// replaces the stored one.
        /// </summary>
        private void StoreCandidateIfBetter(int phase, int offsetBytes, int byteCount, int remainderBits, int tailPadBits, int tailPadValue, string crcStatus, string hex, int addressScore, string addressText, string addressQualityText, string transformText, byte[] frameBytesWithFcs)
        {
            // A zero-length result is never stored or queued.
            if (byteCount <= 0)
            {
                return;
            }

            // Statuses are compared without regard to case.
            bool candidateIsCrcOk = string.Equals(crcStatus, "ok", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(lastCandidateCrcStatus, "ok", StringComparison.OrdinalIgnoreCase))
            {
                if (candidateIsCrcOk && IsBetterCrcOkCandidate(addressScore, byteCount, offsetBytes, lastCandidateAddressScore, lastCandidateBytes, lastCandidateOffsetBytes))
                {
                    StoreCandidate(phase, offsetBytes, byteCount, remainderBits, tailPadBits, tailPadValue, crcStatus, hex, addressScore, addressText, addressQualityText, transformText, frameBytesWithFcs);
                }
                else if (candidateIsCrcOk)
                {
                    EnqueueDecodedFrameNoFcs(frameBytesWithFcs);
                }

                return;
            }

            if (candidateIsCrcOk)
            {
                StoreCandidate(phase, offsetBytes, byteCount, remainderBits, tailPadBits, tailPadValue, crcStatus, hex, addressScore, addressText, addressQualityText, transformText, frameBytesWithFcs);
                return;
            }

            if (string.Equals(lastCandidateCrcStatus, "none", StringComparison.OrdinalIgnoreCase) || IsBetterCandidate(addressScore, byteCount, offsetBytes, lastCandidateAddressScore, lastCandidateBytes, lastCandidateOffsetBytes))
            {
                StoreCandidate(phase, offsetBytes, byteCount, remainderBits, tailPadBits, tailPadValue, crcStatus, hex, addressScore, addressText, addressQualityText, transformText, frameBytesWithFcs);
            }
        }

        /// <summary>
        /// Overwrites every last-candidate field, clamping negatives to 0 and blank strings to
        /// their defaults. When the status is "ok" it also queues the frame.
        /// </summary>
        private void StoreCandidate(int phase, int offsetBytes, int byteCount, int remainderBits, int tailPadBits, int tailPadValue, string crcStatus, string hex, int addressScore, string addressText, string addressQualityText, string transformText, byte[] frameBytesWithFcs)
        {
            lastCandidatePhase = phase;
            lastCandidateOffsetBytes = Math.Max(0, offsetBytes);
            lastCandidateBytes = byteCount;
            lastCandidateRemainderBits = remainderBits;
            lastCandidateTailPadBits = Math.Max(0, tailPadBits);
            lastCandidateTailPadValue = Math.Max(0, tailPadValue);
            lastCandidateCrcStatus = string.IsNullOrWhiteSpace(crcStatus) ? "none" : crcStatus;
            lastCandidateHex = string.IsNullOrWhiteSpace(hex) ? "" : hex;
            lastCandidateAddressScore = Math.Max(0, addressScore);
            lastCandidateAddressText = string.IsNullOrWhiteSpace(addressText) ? "" : addressText;
            lastCandidateAddressQualityText = string.IsNullOrWhiteSpace(addressQualityText) ? "" : addressQualityText;
            lastCandidateTransformText = string.IsNullOrWhiteSpace(transformText) ? "" : transformText;

            // Together with StoreCandidateIfBetter, this makes each "ok" search result queue its
            // frame exactly once.
            if (string.Equals(lastCandidateCrcStatus, "ok", StringComparison.OrdinalIgnoreCase))
            {
                EnqueueDecodedFrameNoFcs(frameBytesWithFcs);
            }
        }

        /// <summary>
        /// Copies bytes out of candidateBuffer. Out-of-range requests return an empty array, which
        /// EnqueueDecodedFrameNoFcs ignores.
        /// </summary>
        private byte[] CopyCandidateBytes(int offsetBytes, int byteCount)
        {
            if (byteCount <= 0 || offsetBytes < 0 || offsetBytes + byteCount > candidateBuffer.Length)
            {
                return Array.Empty<byte>();
            }

            byte[] result = new byte[byteCount];
            Array.Copy(candidateBuffer, offsetBytes, result, 0, byteCount);
            return result;
        }

        /// <summary>
        /// Strips the two FCS bytes and queues the frame. The queue is capped at
        /// 16 entries, and the oldest are dropped.
        /// decodedFrameQueueTotal still counts every frame that was queued.
        /// </summary>
        private void EnqueueDecodedFrameNoFcs(byte[] frameBytesWithFcs)
        {
            if (frameBytesWithFcs == null || frameBytesWithFcs.Length < MinimumCrcCandidateBytes)
            {
                return;
            }

            int payloadByteCount = frameBytesWithFcs.Length - 2;
            // After the 16-byte check above the payload is at least 14 bytes; a 16-byte frame is
            // still rejected here.
            if (payloadByteCount < MinimumCrcCandidateBytes - 1)
            {
                return;
            }

            byte[] payload = new byte[payloadByteCount];
            // Keeps all but the last two bytes, which are the FCS.
            Array.Copy(frameBytesWithFcs, 0, payload, 0, payloadByteCount);

            decodedFrameQueue.Enqueue(payload);
            decodedFrameQueueTotal++;
            // Drops the oldest frames beyond 16, so a caller that dequeues too slowly loses the
            // earliest frames.
            while (decodedFrameQueue.Count > 16)
            {
                decodedFrameQueue.Dequeue();
            }
        }

        /// <summary>
        /// Decides whether the collected bytes are mostly leftover flag bits instead of a frame.
        /// Frames under 8 bytes never count as shadows. A header scoring 55 or more anywhere rules
        /// the frame out as a shadow. Otherwise either a high share of flag-like bytes or four
        /// adjacent flag-like pairs marks it as a shadow.
        /// </summary>
        private bool IsCurrentFrameFlagShadow()
        {
            if (frameByteCount < MinimumAx25CandidateBytes)
            {
                return false;
            }

            int bestAddressScore = 0;
            // Only offsets with 14 bytes left for two address fields are scored; frames of 8 to 13
            // bytes keep a best score of 0.
            for (int offsetBytes = 0; offsetBytes <= frameByteCount - 14; offsetBytes++)
            {
                int addressScore = ScoreAx25HeaderCandidate(frameBuffer, offsetBytes, frameByteCount - offsetBytes);
                if (addressScore > bestAddressScore)
                {
                    bestAddressScore = addressScore;
                }
            }

            // A plausible header anywhere outweighs any count of flag-like bytes.
            if (bestAddressScore >= 55)
            {
                return false;
            }

            // Counts across the whole frame, not only after the best header offset.
            int flagLikeBytes = 0;
            for (int offsetBytes = 0; offsetBytes < frameByteCount; offsetBytes++)
            {
                if (IsFlagLikeByte(frameBuffer[offsetBytes]))
                {
                    flagLikeBytes++;
                }
            }

            // 100 is used here as a percentage base: flag-like
            // bytes * 100 >= bytes * 60. Example: 6 of 10 bytes passes.
            if (flagLikeBytes >= 4 && flagLikeBytes * 100 >= frameByteCount * 60)
            {
                return true;
            }

            // Catches shadows whose flag-like bytes are bunched together but below 60 percent of
            // the frame.
            return IsFlagShadowSequence(frameBuffer, frameByteCount);
        }

        /// <summary>
        /// Counts adjacent pairs of flag-like bytes; at least 4 pairs means a shadow. For example,
        /// five 0x7E bytes in a row give 4 pairs, and 7E 00 7E 00 7E 00 gives none.
        /// </summary>
        private bool IsFlagShadowSequence(byte[] bytes, int byteCount)
        {
            if (bytes == null || byteCount < 6)
            {
                return false;
            }

            int adjacentFlagLikePairs = 0;
            // Pairs overlap, so each byte can be in two pairs.
            for (int i = 0; i < byteCount - 1; i++)
            {
                if (IsFlagLikeByte(bytes[i]) && IsFlagLikeByte(bytes[i + 1]))
                {
                    adjacentFlagLikePairs++;
                }
            }

            // Real repeated flags show up as adjacent 7E/FE/FF-ish pairs.
            // AX.25 protocol IDs such as F0 are deliberately not treated here.
            return adjacentFlagLikePairs >= 4;
        }

        /// <summary>
        /// Ranks FCS-valid slices by header score, then by length, then by the smaller start
        /// offset. For example, a slice scoring 150 at 20 bytes beats one scoring 140 at 40 bytes.
        /// </summary>
        private bool IsBetterCrcOkCandidate(int addressScore, int byteCount, int offsetBytes, int bestAddressScore, int bestByteCount, int bestOffsetBytes)
        {
            if (addressScore > bestAddressScore)
            {
                return true;
            }

            if (addressScore < bestAddressScore)
            {
                return false;
            }

            if (byteCount > bestByteCount)
            {
                return true;
            }

            if (byteCount < bestByteCount)
            {
                return false;
            }

            return offsetBytes < bestOffsetBytes;
        }

        /// <summary>
        /// Ranks slices with no FCS match. Being at least 16 bytes long beats anything shorter,
        /// then at least 14 bytes, then score, length and offset. For example, a 16-byte slice
        /// scoring 10 beats a 15-byte one scoring 120.
        /// </summary>
        private bool IsBetterCandidate(int addressScore, int byteCount, int offsetBytes, int bestAddressScore, int bestByteCount, int bestOffsetBytes)
        {
            bool candidateHasCrcLength = byteCount >= MinimumCrcCandidateBytes;
            bool bestHasCrcLength = bestByteCount >= MinimumCrcCandidateBytes;
            if (candidateHasCrcLength && !bestHasCrcLength)
            {
                return true;
            }

            if (!candidateHasCrcLength && bestHasCrcLength)
            {
                return false;
            }

            // 14 bytes is the length of two address fields, the least the header scorer accepts.
            bool candidateHasAx25DataLength = byteCount >= 14;
            bool bestHasAx25DataLength = bestByteCount >= 14;
            if (candidateHasAx25DataLength && !bestHasAx25DataLength)
            {
                return true;
            }

            if (!candidateHasAx25DataLength && bestHasAx25DataLength)
            {
                return false;
            }

            if (addressScore > bestAddressScore)
            {
                return true;
            }

            if (addressScore < bestAddressScore)
            {
                return false;
            }

            if (byteCount > bestByteCount)
            {
                return true;
            }

            if (byteCount < bestByteCount)
            {
                return false;
            }

            return offsetBytes < bestOffsetBytes;
        }

        /// <summary>
        /// Scores how much the 14 bytes at offset look like an AX.25 destination and source address
        /// pair, plus control and PID bonuses; the result is never below 0. For example, two
        /// six-letter callsigns whose SSID bytes are well formed give 74 + 70 = 144; control 0x03
        /// adds 10 and PID 0xF0 adds 12, for 166.
        /// </summary>
        private int ScoreAx25HeaderCandidate(byte[] bytes, int offset, int byteCount)
        {
            if (bytes == null || offset < 0 || byteCount < 14 || offset + 14 > bytes.Length)
            {
                return 0;
            }

            // AX.25 addresses are never allowed to start with the HDLC flag value.
            // This keeps leftover flag bytes from outscoring the real addresses.
            if (IsFlagLikeByte(bytes[offset]))
            {
                return 0;
            }

            // The destination must have its extension bit clear, since a source field follows it.
            Ax25AddressFieldMetrics destination = AnalyzeAx25AddressField(bytes, offset, true);
            Ax25AddressFieldMetrics source = AnalyzeAx25AddressField(bytes, offset + 7, false);

            int score = destination.Score + source.Score;
            int oddLowBits = destination.LowBitErrors + source.LowBitErrors;
            int invalidCharacters = destination.InvalidCharacters + source.InvalidCharacters;
            int flagLikeBytes = destination.FlagLikeBytes + source.FlagLikeBytes;

            // These penalties come on top of the per-field ones, so each bad byte costs twice.
            if (oddLowBits > 0)
            {
                score -= oddLowBits * 10;
            }

            if (invalidCharacters > 0)
            {
                score -= invalidCharacters * 10;
            }

            if (flagLikeBytes > 0)
            {
                score -= flagLikeBytes * 20;
            }

            // The byte after the two address fields is read as the control field when the slice is
            // long enough.
            if (byteCount > 14 && offset + 14 < bytes.Length)
            {
                byte control = bytes[offset + 14];
                // 0x03 is the AX.25 UI frame control value and gets the largest control bonus.
                if (control == 0x03)
                {
                    score += 10;
                }
                else if (control == 0x0F || control == 0x2F || control == 0x43 ||
                    control == 0x63 || control == 0x87 || control == 0xAF || control == 0xC3)
                {
                    score += 4;
                }

                // An even control byte earns a small bonus, but 0x03 itself does not get it.
                if ((control & 0x01) == 0)
                {
                    score += 2;
                }
            }

            // UI control followed by PID 0xF0 (no layer 3 protocol) gets a further bonus.
            if (byteCount > 15 && offset + 15 < bytes.Length && bytes[offset + 14] == 0x03 && bytes[offset + 15] == 0xF0)
            {
                score += 12;
            }

            // Penalties can push the sum below zero; clamping keeps all weak slices equal at 0.
            if (score < 0)
            {
                return 0;
            }

            return score;
        }

        /// <summary>
        /// Matches 0x7E, 0xFF, and the bytes that have a single zero bit in their top seven bits;
        /// 0x7F is not in the set.
        /// </summary>
        private bool IsFlagLikeByte(byte value)
        {
            return value == 0x7E || value == 0xBF || value == 0xDF || value == 0xEF || value == 0xF7 || value == 0xFB || value == 0xFD || value == 0xFE || value == 0xFF;
        }

        /// <summary>
        /// Scores one 7-byte address field: six callsign bytes and an SSID byte. A clean letter or
        /// digit byte earns 10, a space earns 8, and a byte with its low bit set or a bad character
        /// loses points. The SSID byte adds or subtracts depending on its bits.
        /// </summary>
        private Ax25AddressFieldMetrics AnalyzeAx25AddressField(byte[] bytes, int offset, bool expectMoreAddressFields)
        {
            int score = 0;
            int evenLowBits = 0;
            int lowBitErrors = 0;
            int validCharacters = 0;
            int invalidCharacters = 0;
            int flagLikeBytes = 0;

            // Only the six callsign bytes are checked here; the SSID byte follows.
            for (int i = 0; i < 6; i++)
            {
                byte value = bytes[offset + i];
                // AX.25 shifts callsign characters left by one bit, so a genuine callsign byte has
                // bit 0 clear.
                if ((value & 0x01) == 0)
                {
                    evenLowBits++;
                    score += 5;
                }
                else
                {
                    lowBitErrors++;
                    score -= 8;
                }

                // A flag-like byte costs 20 here on top of its other checks.
                if (IsFlagLikeByte(value))
                {
                    flagLikeBytes++;
                    score -= 20;
                }

                // Undoes the one-bit shift. For example, 0x82 gives 'A' and 0x40 gives the space
                // used for padding.
                char c = (char)(value >> 1);
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    validCharacters++;
                    score += 5;
                }
                else if (c == ' ')
                {
                    validCharacters++;
                    score += 3;
                }
                else
                {
                    invalidCharacters++;
                    score -= 8;
                }
            }

            // The seventh byte holds the SSID and the address extension bit.
            byte ssidByte = bytes[offset + 6];
            // Both bits of 0x60 should be set in a well-formed SSID byte; anything else loses 8.
            if ((ssidByte & 0x60) == 0x60)
            {
                score += 8;
            }
            else
            {
                score -= 8;
            }

            // A clear extension bit means another address field follows, which the destination
            // field requires.
            if (expectMoreAddressFields)
            {
                if ((ssidByte & 0x01) == 0)
                {
                    score += 6;
                }
                else
                {
                    score -= 10;
                }
            }
            else
            {
                // The source's extension bit is not checked, because digipeater addresses may
                // follow it; it always gets 2.
                score += 2;
            }

            return new Ax25AddressFieldMetrics(score, evenLowBits, lowBitErrors, validCharacters, invalidCharacters, flagLikeBytes);
        }

        /// <summary>
        /// Per-field tallies from AnalyzeAx25AddressField. The scorer reads the score, low-bit
        /// errors, invalid characters and flag-like bytes; the quality text also reads the even and
        /// valid counts.
        /// </summary>
        private readonly struct Ax25AddressFieldMetrics
        {
            public Ax25AddressFieldMetrics(int score, int evenLowBits, int lowBitErrors, int validCharacters, int invalidCharacters, int flagLikeBytes)
            {
                Score = score;
                EvenLowBits = evenLowBits;
                LowBitErrors = lowBitErrors;
                ValidCharacters = validCharacters;
                InvalidCharacters = invalidCharacters;
                FlagLikeBytes = flagLikeBytes;
            }

            public int Score { get; }
            public int EvenLowBits { get; }
            public int LowBitErrors { get; }
            public int ValidCharacters { get; }
            public int InvalidCharacters { get; }
            public int FlagLikeBytes { get; }
        }


        /// <summary>
        /// Summarizes both address fields over their 12 callsign bytes for diagnostics; anything
        /// shorter than 14 bytes reports "short".
        /// </summary>
        private string BuildAx25AddressQualityText(byte[] bytes, int offset, int byteCount)
        {
            if (bytes == null || offset < 0 || byteCount < 14 || offset + 14 > bytes.Length)
            {
                return "short";
            }

            Ax25AddressFieldMetrics destination = AnalyzeAx25AddressField(bytes, offset, true);
            Ax25AddressFieldMetrics source = AnalyzeAx25AddressField(bytes, offset + 7, false);

            int evenLowBits = destination.EvenLowBits + source.EvenLowBits;
            int oddLowBits = destination.LowBitErrors + source.LowBitErrors;
            int validCharacters = destination.ValidCharacters + source.ValidCharacters;
            int invalidCharacters = destination.InvalidCharacters + source.InvalidCharacters;
            int flagLikeBytes = destination.FlagLikeBytes + source.FlagLikeBytes;

            // For example: "even 12/12, odd 0, valid 12/12, bad 0, flag 0".
            return "even " + evenLowBits.ToString() + "/12, odd " + oddLowBits.ToString() + ", valid " + validCharacters.ToString() + "/12, bad " + invalidCharacters.ToString() + ", flag " + flagLikeBytes.ToString();
        }

        /// <summary>
        /// Byte transforms tried on a candidate header to see whether inverted polarity or reversed
        /// bit order would score better.
        /// </summary>
        private enum CandidateTransformMode
        {
            Normal,
            Inverted,
            BitReversed,
            InvertedBitReversed
        }

        /// <summary>
        /// Scores the slice as received and under three transforms, then reports the best mode with
        /// all four scores. It is for diagnostics only; candidate choice uses the untransformed
        /// score.
        /// </summary>
        private string BuildCandidateTransformText(byte[] bytes, int offset, int byteCount)
        {
            if (bytes == null || offset < 0 || byteCount < 14 || offset + 14 > bytes.Length)
            {
                return "short";
            }

            int normalScore = ScoreAx25HeaderCandidate(bytes, offset, byteCount);
            int invertedScore = ScoreTransformedCandidate(bytes, offset, byteCount, CandidateTransformMode.Inverted);
            int bitReversedScore = ScoreTransformedCandidate(bytes, offset, byteCount, CandidateTransformMode.BitReversed);
            int invertedBitReversedScore = ScoreTransformedCandidate(bytes, offset, byteCount, CandidateTransformMode.InvertedBitReversed);

            string bestMode = "normal";
            int bestScore = normalScore;
            // Strict comparisons mean ties keep the earlier mode, so "normal" wins every tie.
            if (invertedScore > bestScore)
            {
                bestMode = "invert";
                bestScore = invertedScore;
            }
            if (bitReversedScore > bestScore)
            {
                bestMode = "reverse";
                bestScore = bitReversedScore;
            }
            if (invertedBitReversedScore > bestScore)
            {
                bestMode = "invrev";
                bestScore = invertedBitReversedScore;
            }

            return "best " + bestMode + " " + bestScore.ToString() + ", normal " + normalScore.ToString() + ", invert " + invertedScore.ToString() + ", reverse " + bitReversedScore.ToString() + ", invrev " + invertedBitReversedScore.ToString();
        }

        /// <summary>
        /// Builds a transformed copy of up to 512 bytes from offset and scores it from offset 0.
        /// Callers keep offset plus byteCount inside the source array.
        /// </summary>
        private int ScoreTransformedCandidate(byte[] bytes, int offset, int byteCount, CandidateTransformMode transformMode)
        {
            if (bytes == null || offset < 0 || byteCount < 14 || offset + 14 > bytes.Length)
            {
                return 0;
            }

            // The copy is capped at MaxFrameBytes bytes.
            int safeByteCount = Math.Min(byteCount, MaxFrameBytes);
            byte[] transformed = new byte[safeByteCount];
            for (int i = 0; i < safeByteCount; i++)
            {
                transformed[i] = TransformCandidateByte(bytes[offset + i], transformMode);
            }

            return ScoreAx25HeaderCandidate(transformed, 0, safeByteCount);
        }

        /// <summary>
        /// Inversion flips every bit; the combined mode inverts first and then reverses.
        /// </summary>
        private byte TransformCandidateByte(byte value, CandidateTransformMode transformMode)
        {
            switch (transformMode)
            {
                case CandidateTransformMode.Inverted:
                    return (byte)(value ^ 0xFF);
                case CandidateTransformMode.BitReversed:
                    return ReverseByteBits(value);
                case CandidateTransformMode.InvertedBitReversed:
                    return ReverseByteBits((byte)(value ^ 0xFF));
                default:
                    return value;
            }
        }

        /// <summary>
        /// Mirrors the bit order. For example, 0x01 becomes 0x80 and 0x03 becomes 0xC0.
        /// </summary>
        private byte ReverseByteBits(byte value)
        {
            int reversed = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bit i of the input ends up as bit 7 - i of the result.
                reversed = (reversed << 1) | ((value >> i) & 0x01);
            }

            return (byte)(reversed & 0xFF);
        }

        /// <summary>
        /// Formats the header as "source&gt;destination", or "short" when fewer than 14 bytes are
        /// available.
        /// </summary>
        private string BuildAx25AddressPreview(byte[] bytes, int offset, int byteCount)
        {
            if (bytes == null || offset < 0 || byteCount < 14 || offset + 14 > bytes.Length)
            {
                return "short";
            }

            string destination = DecodeAx25Address(bytes, offset);
            string source = DecodeAx25Address(bytes, offset + 7);
            // Source comes first even though the destination field comes first in the bytes.
            return source + ">" + destination;
        }

        /// <summary>
        /// Decodes one address field to text: padding spaces are dropped, other characters outside
        /// A-Z and 0-9 become '?', and a nonzero SSID is appended after a dash.
        /// </summary>
        private string DecodeAx25Address(byte[] bytes, int offset)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for (int i = 0; i < 6; i++)
            {
                // The one-bit shift is undone before the character is checked.
                char c = (char)(bytes[offset + i] >> 1);
                if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9')
                {
                    sb.Append(c);
                }
                else if (c != ' ')
                {
                    sb.Append('?');
                }
            }

            // A field made only of spaces still shows as "?" instead of an empty string.
            if (sb.Length == 0)
            {
                sb.Append('?');
            }

            // The SSID sits in bits 1 to 4 of the seventh byte. For example, 0x64 gives (0x64 >>
            // 1) & 0x0F = 2, shown as "-2".
            int ssid = (bytes[offset + 6] >> 1) & 0x0F;
            if (ssid != 0)
            {
                sb.Append('-');
                sb.Append(ssid.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Repacks byteCount bytes LSB first from the bit buffer, starting at bit phase. The whole
        /// buffer is cleared first, so bytes past byteCount read as zero.
        /// </summary>
        private void ExtractCandidateBytes(int phase, int byteCount)
        {
            Array.Clear(candidateBuffer, 0, candidateBuffer.Length);
            for (int i = 0; i < byteCount; i++)
            {
                int value = 0;
                int bitBase = phase + i * 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    int bitIndex = bitBase + bit;
                    // Callers ask only for whole bytes, so this stop only guards against reading
                    // past the collected bits.
                    if (bitIndex >= currentFrameDataBits)
                    {
                        break;
                    }

                    value |= (frameBitBuffer[bitIndex] & 0x01) << bit;
                }

                candidateBuffer[i] = (byte)(value & 0xFF);
            }
        }

        /// <summary>
        /// Same repacking, but the bits past the end of the frame are taken from tailPadValue, at
        /// most tailPadBits of them. This lets the FCS search try each guess for the final partial
        /// byte.
        /// </summary>
        private void ExtractCandidateBytesWithTailPadding(int phase, int byteCount, int tailPadBits, int tailPadValue)
        {
            Array.Clear(candidateBuffer, 0, candidateBuffer.Length);
            for (int i = 0; i < byteCount; i++)
            {
                int value = 0;
                int bitBase = phase + i * 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    int bitIndex = bitBase + bit;
                    int outputBit;
                    if (bitIndex < currentFrameDataBits)
                    {
                        outputBit = frameBitBuffer[bitIndex] & 0x01;
                    }
                    else
                    {
                        // Zero for the first missing bit; pad bits beyond tailPadBits are left as
                        // zero.
                        int paddedBitIndex = bitIndex - currentFrameDataBits;
                        if (paddedBitIndex < 0 || paddedBitIndex >= tailPadBits)
                        {
                            break;
                        }

                        // Bit k of tailPadValue fills the k-th missing bit. For example, with 3
                        // pad bits, value 5 supplies 1, 0, 1.
                        outputBit = (tailPadValue >> paddedBitIndex) & 0x01;
                    }

                    value |= outputBit << bit;
                }

                candidateBuffer[i] = (byte)(value & 0xFF);
            }
        }

        /// <summary>
        /// Runs the reflected CRC-16 used for the AX.25 FCS over byteCount bytes from offset. The
        /// caller compares the result with Ax25GoodFcsResidue instead of extracting the FCS.
        /// </summary>
        private ushort ComputeAx25FcsResidue(byte[] bytes, int offset, int byteCount)
        {
            // Starts at all ones, and the FCS bytes are fed through like data; the fixed good
            // residue comes from that.
            ushort crc = 0xFFFF;
            for (int i = 0; i < byteCount; i++)
            {
                crc ^= bytes[offset + i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        // 0x8408 is the bit-reversed form of the CRC-CCITT polynomial, matching
                        // the LSB-first bit order.
                        crc = (ushort)((crc >> 1) ^ 0x8408);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                }
            }

            return crc;
        }

        /// <summary>
        /// Formats the first 20 bytes of candidateBuffer at offset as spaced hex, adding " ..."
        /// when the slice is longer. It reads whatever the buffer holds at that moment, so it must
        /// run before the buffer is refilled.
        /// </summary>
        private string BuildCandidateHex(int offset, int byteCount)
        {
            int previewBytes = Math.Min(byteCount, 20);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(previewBytes * 3);
            for (int i = 0; i < previewBytes; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }

                // Each byte is written as two uppercase hex digits.
                sb.Append(candidateBuffer[offset + i].ToString("X2"));
            }

            if (byteCount > previewBytes)
            {
                sb.Append(" ...");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Empties the current frame and its held ones. keepInsideFrame true lets an overlong frame
        /// start over without waiting for a flag; false makes data bits be ignored until the next
        /// accepted flag.
        /// </summary>
        private void ResetFrameState(bool keepInsideFrame)
        {
            insideFrame = keepInsideFrame;
            dataConsecutiveOnes = 0;
            currentByte = 0;
            currentByteBitCount = 0;
            frameByteCount = 0;
            currentFrameDataBits = 0;
            Array.Clear(frameBuffer, 0, frameBuffer.Length);
            Array.Clear(frameBitBuffer, 0, frameBitBuffer.Length);
        }

        /// <summary>
        /// Builds a single-line status summary from the counters, the constants and the last stored
        /// candidate. The fixed feature labels in the middle are literal text and don't read any
        /// setting.
        /// </summary>
        public string BuildDiagnosticText()
        {
            return "ax25 flags " + flagsSeen.ToString() +
                   ", fuzzy " + fuzzyFlagsSeen.ToString() +
                   ", shadow " + flagShadowFrames.ToString() +
                   ", fuzzy ignored " + fuzzyFlagsIgnored.ToString() +
                   ", overrun 11111110, shadow filter on, fuzzy strict guard on, fuzzy consume on, abort candidate on" +
                   ", cand min " + MinimumAx25CandidateBytes.ToString() +
                   ", crc min " + MinimumCrcCandidateBytes.ToString() +
                   ", scan max " + MaxCandidateStartOffsetBytes.ToString() +
                   ", wide min " + MinimumWideGapBits.ToString() +
                   ", frames " + frameCandidates.ToString() +
                   ", abort cand " + abortFrameCandidates.ToString() +
                   ", bytes " + bytesCollected.ToString() +
                   ", current " + frameByteCount.ToString() +
                   ", curbits " + currentFrameDataBits.ToString() +
                   ", short " + shortFrames.ToString() +
                   ", gap last " + lastFlagGapBits.ToString() +
                   ", gap min " + shortestFlagGapBits.ToString() +
                   ", gap max " + longestFlagGapBits.ToString() +
                   ", wide " + wideFlagGaps.ToString() +
                   ", wide raw " + lastWideRawGapBits.ToString() +
                   ", wide bits " + lastWideDataBits.ToString() +
                   ", wide bytes " + lastWideByteCount.ToString() +
                   ", wide rem " + lastWideRemainderBits.ToString() +
                   ", wide max " + longestWideDataBits.ToString() +
                   ", cand phase " + lastCandidatePhase.ToString() +
                   ", cand off " + lastCandidateOffsetBytes.ToString() +
                   ", cand bytes " + lastCandidateBytes.ToString() +
                   ", cand rem " + lastCandidateRemainderBits.ToString() +
                   ", cand pad " + lastCandidateTailPadBits.ToString() + "/" + lastCandidateTailPadValue.ToString() +
                   ", cand crc " + lastCandidateCrcStatus +
                   ", cand best crc-address-tailpad" +
                   ", addr score " + lastCandidateAddressScore.ToString() +
                   ", addr qual " + lastCandidateAddressQualityText +
                   ", addr mode " + lastCandidateTransformText +
                   ", addr " + lastCandidateAddressText +
                   ", cand hex " + lastCandidateHex +
                   ", unstuff " + stuffedZerosRemoved.ToString() +
                   ", abort " + abortedFrames.ToString() +
                   ", long1 " + longOneRuns.ToString() +
                   ", max1 " + longestOneRun.ToString() +
                   ", crc ok " + crcOkCandidates.ToString() +
                   ", crc fail " + crcFailCandidates.ToString() +
                   ", rx queued " + decodedFrameQueue.Count.ToString() +
                   ", rx total " + decodedFrameQueueTotal.ToString() +
                   ", state " + lastState;
        }
    }
}
