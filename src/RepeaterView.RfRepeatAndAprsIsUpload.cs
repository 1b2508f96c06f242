/*
 * Implements the repeater's outbound side: RF repeats handed to a subscriber through the
 * RfRepeatRequested event, and APRS-IS uploads queued, rate-limited and sent over a TCP connection
 * that rotates through the configured servers. TryQueueAprsIsUpload validates a frame, rejects
 * duplicates and enqueues it with priority ordering, then starts a timer. Each tick keeps the
 * connection alive, sends at most one queued upload that passes the global and per-source rate
 * limits, and records its duplicate key afterwards. The two paths keep separate queues and
 * timestamp histories but follow the same pattern of prune, check, send, remember and retry.
 * Shared throttle timestamps limit how often WAIT lines are written to the log.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using DataFormats = System.Windows.Forms.DataFormats;
using KeysEventArgs = System.Windows.Forms.KeyEventArgs;

namespace PacketConsolePro
{
    public partial class RepeaterView : UserControl
    {
        /// <summary>
        /// Decides whether a queued upload may be sent now by checking the global limit first and
        /// the per-source limit second. Nothing is recorded here; RememberAprsIsUploadTransmit
        /// counts a send only after it succeeds. A null pending entry is allowed and is logged with
        /// empty source and path.
        /// </summary>
        private bool IsAprsIsUploadRateAvailable(PendingAprsIsUpload pending)
        {
            DateTime nowUtc = DateTime.UtcNow;

            // Old timestamps are dropped first so that Count reflects only sends still inside
            // RateLimitWindow.
            PruneRateLimitQueue(aprsIsUploadTransmitTimes, nowUtc);

            if (aprsIsUploadTransmitTimes.Count >= MaxAprsIsUploadsPerMinute)
            {
                // Both rate branches share lastAprsIsRateLimitLogUtc, so at most one IS WAIT line
                // is written per throttle interval, whichever limit was hit. This matters because
                // the tick can call this once for every queued entry.
                if ((nowUtc - lastAprsIsRateLimitLogUtc).TotalSeconds >= RepeaterWaitLogThrottleSeconds)
                {
                    lastAprsIsRateLimitLogUtc = nowUtc;

                    AddRepeaterLog(
                        "IS WAIT",
                        pending == null ? string.Empty : pending.Source,
                        pending == null ? string.Empty : pending.Path,
                        "rate limit " + MaxAprsIsUploadsPerMinute.ToString(CultureInfo.InvariantCulture) + "/min");
                }

                return false;
            }

            // This check is reached only when the global limit still has room. A sender whose
            // callsign normalizes to blank is never limited per source.
            if (!IsSourceRateAvailable(
                    aprsIsUploadTransmitTimesBySource,
                    pending == null ? string.Empty : pending.Source,
                    MaxAprsIsUploadsPerSourcePerMinute,
                    nowUtc))
            {
                if ((nowUtc - lastAprsIsRateLimitLogUtc).TotalSeconds >= RepeaterWaitLogThrottleSeconds)
                {
                    lastAprsIsRateLimitLogUtc = nowUtc;

                    AddRepeaterLog(
                        "IS WAIT",
                        pending == null ? string.Empty : pending.Source,
                        pending == null ? string.Empty : pending.Path,
                        "source rate limit " + MaxAprsIsUploadsPerSourcePerMinute.ToString(CultureInfo.InvariantCulture) + "/min");
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Records a successful upload in both the global queue and the per-source queue, stamped
        /// with the same time. Pruning before the enqueue stops the global queue from growing
        /// without bound between checks.
        /// </summary>
        private void RememberAprsIsUploadTransmit(DateTime nowUtc, string source)
        {
            PruneRateLimitQueue(aprsIsUploadTransmitTimes, nowUtc);
            aprsIsUploadTransmitTimes.Enqueue(nowUtc);

            RememberSourceRate(aprsIsUploadTransmitTimesBySource, source, nowUtc);
        }

        /// <summary>
        /// Returns true without looking at any history when the map is missing, when the limit is
        /// zero or negative, when the normalized source is blank, or when the source has no queue
        /// yet. Otherwise it prunes that source's queue and compares what remains against the
        /// limit. Queues that become empty stay in the map until PruneSourceRateMap removes them.
        /// </summary>
        private static bool IsSourceRateAvailable(
            Dictionary<string, Queue<DateTime>> sourceRateMap,
            string source,
            int maximumPerMinute,
            DateTime nowUtc)
        {
            if (sourceRateMap == null || maximumPerMinute <= 0)
            {
                return true;
            }

            // The key is normalized here and in RememberSourceRate in the same way, so a check and
            // the matching record always land on the same entry.
            string normalized = NormalizeCallsignLikeText(source);

            if (string.IsNullOrWhiteSpace(normalized))
            {
                return true;
            }

            Queue<DateTime> queue;

            if (!sourceRateMap.TryGetValue(normalized, out queue) || queue == null)
            {
                return true;
            }

            PruneRateLimitQueue(queue, nowUtc);
            return queue.Count < maximumPerMinute;
        }

        /// <summary>
        /// Creates a source's queue the first time that source transmits, then prunes it and
        /// appends the send time. Blank sources are not tracked, which matches
        /// IsSourceRateAvailable treating them as always available.
        /// </summary>
        private static void RememberSourceRate(
            Dictionary<string, Queue<DateTime>> sourceRateMap,
            string source,
            DateTime nowUtc)
        {
            if (sourceRateMap == null)
            {
                return;
            }

            string normalized = NormalizeCallsignLikeText(source);

            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            Queue<DateTime> queue;

            if (!sourceRateMap.TryGetValue(normalized, out queue) || queue == null)
            {
                queue = new Queue<DateTime>();
                sourceRateMap[normalized] = queue;
            }

            PruneRateLimitQueue(queue, nowUtc);
            queue.Enqueue(nowUtc);
        }

        /// <summary>
        /// Prunes every source queue and deletes the keys whose queue is empty or null, so sources
        /// that have gone quiet do not build up in the map. Keys are gathered first and removed
        /// afterwards because changing a Dictionary while a foreach runs over it throws.
        /// </summary>
        private static void PruneSourceRateMap(Dictionary<string, Queue<DateTime>> sourceRateMap, DateTime nowUtc)
        {
            if (sourceRateMap == null || sourceRateMap.Count == 0)
            {
                return;
            }

            List<string> emptyKeys = new List<string>();

            foreach (KeyValuePair<string, Queue<DateTime>> item in sourceRateMap)
            {
                PruneRateLimitQueue(item.Value, nowUtc);

                if (item.Value == null || item.Value.Count == 0)
                {
                    emptyKeys.Add(item.Key);
                }
            }

            foreach (string key in emptyKeys)
            {
                sourceRateMap.Remove(key);
            }
        }

        /// <summary>
        /// Removes entries from the front while they are older than RateLimitWindow. Stopping at
        /// the first newer entry is correct because every caller enqueues the current time, so the
        /// queue stays in time order. For example, if the window were 60 s and the entries were at
        /// 0, 30 and 70 s, then at 100 s the first two (100 s and 70 s old) are removed and 70 s
        /// stays.
        /// </summary>
        private static void PruneRateLimitQueue(Queue<DateTime> queue, DateTime nowUtc)
        {
            if (queue == null)
            {
                return;
            }

            while (queue.Count > 0 && nowUtc - queue.Peek() > RateLimitWindow)
            {
                queue.Dequeue();
            }
        }

        /// <summary>
        /// Holds RF repeats until the channel has been quiet for the configured idle time after the
        /// last recorded RF activity. An idle time of zero or less, or no activity recorded yet
        /// (MinValue), means the channel counts as idle at once. With 500 ms and activity at time
        /// t, a check at t+300 ms returns false and a check at t+500 ms returns true.
        /// </summary>
        private bool IsChannelIdleForRfRepeat(PendingRfRepeat pending)
        {
            RepeaterSettings settings = GetCurrentSettings();
            int idleMs = Math.Max(0, settings.IdleTimeMs);

            if (idleMs <= 0)
            {
                return true;
            }

            if (lastRfActivityUtc == DateTime.MinValue)
            {
                return true;
            }

            DateTime nowUtc = DateTime.UtcNow;
            DateTime idleDueUtc = lastRfActivityUtc.AddMilliseconds(idleMs);

            if (nowUtc >= idleDueUtc)
            {
                return true;
            }

            // The wait message is throttled on its own timestamp so that repeated polls while the
            // channel is busy do not flood the log.
            if ((nowUtc - lastRfIdleWaitLogUtc).TotalSeconds >= RepeaterWaitLogThrottleSeconds)
            {
                lastRfIdleWaitLogUtc = nowUtc;

                AddRepeaterLog(
                    "RF WAIT",
                    pending == null ? string.Empty : pending.Source,
                    pending == null ? string.Empty : pending.RepeatedPath,
                    "waiting for channel idle");
            }

            return false;
        }


        /// <summary>
        /// Passes one pending repeat to the RfRepeatRequested subscriber and turns what the
        /// subscriber reports into success, retry or drop. With no subscriber, the repeat goes
        /// through the failure path and counts as an attempt.
        /// </summary>
        private void DispatchRfRepeatRequest(PendingRfRepeat pending)
        {
            EventHandler<RepeaterRfRepeatRequestEventArgs> handler = RfRepeatRequested;

            if (handler == null)
            {
                HandleRfOutputFailure(pending, "no RF output handler");

                return;
            }

            // AttemptCount holds earlier failures, so the first dispatch logs attempt 1. Max
            // guards against a negative count.
            int attempt = Math.Max(1, pending.AttemptCount + 1);

            AddRepeaterLog(
                "TX REQ",
                pending.Source,
                pending.RepeatedPath,
                "attempt " + attempt.ToString(CultureInfo.InvariantCulture) +
                ", TX delay " + pending.TxDelayMs.ToString(CultureInfo.InvariantCulture) +
                " ms, estimated total " + pending.EstimatedTxMs.ToString(CultureInfo.InvariantCulture) +
                " ms");

            RepeaterRfRepeatRequestEventArgs args = new RepeaterRfRepeatRequestEventArgs(
                pending.Source,
                pending.Destination,
                pending.RepeatedPath,
                pending.InformationText,
                pending.TxDelayMs,
                pending.MaxTxMs);

            try
            {
                handler(this, args);

                // Only a send that was attempted and then failed counts as a failure. A handler
                // that leaves SendAttempted false falls through and is recorded as transmitted.
                if (args.SendAttempted && !args.SendSucceeded)
                {
                    HandleRfOutputFailure(
                        pending,
                        string.IsNullOrWhiteSpace(args.FailureReason) ? "unknown error" : args.FailureReason);

                    return;
                }

                DateTime nowUtc = DateTime.UtcNow;

                // Treating our own transmission as RF activity makes the next queued repeat wait
                // out the idle time again. It also feeds the RF rate history.
                lastRfActivityUtc = nowUtc;
                RememberRfRepeatTransmit(nowUtc, pending.Source);
                IncrementTxRepeat(pending.Source, pending.RepeatedPath);
            }
            catch (Exception ex)
            {
                // An exception thrown by the subscriber is handled like a reported failure, so it
                // goes through the same retry count.
                HandleRfOutputFailure(pending, ex.Message);
            }
        }

        /// <summary>
        /// Puts a failed repeat back at the end of the RF queue with a later due time until
        /// MaxRfOutputRetryCount retries have been used, and after that counts it as dropped. With
        /// a maximum of 2, the counts go 0→1 and 1→2 with a requeue each time, and the third
        /// failure drops it with "after 3 attempts".
        /// </summary>
        private void HandleRfOutputFailure(PendingRfRepeat pending, string reason)
        {
            if (pending == null)
            {
                return;
            }

            string cleanReason = string.IsNullOrWhiteSpace(reason) ? "unknown error" : reason.Trim();

            if (pending.AttemptCount < MaxRfOutputRetryCount)
            {
                pending.AttemptCount++;
                // The repeat keeps its original CreatedUtc, so PruneExpiredRfRepeatQueue can still
                // expire it while it waits to be retried.
                pending.DueTimeUtc = DateTime.UtcNow.Add(RfOutputRetryDelay);
                rfRepeatQueue.Enqueue(pending);

                AddRepeaterLog(
                    "RF RETRY",
                    pending.Source,
                    pending.RepeatedPath,
                    cleanReason + ", retry " +
                    pending.AttemptCount.ToString(CultureInfo.InvariantCulture) + "/" +
                    MaxRfOutputRetryCount.ToString(CultureInfo.InvariantCulture));

                UpdateRuntimeStatusText();
                // The timer is restarted because it may have stopped when the queue emptied before
                // this requeue.
                EnsureRfRepeatTimer();

                return;
            }

            IncrementDropped(
                pending.Source,
                pending.RepeatedPath,
                "RF output failed after " +
                (pending.AttemptCount + 1).ToString(CultureInfo.InvariantCulture) +
                " attempts: " + cleanReason);
        }

        /// <summary>
        /// Clears pending repeats and the rate history, and resets both log throttles to MinValue
        /// so that the next wait condition is logged at once.
        /// </summary>
        private void ClearRfRepeatQueue()
        {
            rfRepeatQueue.Clear();
            rfRepeatTransmitTimes.Clear();
            rfRepeatTransmitTimesBySource.Clear();
            lastRfIdleWaitLogUtc = DateTime.MinValue;
            lastRfRateLimitLogUtc = DateTime.MinValue;

            if (rfRepeatTimer != null)
            {
                rfRepeatTimer.Stop();
            }

            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Drops repeats from the head of the queue that were created more than
        /// MaxRfRepeatQueuedAge ago. It looks only at the head and stops at the first null entry,
        /// unstamped entry or fresh entry. An expired entry behind a fresh one, for example a
        /// retried repeat that went to the back, stays until it reaches the head.
        /// </summary>
        private void PruneExpiredRfRepeatQueue()
        {
            DateTime nowUtc = DateTime.UtcNow;
            bool changed = false;

            while (rfRepeatQueue.Count > 0)
            {
                PendingRfRepeat candidate = rfRepeatQueue.Peek();

                if (candidate == null || candidate.CreatedUtc == DateTime.MinValue)
                {
                    break;
                }

                if (nowUtc - candidate.CreatedUtc <= MaxRfRepeatQueuedAge)
                {
                    break;
                }

                rfRepeatQueue.Dequeue();
                changed = true;

                AddRepeaterLog(
                    "RF DROP",
                    candidate.Source,
                    candidate.RepeatedPath,
                    "queued repeat expired");
            }

            if (changed)
            {
                UpdateRuntimeStatusText();
            }
        }
        /// <summary>
        /// The APRS-only checkbox and a mode name containing "APRS" both require APRS-looking
        /// information. Any other mode, including one containing "AX.25 UI", accepts every frame.
        /// </summary>
        private bool IsFrameAcceptedBySelectedMode(string informationText)
        {
            if (aprsUiOnlyCheckBox != null && aprsUiOnlyCheckBox.Checked)
            {
                if (!LooksLikeAprsInformation(informationText))
                {
                    return false;
                }
            }

            string selectedMode = GetSelectedComboText(modeComboBox);

            if (selectedMode.IndexOf("APRS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return LooksLikeAprsInformation(informationText);
            }

            if (selectedMode.IndexOf("AX.25 UI", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Leading whitespace is trimmed before the check, so " :msg" also counts as priority. A
        /// leading ':' is the APRS message data type.
        /// </summary>
        private static bool IsPriorityAprsInformation(string informationText)
        {
            string text = informationText == null ? string.Empty : informationText.TrimStart();

            if (text.Length == 0)
            {
                return false;
            }

            return text[0] == ':';
        }

        /// <summary>
        /// Tests only the first character, without trimming, against the set of APRS data-type
        /// identifiers in the string literal. A leading space therefore fails.
        /// </summary>
        private static bool LooksLikeAprsInformation(string informationText)
        {
            if (string.IsNullOrEmpty(informationText))
            {
                return false;
            }

            char type = informationText[0];

            return "!/=@`':;<>#*_)}[{?$".IndexOf(type) >= 0;
        }

        /// <summary>
        /// A leading '}' marks APRS third-party traffic. Such frames are never queued for upload.
        /// </summary>
        private static bool IsThirdPartyAprsInformation(string informationText)
        {
            return !string.IsNullOrEmpty(informationText) && informationText[0] == '}';
        }

        /// <summary>
        /// Accepts any string that parses as a 32-bit integer. NumberStyles.Integer also allows
        /// surrounding whitespace and a leading sign, and the parsed value is thrown away.
        /// </summary>
        private static bool IsValidAprsIsPasscode(string passcode)
        {
            int value;
            return int.TryParse(
                passcode,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value);
        }

        public bool TryUploadFrameToAprsIs(
            string sourceCallsign,
            string destinationCallsign,
            string path,
            string informationText)
        {
            // A public alias that adds nothing to TryQueueAprsIsUpload.
            return TryQueueAprsIsUpload(sourceCallsign, destinationCallsign, path, informationText);
        }

        /// <summary>
        /// Runs a fixed chain of checks and returns true only when the frame has been enqueued.
        /// Each rejection writes a throttled DROP or DUP log line with the caller's raw source and
        /// either the raw path (before it normalizes) or the normalized path. Both switches must be
        /// on, and expired queue entries are pruned before any counting so that dead entries do not
        /// fill the queue.
        /// </summary>
        public bool TryQueueAprsIsUpload(
            string sourceCallsign,
            string destinationCallsign,
            string path,
            string informationText)
        {
            if (!repeaterEnabledSwitch.Checked)
            {
                return false;
            }

            if (!aprsIsUploadCheckBox.Checked)
            {
                return false;
            }

            PruneExpiredAprsIsUploadQueue();

            string source = NormalizeCallsignLikeText(sourceCallsign);
            string destination = NormalizeCallsignLikeText(destinationCallsign);

            string normalizedPath;
            string pathReason;
            string infoSan = SanitizeInformationText(informationText);

            // Path normalization comes first because every later check and the TNC2 line use the
            // normalized path.
            if (!TryNormalizeAx25Path(path, out normalizedPath, out pathReason))
            {
                AddRepeaterLogThrottled("IS DROP", sourceCallsign, path, pathReason);
                return false;
            }

            if (!IsValidAx25Address(source) || !IsValidAx25Address(destination))
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    path,
                    "invalid AX.25 address");

                return false;
            }

            // Frames whose path shows this repeater has already handled them are not uploaded, so
            // our own traffic is not gated back.
            if (IsFrameAlreadyHandledByThisRepeater(source, normalizedPath))
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "own frame ignored");

                return false;
            }

            // The length is checked before the line is built, so frames that are too long are
            // rejected without building the string.
            if (BuildTnc2LineLength(source, destination, normalizedPath, infoSan) > MaxTnc2LineLength)
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "TNC2 line too long");

                return false;
            }

            if (!LooksLikeAprsInformation(infoSan))
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "not APRS information");

                return false;
            }

            if (IsThirdPartyAprsInformation(infoSan))
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "third-party frame ignored");

                return false;
            }

            // Rejects paths that forbid gating or already show Internet routing, as listed in the
            // log reason.
            if (!IsAprsIsUploadAllowedByPath(normalizedPath))
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "RFONLY/NOGATE/TCP/q path");

                return false;
            }

            string line = BuildAprsIsTnc2Line(source, destination, normalizedPath, infoSan);

            if (string.IsNullOrWhiteSpace(line))
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "invalid APRS-IS line");

                return false;
            }

            PruneRecentAprsIsUploadKeys(DateTime.UtcNow);

            // The path is left out of the key on purpose, so the same packet heard over different
            // digipeater paths counts as a duplicate. Source, destination and information text
            // must all match.
            string uploadKey = BuildDuplicateKey(
                source,
                destination,
                string.Empty,
                infoSan);

            if (IsAprsIsUploadKeyRecentlyUploaded(uploadKey))
            {
                AddRepeaterLogThrottled(
                    "IS DUP",
                    sourceCallsign,
                    normalizedPath,
                    "recently uploaded");

                return false;
            }

            // A full queue is reported before the already-queued test, so a duplicate that arrives
            // while the queue is full is logged as queue full, not DUP.
            if (aprsIsUploadQueue.Count >= MaxAprsIsUploadQueueLength)
            {
                AddRepeaterLogThrottled(
                    "IS DROP",
                    sourceCallsign,
                    normalizedPath,
                    "APRS-IS queue full");

                return false;
            }

            if (IsAprsIsUploadKeyAlreadyQueued(uploadKey))
            {
                AddRepeaterLogThrottled(
                    "IS DUP",
                    sourceCallsign,
                    normalizedPath,
                    "already queued");

                return false;
            }

            PendingAprsIsUpload pending = new PendingAprsIsUpload
            {
                Source = NormalizeCallsignLikeText(sourceCallsign),
                Destination = NormalizeCallsignLikeText(destinationCallsign),
                Path = normalizedPath,
                InformationText = infoSan,
                Line = line,
                UploadKey = uploadKey,
                Priority = IsPriorityAprsInformation(infoSan),
                CreatedUtc = DateTime.UtcNow
            };

            EnqueueAprsIsUploadPending(pending);

            AddRepeaterLog(
                "IS QUEUE",
                pending.Source,
                pending.Path,
                pending.Priority ? "priority queued for APRS-IS" : "queued for APRS-IS");

            UpdateRuntimeStatusText();

            // Starting the timer here covers the case where it stopped earlier because it had
            // nothing to do.
            EnsureAprsIsUploadTimer();

            return true;
        }

        /// <summary>
        /// Puts priority uploads ahead of all non-priority ones while keeping first-in order among
        /// priority entries. A non-priority entry, or any entry when the queue is empty, goes to
        /// the tail. Example: [P1, N1, N2] plus priority P2 gives [P1, P2, N1, N2].
        /// </summary>
        private void EnqueueAprsIsUploadPending(PendingAprsIsUpload pending)
        {
            if (pending == null)
            {
                return;
            }

            if (!pending.Priority || aprsIsUploadQueue.Count == 0)
            {
                aprsIsUploadQueue.Enqueue(pending);

                return;
            }

            // Queue<T> cannot insert in the middle, so the queue is drained into a temporary queue
            // with the new entry placed in, then copied back.
            Queue<PendingAprsIsUpload> temp = new Queue<PendingAprsIsUpload>();
            bool inserted = false;

            while (aprsIsUploadQueue.Count > 0)
            {
                PendingAprsIsUpload existing = aprsIsUploadQueue.Dequeue();

                // The new entry goes just before the first non-null, non-priority entry. Null
                // entries are copied across but never mark the insertion point.
                if (!inserted && existing != null && !existing.Priority)
                {
                    temp.Enqueue(pending);
                    inserted = true;
                }

                temp.Enqueue(existing);
            }

            // Every existing entry was priority or null, so the new one goes last.
            if (!inserted)
            {
                temp.Enqueue(pending);
            }

            while (temp.Count > 0)
            {
                aprsIsUploadQueue.Enqueue(temp.Dequeue());
            }
        }
        /// <summary>
        /// Starts the upload timer only when the repeater and APRS-IS upload are both enabled. The
        /// timer then takes care of connecting and beaconing.
        /// </summary>
        private void StartAprsIsServiceIfNeeded()
        {
            if (!IsRepeaterEnabled)
            {
                return;
            }

            if (aprsIsUploadCheckBox == null || !aprsIsUploadCheckBox.Checked)
            {
                return;
            }

            EnsureAprsIsUploadTimer();
        }

        /// <summary>
        /// Creates the timer once, attaching the Tick handler only on creation so it never runs
        /// twice per tick. Start is skipped when the timer is already running.
        /// </summary>
        private void EnsureAprsIsUploadTimer()
        {
            if (aprsIsUploadTimer == null)
            {
                aprsIsUploadTimer = new Timer();
                aprsIsUploadTimer.Interval = AprsIsUploadTimerIntervalMs;
                aprsIsUploadTimer.Tick += AprsIsUploadTimer_Tick;
            }

            if (!aprsIsUploadTimer.Enabled)
            {
                aprsIsUploadTimer.Start();
            }
        }

        /// <summary>
        /// Each tick does one of three things. If either switch is off, it clears everything and
        /// stops. With an empty queue, it services the connection: it drains server lines and
        /// beacons if connected, reconnects if an own position is set, and otherwise stops the
        /// timer. With pending work, it sends at most one rate-permitted upload.
        /// </summary>
        private void AprsIsUploadTimer_Tick(object sender, EventArgs e)
        {
            if (!IsRepeaterEnabled || !aprsIsUploadCheckBox.Checked)
            {
                ClearAprsIsUploadQueue();
                return;
            }

            DateTime nowUtc = DateTime.UtcNow;

            PruneExpiredAprsIsUploadQueue();
            PruneRecentAprsIsUploadKeys(nowUtc);

            if (aprsIsUploadQueue.Count == 0)
            {
                if (IsAprsIsConnectionAlive())
                {
                    DrainAprsIsIncomingLines();
                    TrySendAprsIsOwnPositionBeacon(false);
                    UpdateRuntimeStatusText();

                    return;
                }

                // Even with nothing to upload, a valid own position keeps the timer connecting so
                // the position beacon can go out. The global retry time still applies.
                if (HasValidOwnPositionCoordinates())
                {
                    if (nowUtc < aprsIsRetryAfterUtc)
                    {
                        UpdateRuntimeStatusText();
                        return;
                    }

                    if (EnsureAprsIsConnected())
                    {
                        TrySendAprsIsOwnPositionBeacon(false);
                    }

                    UpdateRuntimeStatusText();

                    return;
                }

                if (aprsIsUploadTimer != null)
                {
                    aprsIsUploadTimer.Stop();
                }

                return;
            }

            // The global retry time set after a connection failure blocks all uploads, not just
            // the one that failed.
            if (nowUtc < aprsIsRetryAfterUtc)
            {
                UpdateRuntimeStatusText();

                return;
            }

            PendingAprsIsUpload pending;

            // When every entry is backing off or rate-limited, the tick ends and the queue is left
            // as it is.
            if (!TryGetRateAvailableAprsIsUpload(out pending))
            {
                UpdateRuntimeStatusText();
                return;
            }

            // On failure, HandleAprsIsUploadFailure has already either scheduled a retry for the
            // entry or removed it.
            if (!TrySendAprsIsUploadNow(pending))
            {
                return;
            }

            // The key is recorded only after a successful send, so the recent-upload duplicate
            // check covers only lines that actually went out. A null entry or one with a blank
            // line also counts as sent here, so it is removed.
            RememberAprsIsUploadedKey(pending.UploadKey);
            RemoveAprsIsUploadFromQueue(pending);

            UpdateRuntimeStatusText();

            // An idle live connection keeps the timer running for draining and beaconing. Without
            // a connection, the timer stops until new work restarts it.
            if (aprsIsUploadQueue.Count == 0)
            {
                if (IsAprsIsConnectionAlive())
                {
                    EnsureAprsIsUploadTimer();
                }
                else if (aprsIsUploadTimer != null)
                {
                    aprsIsUploadTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Returns the first entry in queue order that is not backing off and passes the rate
        /// checks. Because the per-source limit is checked per entry, an upload from another source
        /// can go ahead of a rate-limited one. When the global limit is hit, no entry passes.
        /// </summary>
        private bool TryGetRateAvailableAprsIsUpload(out PendingAprsIsUpload selectedPending)
        {
            selectedPending = null;

            if (aprsIsUploadQueue.Count == 0)
            {
                return false;
            }

            DateTime nowUtc = DateTime.UtcNow;

            foreach (PendingAprsIsUpload pending in aprsIsUploadQueue)
            {
                if (pending == null)
                {
                    continue;
                }

                if (pending.RetryAfterUtc != DateTime.MinValue && nowUtc < pending.RetryAfterUtc)
                {
                    continue;
                }

                if (!IsAprsIsUploadRateAvailable(pending))
                {
                    continue;
                }

                selectedPending = pending;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the queue without the first entry that is the same object as the argument,
        /// keeping the order of the rest. Comparing by reference means an equal-looking entry is
        /// never removed by mistake.
        /// </summary>
        private void RemoveAprsIsUploadFromQueue(PendingAprsIsUpload selectedPending)
        {
            if (selectedPending == null || aprsIsUploadQueue.Count == 0)
            {
                return;
            }

            Queue<PendingAprsIsUpload> queue = new Queue<PendingAprsIsUpload>();
            bool removed = false;

            while (aprsIsUploadQueue.Count > 0)
            {
                PendingAprsIsUpload pending = aprsIsUploadQueue.Dequeue();

                if (!removed && ReferenceEquals(pending, selectedPending))
                {
                    removed = true;
                    continue;
                }

                queue.Enqueue(pending);
            }

            while (queue.Count > 0)
            {
                aprsIsUploadQueue.Enqueue(queue.Dequeue());
            }
        }

        /// <summary>
        /// Sends one TNC2 line over the current connection, connecting if needed. It returns true
        /// when the line is written and both drains succeed, and also for an empty entry so the
        /// caller discards it.
        /// </summary>
        private bool TrySendAprsIsUploadNow(PendingAprsIsUpload pending)
        {
            if (pending == null || string.IsNullOrWhiteSpace(pending.Line))
            {
                return true;
            }

            if (!EnsureAprsIsConnected())
            {
                LogAprsIsDisconnected(pending.Source, pending.Path);
                HandleAprsIsUploadFailure(pending, "not connected");

                return false;
            }

            // The beacon goes out before the upload, so the own position reaches the server on the
            // same connection.
            TrySendAprsIsOwnPositionBeacon(false);

            try
            {
                // Draining before the write finds a connection the server has already closed.
                // Draining after the write catches a rejection caused by the line.
                if (!DrainAprsIsIncomingLines())
                {
                    HandleAprsIsUploadFailure(pending, "server response failed");

                    return false;
                }

                aprsIsWriter.WriteLine(pending.Line);
                aprsIsWriter.Flush();

                if (!DrainAprsIsIncomingLines())
                {
                    HandleAprsIsUploadFailure(pending, "server response failed after write");

                    return false;
                }

                // A successful send clears the entry's backoff, and only then is it counted
                // against the rate limits.
                pending.AttemptCount = 0;
                pending.RetryAfterUtc = DateTime.MinValue;

                RememberAprsIsUploadTransmit(DateTime.UtcNow, pending.Source);
                IncrementAprsIsUploaded(pending.Source, pending.Path);

                return true;
            }
            catch (Exception ex)
            {
                // A write error discards the connection and sets the global retry time, so the
                // next ticks wait instead of reconnecting straight away.
                DisconnectAprsIs();
                ScheduleAprsIsRetry(ex.Message);
                HandleAprsIsUploadFailure(pending, ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Unlike the RF path, the entry stays where it is in the queue and only gets a
        /// RetryAfterUtc that TryGetRateAvailableAprsIsUpload respects. Once
        /// MaxAprsIsUploadRetryCount is used up, it is counted as an error and removed. With a
        /// maximum of 3, the fourth failure removes it as "after 4 attempts".
        /// </summary>
        private void HandleAprsIsUploadFailure(PendingAprsIsUpload pending, string reason)
        {
            if (pending == null)
            {
                return;
            }

            string cleanReason = string.IsNullOrWhiteSpace(reason) ? "unknown error" : reason.Trim();

            if (pending.AttemptCount < MaxAprsIsUploadRetryCount)
            {
                pending.AttemptCount++;
                pending.RetryAfterUtc = DateTime.UtcNow.Add(AprsIsUploadRetryDelay);

                AddRepeaterLog(
                    "IS RETRY",
                    pending.Source,
                    pending.Path,
                    cleanReason + ", retry " +
                    pending.AttemptCount.ToString(CultureInfo.InvariantCulture) + "/" +
                    MaxAprsIsUploadRetryCount.ToString(CultureInfo.InvariantCulture));

                UpdateRuntimeStatusText();
                EnsureAprsIsUploadTimer();

                return;
            }

            IncrementAprsIsError(
                pending.Source,
                pending.Path,
                "upload failed after " +
                (pending.AttemptCount + 1).ToString(CultureInfo.InvariantCulture) +
                " attempts: " + cleanReason);

            RemoveAprsIsUploadFromQueue(pending);
            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// A linear scan with an ordinal comparison. A blank key never matches, so it never blocks
        /// queueing.
        /// </summary>
        private bool IsAprsIsUploadKeyAlreadyQueued(string uploadKey)
        {
            if (string.IsNullOrWhiteSpace(uploadKey))
            {
                return false;
            }

            foreach (PendingAprsIsUpload pending in aprsIsUploadQueue)
            {
                if (pending == null)
                {
                    continue;
                }

                if (string.Equals(pending.UploadKey, uploadKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A key counts as recent only while its timestamp is within MaxAprsIsRecentUploadAge.
        /// Older keys that have not been pruned yet do not match.
        /// </summary>
        private bool IsAprsIsUploadKeyRecentlyUploaded(string uploadKey)
        {
            if (string.IsNullOrWhiteSpace(uploadKey))
            {
                return false;
            }

            DateTime uploadedUtc;

            return recentAprsIsUploadKeys.TryGetValue(uploadKey, out uploadedUtc) &&
                   DateTime.UtcNow - uploadedUtc <= MaxAprsIsRecentUploadAge;
        }

        /// <summary>
        /// Writing the key again replaces its timestamp, so the duplicate window restarts from the
        /// latest upload.
        /// </summary>
        private void RememberAprsIsUploadedKey(string uploadKey)
        {
            if (string.IsNullOrWhiteSpace(uploadKey))
            {
                return;
            }

            DateTime nowUtc = DateTime.UtcNow;

            PruneRecentAprsIsUploadKeys(nowUtc);

            recentAprsIsUploadKeys[uploadKey] = nowUtc;
        }

        /// <summary>
        /// Keys are gathered first and then removed, because a Dictionary cannot be changed while
        /// it is being enumerated.
        /// </summary>
        private void PruneRecentAprsIsUploadKeys(DateTime nowUtc)
        {
            if (recentAprsIsUploadKeys.Count == 0)
            {
                return;
            }

            List<string> removeKeys = new List<string>();

            foreach (KeyValuePair<string, DateTime> item in recentAprsIsUploadKeys)
            {
                if (nowUtc - item.Value > MaxAprsIsRecentUploadAge)
                {
                    removeKeys.Add(item.Key);
                }
            }

            foreach (string key in removeKeys)
            {
                recentAprsIsUploadKeys.Remove(key);
            }
        }

        /// <summary>
        /// Also clears the recent-upload keys and the rate history, so after re-enabling, a packet
        /// uploaded just before can be sent again and the limits start from zero. The connection
        /// fields are not touched here.
        /// </summary>
        private void ClearAprsIsUploadQueue()
        {
            aprsIsUploadQueue.Clear();
            recentAprsIsUploadKeys.Clear();
            aprsIsUploadTransmitTimes.Clear();
            aprsIsUploadTransmitTimesBySource.Clear();
            lastAprsIsRateLimitLogUtc = DateTime.MinValue;

            if (aprsIsUploadTimer != null)
            {
                aprsIsUploadTimer.Stop();
            }

            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Returns true only when a verified connection exists or was just made. An existing
        /// connection must still be alive and drain cleanly. Otherwise it is discarded, the next
        /// server is selected and a retry is scheduled.
        /// </summary>
        private bool EnsureAprsIsConnected()
        {
            if (aprsIsClient != null && aprsIsWriter != null)
            {
                if (IsAprsIsConnectionAlive() && DrainAprsIsIncomingLines())
                {
                    LogAprsIsConnectedStatus();
                    return true;
                }

                DisconnectAprsIs();
                AdvanceAprsIsServerCandidate();
                ScheduleAprsIsRetry("connection closed");

                return false;
            }

            // Reconnecting is blocked until the retry time, so a failing server is not hit on
            // every tick.
            if (DateTime.UtcNow < aprsIsRetryAfterUtc)
            {
                return false;
            }

            DisconnectAprsIs();

            RepeaterSettings settings = GetCurrentSettings();

            // Without a server list and a passcode, no connection is tried and no error is
            // counted.
            if (string.IsNullOrWhiteSpace(settings.AprsIsServer) || string.IsNullOrWhiteSpace(settings.AprsIsPasscode))
            {
                return false;
            }

            List<AprsIsServerCandidate> candidates = GetAprsIsServerCandidates(settings.AprsIsServer, settings.AprsIsPort);

            if (candidates.Count == 0)
            {
                IncrementAprsIsError("APRS-IS", settings.AprsIsServer, "no valid server candidate");
                ScheduleAprsIsRetry("no valid server candidate");

                return false;
            }

            // The list can shrink when settings change, so a stale index is reset to the first
            // candidate.
            if (aprsIsServerIndex < 0 || aprsIsServerIndex >= candidates.Count)
            {
                aprsIsServerIndex = 0;
            }

            AprsIsServerCandidate candidate = candidates[aprsIsServerIndex];
            string host = candidate.Host;
            int port = candidate.Port;

            try
            {
                TcpClient client = new TcpClient();

                // BeginConnect with a 5-second wait limits how long the UI thread blocks, since
                // this runs from a timer tick.
                IAsyncResult connectResult = client.BeginConnect(host, port, null, null);
                bool connected = connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

                if (!connected)
                {
                    client.Close();
                    IncrementAprsIsError("APRS-IS", host, "connect timeout");
                    AdvanceAprsIsServerCandidate(candidates.Count);
                    ScheduleAprsIsRetry("connect timeout");

                    return false;
                }

                client.EndConnect(connectResult);
                client.SendTimeout = 5000;
                client.ReceiveTimeout = 5000;

                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                // APRS-IS lines end in CRLF, hence the NewLine setting. AutoFlush sends every line
                // at once.
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII);

                writer.NewLine = "\r\n";
                writer.AutoFlush = true;

                string ownCallsign = BuildOwnCallsignWithSsid();

                // The login line has user, pass and vers fields, using the callsign with SSID and
                // the configured passcode.
                writer.WriteLine(
                    "user " + ownCallsign +
                    " pass " + settings.AprsIsPasscode +
                    " vers WeltaTec " + WeltaTecVersion.Number + " APREAL");

                writer.Flush();

                string loginResponse = ReadAprsIsLoginResponse(reader);

                // A rejected login closes everything and moves to the next server, so a bad
                // passcode cycles through the candidates on the retry schedule.
                if (!IsAprsIsLoginAccepted(loginResponse))
                {
                    IncrementAprsIsError(
                        "APRS-IS",
                        host,
                        BuildAprsIsLoginRejectMessage(loginResponse));

                    writer.Dispose();
                    reader.Dispose();
                    client.Close();
                    AdvanceAprsIsServerCandidate(candidates.Count);
                    ScheduleAprsIsRetry("login rejected");

                    return false;
                }

                // The client, reader and writer are stored only after login is verified. The
                // existence check at the top relies on this.
                aprsIsClient = client;
                aprsIsReader = reader;
                aprsIsWriter = writer;
                // Clearing the buffer stops partial lines from a previous connection from joining
                // onto the new server's output.
                aprsIsIncomingBuffer.Length = 0;
                lastAprsIsServerMessageLogUtc = DateTime.MinValue;

                // A verified connection clears the global backoff and the failover counter.
                ClearAprsIsRetry();
                aprsIsImmediateServerFailoverAttempts = 0;

                AddRepeaterLog(
                    "IS",
                    "APRS-IS",
                    candidate.ToDisplayString(),
                    "connected / verified");

                TrySendAprsIsOwnPositionBeacon(false);
                UpdateRuntimeStatusText();

                return true;
            }
            catch (Exception ex)
            {
                IncrementAprsIsError("APRS-IS", host, ex.Message);
                DisconnectAprsIs();
                AdvanceAprsIsServerCandidate(candidates.Count);
                ScheduleAprsIsRetry(ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Returns to the first configured server and clears the immediate failover count.
        /// </summary>
        private void ResetAprsIsServerRotation()
        {
            aprsIsServerIndex = 0;
            aprsIsImmediateServerFailoverAttempts = 0;
        }

        /// <summary>
        /// Rebuilds the candidate list from the current settings, for callers that do not already
        /// have the count.
        /// </summary>
        private void AdvanceAprsIsServerCandidate()
        {
            RepeaterSettings settings = GetCurrentSettings();
            AdvanceAprsIsServerCandidate(GetAprsIsServerCandidates(settings.AprsIsServer, settings.AprsIsPort).Count);
        }

        /// <summary>
        /// Moves through the servers in a circle. With 3 servers, index 2 becomes 3 and wraps to 0.
        /// With zero or one server, the index stays at 0.
        /// </summary>
        private void AdvanceAprsIsServerCandidate(int serverCount)
        {
            if (serverCount <= 1)
            {
                aprsIsServerIndex = 0;
                return;
            }

            aprsIsServerIndex++;

            if (aprsIsServerIndex >= serverCount)
            {
                aprsIsServerIndex = 0;
            }
        }

        /// <summary>
        /// Returns true with the first token that does not parse as a server entry. It uses the
        /// same separators and default-port fallback as GetAprsIsServerCandidates, so it flags
        /// exactly the tokens that would be skipped quietly.
        /// </summary>
        private static bool TryFindInvalidAprsIsServerEntry(
            string serverText,
            int defaultPort,
            out string invalidEntry)
        {
            invalidEntry = string.Empty;

            if (string.IsNullOrWhiteSpace(serverText))
            {
                return false;
            }

            // A default port outside 1 to 65535 is replaced by DefaultAprsIsPort before tokens are
            // parsed.
            if (defaultPort <= 0 || defaultPort > 65535)
            {
                defaultPort = DefaultAprsIsPort;
            }

            string[] parts = serverText.Split(
                new char[] { ',', ';', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                AprsIsServerCandidate candidate;

                if (!TryParseAprsIsServerCandidate(parts[i], defaultPort, out candidate))
                {
                    invalidEntry = parts[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits the server text on commas, semicolons and whitespace, parses each token and skips
        /// invalid ones. It keeps the first of any entries with the same host (ignoring case) and
        /// the same port. The list keeps first-seen order, which aprsIsServerIndex refers to.
        /// </summary>
        private static List<AprsIsServerCandidate> GetAprsIsServerCandidates(string serverText, int defaultPort)
        {
            List<AprsIsServerCandidate> candidates = new List<AprsIsServerCandidate>();

            if (string.IsNullOrWhiteSpace(serverText))
            {
                return candidates;
            }

            if (defaultPort <= 0 || defaultPort > 65535)
            {
                defaultPort = DefaultAprsIsPort;
            }

            string[] parts = serverText.Split(
                new char[] { ',', ';', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length; i++)
            {
                AprsIsServerCandidate candidate;

                if (!TryParseAprsIsServerCandidate(parts[i], defaultPort, out candidate))
                {
                    continue;
                }

                bool duplicate = false;

                // Example: "hostA,HOSTA hostB" gives two candidates, if both hostA tokens parse to
                // the same port.
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (string.Equals(candidates[j].Host, candidate.Host, StringComparison.OrdinalIgnoreCase) &&
                        candidates[j].Port == candidate.Port)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate)
                {
                    candidates.Add(candidate);
                }
            }

            return candidates;
        }
    }
}
