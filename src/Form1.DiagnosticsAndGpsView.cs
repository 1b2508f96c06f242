/*
 * Keeps a per-session, tab-separated diagnostic log, and hosts the GPS work area that replaces the
 * terminal monitor view. Every record goes through DiagnosticLog, which cleans the text, rotates
 * the file by size and writes one line while holding diagnosticLogSync. A poll tick logs
 * runtime-state and KISS-frame changes, audio samples and periodic heartbeats, rewrites
 * latest_status.txt and prunes old logs. The exception handlers and packet, message, terminal and
 * raw-frame recorders feed the same path. ShutdownDiagnosticLogging stops the timer, writes final
 * records and only then closes the writer. The GPS part builds its controls once and swaps them in
 * and out of mainContentHost.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;


namespace PacketConsolePro
{
    public partial class Form1
    {
        /// <summary>
        /// Ends the diagnostic session. It writes a final snapshot and an END record, detaches the
        /// exception handlers and closes the writer, in that order.
        /// </summary>
        private void ShutdownDiagnosticLogging(string reason)
        {
            // Returns when logging was never set up or shutdown already ran, so repeated calls
            // write at most one END record.
            if (!diagnosticLoggingInitialized || diagnosticShuttingDown)
            {
                return;
            }

            // Set before any other step, so DiagnosticPollTimer_Tick returns at once for any tick
            // that still arrives during the rest of this shutdown.
            diagnosticShuttingDown = true;

            try
            {
                if (diagnosticPollTimer != null)
                {
                    diagnosticPollTimer.Stop();
                    // The handler is detached before Dispose so no later tick can run
                    // DiagnosticPollTimer_Tick against a half-closed log.
                    diagnosticPollTimer.Tick -= DiagnosticPollTimer_Tick;
                    diagnosticPollTimer.Dispose();
                    diagnosticPollTimer = null;
                }

                // These records still reach the file because DiagnosticLog needs a non-null
                // writer, and the writer is only closed further below; moving the close above
                // these calls would drop them without error.
                DiagnosticLog(
                    "SNAPSHOT",
                    BuildDiagnosticStatusText());

                DiagnosticLog(
                    "SESSION",
                    "END reason=" + DiagnosticSanitize(reason));

                // The status file does not use the log writer, so it is refreshed here whatever
                // state the writer is in.
                WriteDiagnosticStatusSnapshot();
            }
            catch
            {
                // Diagnostic shutdown must never block application shutdown.
            }

            // Detached before the writer closes; once the writer is null,
            // DiagnosticRecordException would write nothing anyway.
            Application.ThreadException -= DiagnosticApplicationThreadException;
            AppDomain.CurrentDomain.UnhandledException -= DiagnosticCurrentDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= DiagnosticTaskSchedulerUnobservedTaskException;

            // The close happens under diagnosticLogSync, so it waits for any DiagnosticLog call in
            // progress on another thread. Afterwards DiagnosticLog sees a null writer inside the
            // lock and writes nothing.
            lock (diagnosticLogSync)
            {
                if (diagnosticLogWriter != null)
                {
                    try
                    {
                        diagnosticLogWriter.Flush();
                        diagnosticLogWriter.Dispose();
                    }
                    catch
                    {
                        // The stream may already be closed during forced Windows shutdown.
                    }

                    // Nulled even if Flush or Dispose threw, so later calls treat logging as
                    // closed.
                    diagnosticLogWriter = null;
                }
            }
        }

        /// <summary>
        /// Builds the START record as "; "-separated key=value pairs, for example "START
        /// session=ID; version=V; os=...; runtime=...; process64=yes; machine64=yes; cpu=8;
        /// culture=en-US".
        /// </summary>
        private string BuildDiagnosticSessionStartText()
        {
            string version = WeltaTecVersion.Number;

            return
                "START session=" + diagnosticSessionId +
                "; version=" + version +
                "; os=" + Environment.OSVersion.ToString() +
                "; runtime=" + Environment.Version.ToString() +
                "; process64=" + (Environment.Is64BitProcess ? "yes" : "no") +
                "; machine64=" + (Environment.Is64BitOperatingSystem ? "yes" : "no") +
                "; cpu=" + Environment.ProcessorCount.ToString() +
                "; culture=" + System.Globalization.CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// Opens the writer for the current session and part, and does nothing if one is already
        /// open. The path is rebuilt from diagnosticLogPart, so a part set beforehand selects which
        /// file is reopened.
        /// </summary>
        private void OpenDiagnosticLogWriter()
        {
            lock (diagnosticLogSync)
            {
                if (diagnosticLogWriter != null)
                {
                    return;
                }

                // Part 1 or lower gives no suffix. Part 3 gives "_part03", because "00" pads to
                // two digits; part 100 would give "_part100".
                string suffix = diagnosticLogPart <= 1
                    ? string.Empty
                    : "_part" + diagnosticLogPart.ToString("00");

                diagnosticLogFilePath = System.IO.Path.Combine(
                    diagnosticLogDirectory,
                    "WeltaTec_" + diagnosticSessionId + suffix + ".log");

                // Append mode continues an existing file with the same name instead of truncating
                // it. FileShare.ReadWrite lets other processes open the file while it is being
                // written.
                System.IO.FileStream stream = new System.IO.FileStream(
                    diagnosticLogFilePath,
                    System.IO.FileMode.Append,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.ReadWrite);

                // UTF8Encoding(false) writes no byte-order mark.
                diagnosticLogWriter = new System.IO.StreamWriter(
                    stream,
                    new System.Text.UTF8Encoding(false));

                // AutoFlush pushes every WriteLine to the file at once. The log then survives a
                // crash up to its last line, and the on-disk length read by
                // RotateDiagnosticLogIfNeededNoLock matches what has been written.
                diagnosticLogWriter.AutoFlush = true;
            }
        }

        /// <summary>
        /// The caller must already hold diagnosticLogSync, as DiagnosticLog does. Before each
        /// record, the current file's size on disk is compared with DiagnosticMaximumFileBytes. At
        /// or above that size, the writer is closed and the next part is opened with a SESSION "LOG
        /// ROTATED" line. If anything throws after the old writer is disposed, the writer stays
        /// null and later DiagnosticLog calls return without writing.
        /// </summary>
        private void RotateDiagnosticLogIfNeededNoLock()
        {
            if (diagnosticLogWriter == null || string.IsNullOrWhiteSpace(diagnosticLogFilePath))
            {
                return;
            }

            try
            {
                System.IO.FileInfo info = new System.IO.FileInfo(diagnosticLogFilePath);

                // A file that no longer exists on disk is not rotated; writing continues through
                // the open writer.
                if (!info.Exists || info.Length < DiagnosticMaximumFileBytes)
                {
                    return;
                }

                diagnosticLogWriter.Flush();
                diagnosticLogWriter.Dispose();
                diagnosticLogWriter = null;

                // Part numbers continue from the current one. The first file has no suffix, and
                // parts after it are named _part02, _part03 and so on. For example, part 2 of
                // session S is WeltaTec_S_part02.log.
                diagnosticLogPart++;

                // This path always has a suffix because the part number is at least 2 after the
                // increment.
                string suffix = "_part" + diagnosticLogPart.ToString("00");

                diagnosticLogFilePath = System.IO.Path.Combine(
                    diagnosticLogDirectory,
                    "WeltaTec_" + diagnosticSessionId + suffix + ".log");

                System.IO.FileStream stream = new System.IO.FileStream(
                    diagnosticLogFilePath,
                    System.IO.FileMode.Append,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.ReadWrite);

                diagnosticLogWriter = new System.IO.StreamWriter(
                    stream,
                    new System.Text.UTF8Encoding(false));

                diagnosticLogWriter.AutoFlush = true;

                // Written directly rather than through DiagnosticLog, which would call this method
                // again. The timestamp, thread and category layout matches DiagnosticLog's lines.
                diagnosticLogWriter.WriteLine(
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") +
                    "\tT" + Thread.CurrentThread.ManagedThreadId.ToString() +
                    "\tSESSION\tLOG ROTATED");
            }
            catch
            {
                // Rotation is a convenience feature. Logging must never disrupt packet/audio operation.
            }
        }

        /// <summary>
        /// Keeps the 20 most recently written session logs in the log directory and deletes the
        /// rest. The heartbeat branch of the poll tick calls it.
        /// </summary>
        private void PruneDiagnosticLogFiles()
        {
            try
            {
                // A missing directory makes GetFiles throw, and the outer catch turns that into a
                // silent no-op.
                System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(diagnosticLogDirectory);

                // Only files named WeltaTec_*.log in the top folder are pruned.
                // latest_status.txt does not match the pattern and is never deleted here.
                System.IO.FileInfo[] files = directory.GetFiles(
                    "WeltaTec_*.log",
                    System.IO.SearchOption.TopDirectoryOnly);

                List<System.IO.FileInfo> list = new List<System.IO.FileInfo>(files);

                // Comparing right against left sorts by last write time, newest first.
                list.Sort(delegate(System.IO.FileInfo left, System.IO.FileInfo right)
                {
                    return right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc);
                });

                // Indexes from 20 upward are the oldest files. With 23 files, indexes 20, 21 and
                // 22 are deleted. With 20 or fewer, the loop does not run.
                for (int i = 20; i < list.Count; i++)
                {
                    try
                    {
                        // Each delete has its own catch, so one locked file does not stop the
                        // others from being removed.
                        list[i].Delete();
                    }
                    catch
                    {
                        // An old file may still be open by a second instance.
                    }
                }
            }
            catch
            {
                // Ignore pruning failure.
            }
        }

        /// <summary>
        /// The single path for log records. Each line is a UTC timestamp with milliseconds and a
        /// trailing Z, "T" plus the managed thread id, the upper-cased category and the message,
        /// separated by tabs.
        /// </summary>
        private void DiagnosticLog(string category, string message)
        {
            // A quick exit taken without the lock. The writer is checked again inside the lock
            // because rotation or shutdown can null it in between.
            if (!diagnosticLoggingInitialized || diagnosticLogWriter == null)
            {
                return;
            }

            // Cleaning happens outside the lock so the lock covers only rotation and the write.
            // Upper-casing is culture-invariant, so "state" becomes "STATE".
            string safeCategory = DiagnosticSanitize(category).ToUpperInvariant();
            string safeMessage = DiagnosticSanitize(message);

            lock (diagnosticLogSync)
            {
                try
                {
                    // Size is checked before writing, so a part file can only go past the limit by
                    // the single line written after the last check.
                    RotateDiagnosticLogIfNeededNoLock();

                    // Rotation can leave the writer null when reopening fails. The record is then
                    // dropped.
                    if (diagnosticLogWriter == null)
                    {
                        return;
                    }

                    // Thread 1 appears as "T1". Tabs were removed from category and message, so
                    // every line has exactly four tab-separated fields.
                    diagnosticLogWriter.WriteLine(
                        DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") +
                        "\tT" + Thread.CurrentThread.ManagedThreadId.ToString() +
                        "\t" + safeCategory +
                        "\t" + safeMessage);
                }
                catch
                {
                    // A damaged diagnostic file must not affect AX.25/audio/GPS handling.
                }
            }
        }

        /// <summary>
        /// Flattens text into one log field. Null or empty gives an empty string. Carriage returns,
        /// line feeds and tabs become spaces, the ends are trimmed, runs of spaces become single
        /// spaces and the length is capped.
        /// </summary>
        private string DiagnosticSanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string answer = text.Replace("\r", " ")
                                .Replace("\n", " ")
                                .Replace("\t", " ")
                                .Trim();

            // One Replace pass turns three spaces into two because matches do not overlap, so the
            // loop repeats until no double space is left. "a   b" becomes "a  b" and then "a b".
            while (answer.Contains("  "))
            {
                answer = answer.Replace("  ", " ");
            }

            // The result is at most 12000 characters plus the 12-character " [truncated]" marker,
            // which is 12012 characters.
            if (answer.Length > 12000)
            {
                answer = answer.Substring(0, 12000) + " [truncated]";
            }

            return answer;
        }

        /// <summary>
        /// Runs on each poll tick. It logs state and KISS frames only when they change, audio
        /// samples and heartbeats only when their interval has passed. Any failure is recorded as
        /// an EXCEPTION record and does not stop later ticks.
        /// </summary>
        private void DiagnosticPollTimer_Tick(object sender, EventArgs e)
        {
            // Set by ShutdownDiagnosticLogging, so a tick already queued during shutdown does
            // nothing.
            if (diagnosticShuttingDown)
            {
                return;
            }

            try
            {
                DateTime nowUtc = DateTime.UtcNow;
                string state = BuildDiagnosticRuntimeStateSignature();

                // STATE is written only when the signature differs by ordinal comparison. The
                // signature contains frame, retry and queue counters, so any traffic produces a
                // new STATE line on the next tick.
                if (!string.Equals(
                        state,
                        diagnosticLastStateSignature,
                        StringComparison.Ordinal))
                {
                    DiagnosticLog("STATE", state);
                    diagnosticLastStateSignature = state;
                }

                // A null or whitespace-only value is treated as empty, so it is never logged as a
                // frame.
                string kiss = string.IsNullOrWhiteSpace(lastKissFrameHex)
                    ? string.Empty
                    : lastKissFrameHex.Trim();

                if (!string.Equals(
                        kiss,
                        diagnosticLastKissFrameSignature,
                        StringComparison.Ordinal))
                {
                    // An empty value is stored without being logged. If the same hex appears again
                    // after being cleared, it differs from the stored empty string and is logged
                    // again.
                    if (kiss.Length > 0)
                    {
                        DiagnosticLog("KISS_TX", kiss);
                    }

                    diagnosticLastKissFrameSignature = kiss;
                }

                if ((nowUtc - diagnosticLastAudioSampleUtc) >= DiagnosticAudioSampleInterval)
                {
                    // Updated whether or not a sample is written, so the audio check runs at most
                    // once per DiagnosticAudioSampleInterval.
                    diagnosticLastAudioSampleUtc = nowUtc;

                    // A sample is skipped only when the backend is closed, DCD and TX are both off
                    // and the input level is negative.
                    if (soundcardBackendOpen ||
                        soundcardDcdActive ||
                        soundcardTxActive ||
                        soundcardInputLevel >= 0)
                    {
                        DiagnosticLog(
                            "AUDIO",
                            BuildDiagnosticAudioSampleText());
                    }
                }

                // The heartbeat writes the full state even when it has not changed. It also
                // refreshes latest_status.txt and prunes old logs, so both happen once per
                // DiagnosticHeartbeatInterval.
                if ((nowUtc - diagnosticLastHeartbeatUtc) >= DiagnosticHeartbeatInterval)
                {
                    diagnosticLastHeartbeatUtc = nowUtc;
                    DiagnosticLog("HEARTBEAT", state);
                    WriteDiagnosticStatusSnapshot();
                    PruneDiagnosticLogFiles();
                }
            }
            catch (Exception exception)
            {
                DiagnosticRecordException("Diagnostic poll failed", exception);
            }
        }

        /// <summary>
        /// Builds the state line as "name=value" parts joined by "; ", for example "mode=M;
        /// interface=open; ...". The parts always come in the same order, so an ordinal comparison
        /// in the poll tick finds real changes.
        /// </summary>
        private string BuildDiagnosticRuntimeStateSignature()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            AppendDiagnosticStatePart(builder, "mode", selectedTncMode);
            AppendDiagnosticStatePart(builder, "interface", IsCurrentTncInterfaceOpen() ? "open" : "closed");
            AppendDiagnosticStatePart(builder, "port", GetCurrentTncPortStatusText());
            AppendDiagnosticStatePart(builder, "baud", GetCurrentTncBaudStatusText());
            AppendDiagnosticStatePart(builder, "last", lastTncAction);

            // The counters are part of the signature, so any change in them counts as a state
            // change.
            AppendDiagnosticStatePart(builder, "rx", rxFrameCount.ToString());
            AppendDiagnosticStatePart(builder, "tx", txFrameCount.ToString());
            AppendDiagnosticStatePart(builder, "drop", rxDroppedFrameCount.ToString());
            AppendDiagnosticStatePart(builder, "retry", retryCount.ToString());
            AppendDiagnosticStatePart(builder, "txq", txQueueCount.ToString());
            AppendDiagnosticStatePart(builder, "ptt", GetDiagnosticControlText(tncPttValueLabel));

            AppendDiagnosticStatePart(builder, "sc_open", soundcardBackendOpen ? "1" : "0");
            AppendDiagnosticStatePart(builder, "sc_dcd", soundcardDcdActive ? "1" : "0");
            AppendDiagnosticStatePart(builder, "sc_gate", soundcardDemodGateOpen ? "1" : "0");
            AppendDiagnosticStatePart(builder, "sc_tx", soundcardTxActive ? "1" : "0");
            AppendDiagnosticStatePart(builder, "sc_level", soundcardInputLevel.ToString());
            // Gives -1 when no level samples have been collected yet.
            AppendDiagnosticStatePart(builder, "sc_avg", GetDiagnosticCurrentRxAverageLevel().ToString());
            AppendDiagnosticStatePart(builder, "sc_lastavg", soundcardLastRxAverageLevel.ToString());
            AppendDiagnosticStatePart(builder, "sc_txq", soundcardTxQueue.Count.ToString());
            AppendDiagnosticStatePart(builder, "sc_status", soundcardLastStatus);

            AppendDiagnosticStatePart(builder, "gps_fix", gpsHasFix ? "1" : "0");
            AppendDiagnosticStatePart(
                builder,
                "gps_sat",
                gpsSatellitesUsedCount.ToString() + "/" + gpsSatellitesInViewCount.ToString());
            AppendDiagnosticStatePart(
                builder,
                "gps_pos",
                gpsLatitudeText + "," + gpsLongitudeText);

            AppendDiagnosticStatePart(builder, "beacon", beaconEnabled ? "1" : "0");
            AppendDiagnosticStatePart(builder, "aprs_is_beacon", aprsIsBeaconIntervalMinutes.ToString());
            AppendDiagnosticStatePart(builder, "aprs_rf_beacon", aprsRfBeaconIntervalMinutes.ToString());
            AppendDiagnosticStatePart(builder, "aprs_send", aprsIsSendInProgress ? "1" : "0");

            AppendDiagnosticStatePart(builder, "repeater", BuildDiagnosticRepeaterState());
            AppendDiagnosticStatePart(builder, "bbs", bbsEnabledSetting ? "1" : "0");
            AppendDiagnosticStatePart(builder, "connections", BuildDiagnosticConnectionsState());
            // The flags come from reflection and are sorted, so the signature does not depend on
            // field order.
            AppendDiagnosticStatePart(builder, "flags", BuildDiagnosticBooleanFieldState());

            return builder.ToString();
        }

        /// <summary>
        /// Adds one "name=value" part with a "; " separator before every part but the first. Only
        /// the value is cleaned; names here are fixed literals.
        /// </summary>
        private void AppendDiagnosticStatePart(System.Text.StringBuilder builder, string name, string value)
        {
            if (builder.Length > 0)
            {
                builder.Append("; ");
            }

            builder.Append(name);
            builder.Append('=');
            builder.Append(DiagnosticSanitize(value));
        }

        /// <summary>
        /// Averages the collected input-level samples. No samples gives -1, which avoids a division
        /// by zero.
        /// </summary>
        private int GetDiagnosticCurrentRxAverageLevel()
        {
            if (soundcardCurrentRxLevelCount <= 0)
            {
                return -1;
            }

            // Math.Round defaults to rounding halves to the even neighbour. A sum of 250 over 4
            // samples is 62.5, which gives 62; a sum of 254 over 4 is 63.5, which gives 64.
            return (int)Math.Round(
                (double)soundcardCurrentRxLevelSum /
                (double)soundcardCurrentRxLevelCount);
        }

        private string BuildDiagnosticAudioSampleText()
        {
            // Thresholds appear as off/on, so "thresholds=20/30" means DCD-off level 20 and DCD-on
            // level 30.
            return
                "level=" + soundcardInputLevel.ToString() +
                "; current_avg=" + GetDiagnosticCurrentRxAverageLevel().ToString() +
                "; last_avg=" + soundcardLastRxAverageLevel.ToString() +
                "; dcd=" + (soundcardDcdActive ? "on" : "off") +
                "; gate=" + (soundcardDemodGateOpen ? "open" : "closed") +
                "; tx=" + (soundcardTxActive ? "on" : "off") +
                "; ptt=" + DiagnosticSanitize(BuildSoundcardPttRuntimeText()) +
                "; thresholds=" + GetSoundcardDcdOffLevel().ToString() +
                "/" + GetSoundcardDcdOnLevel().ToString() +
                "; burst=" + DiagnosticSanitize(BuildSoundcardLastBurstDiagnosticText());
        }

        /// <summary>
        /// Describes each connected station as colon-separated fields and joins the stations with
        /// '|'. No stations gives "none". An example entry is "A:S:V:NS2:NR5:IR1/M:RNR".
        /// </summary>
        private string BuildDiagnosticConnectionsState()
        {
            List<string> stations = BuildDiagnosticStationList();

            if (stations.Count == 0)
            {
                return "none";
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // Station text is not cleaned here, but the whole string is cleaned again by
            // AppendDiagnosticStatePart.
            foreach (string station in stations)
            {
                if (builder.Length > 0)
                {
                    builder.Append('|');
                }

                builder.Append(station);
                builder.Append(':');
                builder.Append(GetConnectedStationState(station));
                builder.Append(':');
                builder.Append(GetConnectedStationViaPath(station));
                // NS and NR carry the AX.25 send and receive sequence numbers for the station.
                builder.Append(":NS");
                builder.Append(GetDiagnosticAx25SendSequence(station).ToString());
                builder.Append(":NR");
                builder.Append(GetDiagnosticAx25ReceiveSequence(station).ToString());

                // CR is added only while a connection-level retry is pending. It shows frame type,
                // attempts so far and that retry's own maximum.
                if (connectionRetryStates.ContainsKey(station))
                {
                    ConnectionRetryState retry =
                        connectionRetryStates[station];

                    builder.Append(":CR");
                    builder.Append(retry.FrameType);
                    builder.Append('/');
                    builder.Append(retry.AttemptCount.ToString());
                    builder.Append('/');
                    builder.Append(retry.MaxAttempts.ToString());
                }

                // IR shows information-frame attempts against the shared
                // InformationRetryMaxAttempts limit.
                if (informationRetryStates.ContainsKey(station))
                {
                    InformationRetryState retry =
                        informationRetryStates[station];

                    builder.Append(":IR");
                    builder.Append(retry.AttemptCount.ToString());
                    builder.Append('/');
                    builder.Append(InformationRetryMaxAttempts.ToString());
                }

                // RNR marks a station recorded in informationRemoteNotReadyStations.
                if (informationRemoteNotReadyStations.Contains(station))
                {
                    builder.Append(":RNR");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lists selected bool fields of this form as "name=1" or "name=0", sorted and joined with
        /// commas. Any reflection failure gives "unavailable", and that text still goes into the
        /// state signature.
        /// </summary>
        private string BuildDiagnosticBooleanFieldState()
        {
            try
            {
                System.Reflection.BindingFlags bindingFlags =
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;

                // GetType() is the runtime type, so fields declared in every partial file of this
                // form are seen, including private ones.
                System.Reflection.FieldInfo[] fields =
                    GetType().GetFields(bindingFlags);

                List<string> values = new List<string>();

                foreach (System.Reflection.FieldInfo field in fields)
                {
                    // Only exact bool fields count; nullable bools and other types are skipped.
                    if (field.FieldType != typeof(bool))
                    {
                        continue;
                    }

                    if (!ShouldIncludeDiagnosticBooleanField(field.Name))
                    {
                        continue;
                    }

                    // The "is bool" check turns a null or non-bool value into "0" instead of
                    // throwing.
                    object value = field.GetValue(this);
                    values.Add(
                        field.Name +
                        "=" +
                        (value is bool && (bool)value ? "1" : "0"));
                }

                // Reflection does not promise a field order, so sorting keeps the same state
                // producing the same text for the ordinal comparison.
                values.Sort(StringComparer.OrdinalIgnoreCase);
                return string.Join(",", values.ToArray());
            }
            catch
            {
                return "unavailable";
            }
        }

        /// <summary>
        /// Includes a field when its lower-cased name contains one of the keyword substrings and
        /// none of the excluded ones.
        /// </summary>
        private bool ShouldIncludeDiagnosticBooleanField(string fieldName)
        {
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            string lower = fieldName.ToLowerInvariant();

            // These are plain substring tests, so a name containing "prefix" also matches "fix",
            // and "opened" matches "open".
            bool important =
                lower.Contains("enabled") ||
                lower.Contains("active") ||
                lower.Contains("open") ||
                lower.Contains("paused") ||
                lower.Contains("ready") ||
                lower.Contains("fix") ||
                lower.Contains("busy") ||
                lower.Contains("connected") ||
                lower.Contains("muted") ||
                lower.Contains("lost") ||
                lower.Contains("error") ||
                lower.Contains("dcd") ||
                lower.Contains("ptt") ||
                lower.Contains("gate");

            if (!important)
            {
                return false;
            }

            // Exclusions win over keywords. For example, a name like "mouseDragActive" matches
            // "active" but is dropped because of "drag".
            return
                !lower.Contains("initialized") &&
                !lower.Contains("internal") &&
                !lower.Contains("guard") &&
                !lower.Contains("drag") &&
                !lower.Contains("mouse") &&
                !lower.Contains("restore") &&
                !lower.Contains("suppress") &&
                !lower.Contains("disposed") &&
                !lower.Contains("refreshing");
        }

        /// <summary>
        /// Summarises the repeater view as "repeater=on" or "repeater=off" followed by its matching
        /// bool properties. Before that view exists it gives "not opened".
        /// </summary>
        private string BuildDiagnosticRepeaterState()
        {
            if (repeaterViewControl == null)
            {
                return "not opened";
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            builder.Append("repeater=");
            // IsRepeaterEnabled contains "repeat", so it also shows up again in the property list
            // below.
            builder.Append(repeaterViewControl.IsRepeaterEnabled ? "on" : "off");

            try
            {
                System.Reflection.PropertyInfo[] properties =
                    repeaterViewControl.GetType().GetProperties(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);

                List<string> values = new List<string>();

                foreach (System.Reflection.PropertyInfo property in properties)
                {
                    // Only readable bool properties are read; this skips write-only properties.
                    if (property.PropertyType != typeof(bool) || !property.CanRead)
                    {
                        continue;
                    }

                    // Indexed properties are skipped because GetValue with null arguments cannot
                    // read them.
                    if (property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    string lower = property.Name.ToLowerInvariant();

                    // Only names containing aprs, gate, repeat or upload are kept. The test is on
                    // the lower-cased name, so it ignores case.
                    if (!(lower.Contains("aprs") ||
                          lower.Contains("gate") ||
                          lower.Contains("repeat") ||
                          lower.Contains("upload")))
                    {
                        continue;
                    }

                    // If a getter throws, the catch drops the whole property list, but the
                    // "repeater=on" or "repeater=off" prefix is kept.
                    object value = property.GetValue(repeaterViewControl, null);
                    values.Add(
                        property.Name + "=" +
                        (value is bool && (bool)value ? "1" : "0"));
                }

                values.Sort(StringComparer.OrdinalIgnoreCase);

                // A comma is added only when at least one property was found. An example result is
                // "repeater=on,IsRepeaterEnabled=1".
                if (values.Count > 0)
                {
                    builder.Append(",");
                    builder.Append(string.Join(",", values.ToArray()));
                }
            }
            catch
            {
                // Best-effort snapshot only.
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gives an empty string for a missing control or null Text, so the state builder never has
        /// to handle null.
        /// </summary>
        private string GetDiagnosticControlText(Control control)
        {
            if (control == null || control.Text == null)
            {
                return string.Empty;
            }

            return control.Text;
        }

        /// <summary>
        /// Logs one displayed packet as PACKET_TX or PACKET_RX with a numbered event id and the
        /// cleaned fields.
        /// </summary>
        private void DiagnosticRecordPacket(
            string time,
            string from,
            string to,
            string via,
            string type,
            string info)
        {
            string localCall = NormalizeBaseCallsign(GetLocalCallsign());
            string fromCall = NormalizeBaseCallsign(from);

            // A packet counts as transmitted when the base callsign of its sender equals the local
            // base callsign, ignoring case. An empty local callsign makes every packet RX.
            bool isTx =
                localCall.Length > 0 &&
                string.Equals(localCall, fromCall, StringComparison.OrdinalIgnoreCase);

            int eventNumber;
            if (isTx)
            {
                // Interlocked gives each caller a distinct number even when packets are recorded
                // from several threads. TX and RX keep separate counters.
                eventNumber = System.Threading.Interlocked.Increment(ref diagnosticTxEventId);
            }
            else
            {
                eventNumber = System.Threading.Interlocked.Increment(ref diagnosticRxEventId);
            }

            // "000000" pads to six digits, so RX number 42 becomes "RX-000042". Numbers above
            // 999999 print all their digits.
            string eventId = (isTx ? "TX-" : "RX-") + eventNumber.ToString("000000");

            DiagnosticLog(
                isTx ? "PACKET_TX" : "PACKET_RX",
                eventId +
                "; display_time=" + DiagnosticSanitize(time) +
                "; from=" + DiagnosticSanitize(from) +
                "; to=" + DiagnosticSanitize(to) +
                "; via=" + DiagnosticSanitize(via) +
                "; type=" + DiagnosticSanitize(type) +
                "; info=" + DiagnosticSanitize(info));
        }

        /// <summary>
        /// Logs a message entry under MESSAGE. Each field is cleaned so the record stays on one
        /// line.
        /// </summary>
        private void DiagnosticRecordMessageLog(
            string direction,
            string from,
            string to,
            string via,
            string type,
            string message)
        {
            DiagnosticLog(
                "MESSAGE",
                "direction=" + DiagnosticSanitize(direction) +
                "; from=" + DiagnosticSanitize(from) +
                "; to=" + DiagnosticSanitize(to) +
                "; via=" + DiagnosticSanitize(via) +
                "; type=" + DiagnosticSanitize(type) +
                "; text=" + DiagnosticSanitize(message));
        }

        /// <summary>
        /// Logs a terminal line with the tab it belongs to.
        /// </summary>
        private void DiagnosticRecordTerminalLine(string tabText, string text)
        {
            DiagnosticLog(
                "TERMINAL",
                "tab=" + DiagnosticSanitize(tabText) +
                "; text=" + DiagnosticSanitize(text));
        }

        /// <summary>
        /// Logs raw bytes as upper-case hex pairs separated by spaces, for example {0x01, 0xAB}
        /// becomes "01 AB". Null gives "bytes=null". An empty array gives "length=0; hex=".
        /// </summary>
        private void DiagnosticRecordRawFrame(string stage, byte[] data)
        {
            if (data == null)
            {
                DiagnosticLog("RAW_FRAME", DiagnosticSanitize(stage) + "; bytes=null");
                return;
            }

            // Each byte takes three characters of hex, so the 12000-character cap truncates frames
            // of roughly 4000 bytes or more.
            DiagnosticLog(
                "RAW_FRAME",
                DiagnosticSanitize(stage) +
                "; length=" + data.Length.ToString() +
                "; hex=" + BitConverter.ToString(data).Replace("-", " "));
        }

        /// <summary>
        /// Writes an EXCEPTION record with the context, type name, message and stack. Only the
        /// first inner exception is included. A null exception logs the context alone.
        /// </summary>
        private void DiagnosticRecordException(string context, Exception exception)
        {
            if (exception == null)
            {
                DiagnosticLog("EXCEPTION", DiagnosticSanitize(context));
                return;
            }

            DiagnosticLog(
                "EXCEPTION",
                DiagnosticSanitize(context) +
                "; type=" + exception.GetType().FullName +
                "; message=" + DiagnosticSanitize(exception.Message) +
                "; stack=" + DiagnosticSanitize(exception.StackTrace) +
                (exception.InnerException == null
                    ? string.Empty
                    : "; inner=" +
                      exception.InnerException.GetType().FullName +
                      ": " + DiagnosticSanitize(exception.InnerException.Message)));
        }

        /// <summary>
        /// Records an unhandled UI-thread exception and refreshes latest_status.txt.
        /// </summary>
        private void DiagnosticApplicationThreadException(
            object sender,
            ThreadExceptionEventArgs e)
        {
            DiagnosticRecordException(
                "Application.ThreadException",
                e == null ? null : e.Exception);

            WriteDiagnosticStatusSnapshot();
        }

        /// <summary>
        /// Records an AppDomain-wide unhandled exception, including whether the runtime reports it
        /// as terminating.
        /// </summary>
        private void DiagnosticCurrentDomainUnhandledException(
            object sender,
            System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case "as" gives null and only the
            // context is logged.
            Exception exception = e == null ? null : e.ExceptionObject as Exception;

            DiagnosticRecordException(
                "AppDomain.UnhandledException terminating=" +
                (e != null && e.IsTerminating ? "yes" : "no"),
                exception);

            WriteDiagnosticStatusSnapshot();
        }

        /// <summary>
        /// Records a faulted task whose exception was never observed.
        /// </summary>
        private void DiagnosticTaskSchedulerUnobservedTaskException(
            object sender,
            System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            DiagnosticRecordException(
                "TaskScheduler.UnobservedTaskException",
                e == null ? null : e.Exception);

            if (e != null)
            {
                // SetObserved marks the exception as handled for the runtime's unobserved-task
                // policy.
                e.SetObserved();
            }

            WriteDiagnosticStatusSnapshot();
        }

        /// <summary>
        /// Replaces latest_status.txt with the current status text. It does not need the log
        /// writer, so it works before the writer opens and after it closes. A blank log directory
        /// makes it do nothing.
        /// </summary>
        private void WriteDiagnosticStatusSnapshot()
        {
            if (string.IsNullOrWhiteSpace(diagnosticLogDirectory))
            {
                return;
            }

            try
            {
                string finalPath = System.IO.Path.Combine(
                    diagnosticLogDirectory,
                    "latest_status.txt");

                // The full text goes to a temporary file first, so a failed write leaves the
                // previous status file untouched.
                string temporaryPath = finalPath + ".tmp";

                System.IO.File.WriteAllText(
                    temporaryPath,
                    BuildDiagnosticStatusText(),
                    new System.Text.UTF8Encoding(false));

                // File.Move without an overwrite flag throws when the target exists, so the old
                // file is deleted first.
                if (System.IO.File.Exists(finalPath))
                {
                    System.IO.File.Delete(finalPath);
                }

                System.IO.File.Move(temporaryPath, finalPath);
            }
            catch
            {
                // A failed status snapshot must never affect operation.
            }
        }

        /// <summary>
        /// Opens the log directory in the system shell, creating it first if it is absent. Failures
        /// are logged, not shown.
        /// </summary>
        private void OpenDiagnosticLogFolder()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(diagnosticLogDirectory))
                {
                    return;
                }

                System.IO.Directory.CreateDirectory(diagnosticLogDirectory);

                // UseShellExecute must be true to open a folder path; without it, Process.Start
                // would try to run the folder as a program.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = diagnosticLogDirectory,
                        UseShellExecute = true
                    });
            }
            catch (Exception exception)
            {
                DiagnosticRecordException("Open log folder failed", exception);
            }
        }

        /// <summary>
        /// Creates the work-area panel, which holds one view at a time, and starts it with the
        /// terminal area.
        /// </summary>
        private Control BuildMainContentHost()
        {
            // Main content workspace.
            mainContentHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 245, 245)
            };

            // Monitor view: top terminal tabs and bottom Activity/Connections area.
            terminalAreaControl = BuildTerminalArea();
            terminalAreaControl.Dock = DockStyle.Fill;
            mainContentHost.Controls.Add(terminalAreaControl);
            // The terminal area is the view shown first, so the monitor state starts active.
            SetMonitorViewActive(true);

            return mainContentHost;
        }
        /// <summary>
        /// Switches the work area to the GPS view.
        /// </summary>
        private void BtnGps_Click(object sender, EventArgs e)
        {
            ShowGpsView();
        }

        /// <summary>
        /// Shows the GPS view in the work area. It does nothing until BuildMainContentHost has
        /// created the host.
        /// </summary>
        private void ShowGpsView()
        {
            if (mainContentHost == null)
            {
                return;
            }

            // The GPS view is built on first use and reused afterwards, so its label fields keep
            // pointing at live controls.
            if (gpsViewControl == null)
            {
                gpsViewControl = BuildGpsView();
            }

            // Replace only the work area.
            mainContentHost.SuspendLayout();
            // Controls.Clear removes the controls without disposing them, so the terminal area can
            // be added back later by ShowTerminalView.
            mainContentHost.Controls.Clear();

            gpsViewControl.Dock = DockStyle.Fill;
            mainContentHost.Controls.Add(gpsViewControl);

            mainContentHost.ResumeLayout();

            // After the swap, the monitor flag is cleared and the GPS labels are filled right away
            // instead of waiting for the next update.
            SetMonitorViewActive(false);
            UpdateGpsViewLabels();
        }

        /// <summary>
        /// Puts the terminal area back in the work area and marks the monitor view active again.
        /// </summary>
        private void ShowTerminalView()
        {
            // Both the host and the terminal area must already exist, which BuildMainContentHost
            // ensures.
            if (mainContentHost == null || terminalAreaControl == null)
            {
                return;
            }

            mainContentHost.SuspendLayout();
            mainContentHost.Controls.Clear();

            terminalAreaControl.Dock = DockStyle.Fill;
            mainContentHost.Controls.Add(terminalAreaControl);

            mainContentHost.ResumeLayout();

            SetMonitorViewActive(true);
        }

        /// <summary>
        /// Builds the GPS group as a single-column table with the map on top and the detail area
        /// below.
        /// </summary>
        private Control BuildGpsView()
        {
            GroupBox root = CreateGroupBox("GPS");

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(8)
            };

            // Bottom area has a fixed height.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            // The first row uses 100 percent, so the map takes whatever height is left above the
            // 166-pixel detail row.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 166.0F));

            layout.Controls.Add(BuildGpsMapArea(), 0, 0);
            layout.Controls.Add(BuildGpsDetailArea(), 0, 1);

            root.Controls.Add(layout);

            return root;
        }

        /// <summary>
        /// Builds the map panel with two pictures stacked in it, one for the map and one for an
        /// offline image. Both start hidden; UpdateGpsMapArea decides what to show.
        /// </summary>
        private Control BuildGpsMapArea()
        {
            gpsMapHostPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 6)
            };

            // StretchImage fills the panel with the map image whatever its size.
            gpsMapPictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Visible = false
            };

            // When the work area is resized, the map is refreshed.
            gpsMapHostPanel.Resize += delegate
            {
                // The last map URL is forgotten before refreshing, so the update after a resize
                // starts without a stored URL.
                gpsLastMapUrl = string.Empty;
                UpdateGpsMapArea(true);
            };

            // The offline image is loaded at 128 by 128 and centred, so it keeps its size when the
            // panel grows.
            gpsOfflinePictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Image = LoadImageFromFile("offline.png", new Size(128, 128)),
                Visible = false
            };

            // Both pictures fill the same panel, so only their Visible flags decide which one is
            // seen.
            gpsMapHostPanel.Controls.Add(gpsMapPictureBox);
            gpsMapHostPanel.Controls.Add(gpsOfflinePictureBox);

            return gpsMapHostPanel;
        }

        /// <summary>
        /// Lays out the detail area as a four-column grid. The top row holds the receiver,
        /// position, navigation and map-option groups; the bottom row, 45 pixels high, holds the
        /// raw NMEA panel and the send buttons.
        /// </summary>
        private Control BuildGpsDetailArea()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                Margin = new Padding(0)
            };

            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25.0F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25.0F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25.0F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25.0F));

            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45.0F));

            Control statusGroup = BuildGpsStatusGroup();
            Control positionGroup = BuildGpsPositionGroup();
            Control navigationGroup = BuildGpsNavigationGroup();
            Control mapOptionsGroup = BuildGpsMapOptionsGroup();
            Control rawNmeaPanel = BuildGpsRawNmeaPanel();
            Control sendButtonsPanel = BuildGpsSendButtonsPanel();

            layout.Controls.Add(statusGroup, 0, 0);
            layout.Controls.Add(positionGroup, 1, 0);
            layout.Controls.Add(navigationGroup, 2, 0);
            layout.Controls.Add(mapOptionsGroup, 3, 0);
            layout.Controls.Add(rawNmeaPanel, 0, 1);
            // Raw NMEA starts in column 0 and send buttons in column 2 of the bottom row; column 3
            // of that row is taken by the map-options span.
            layout.Controls.Add(sendButtonsPanel, 2, 1);

            // Raw NMEA covers columns 0 and 1, and map options cover both rows of column 3.
            layout.SetColumnSpan(rawNmeaPanel, 2);
            layout.SetRowSpan(mapOptionsGroup, 2);

            return layout;
        }

        /// <summary>
        /// Builds the receiver group. Each row's out parameter stores its value label in a field,
        /// so later updates write to those labels directly.
        /// </summary>
        private Control BuildGpsStatusGroup()
        {
            GroupBox group = CreateGroupBox("Receiver");

            TableLayoutPanel table = CreateGpsInfoTable();

            AddGpsInfoRow(table, "Status:", out gpsFixValueLabel);
            AddGpsInfoRow(table, "Fix quality:", out gpsFixQualityValueLabel);
            AddGpsInfoRow(table, "Receiver:", out gpsReceiverValueLabel);
            AddGpsInfoRow(table, "GPS time:", out gpsLastUpdateValueLabel);

            group.Controls.Add(table);

            return group;
        }

        /// <summary>
        /// Builds the position group, with latitude, longitude, altitude and HDOP labels stored in
        /// fields for later updates.
        /// </summary>
        private Control BuildGpsPositionGroup()
        {
            GroupBox group = CreateGroupBox("Position");

            TableLayoutPanel table = CreateGpsInfoTable();

            AddGpsInfoRow(table, "Latitude:", out gpsLatitudeValueLabel);
            AddGpsInfoRow(table, "Longitude:", out gpsLongitudeValueLabel);
            AddGpsInfoRow(table, "Altitude:", out gpsAltitudeValueLabel);
            AddGpsInfoRow(table, "HDOP:", out gpsHdopValueLabel);

            group.Controls.Add(table);

            return group;
        }

        /// <summary>
        /// Builds the navigation group, with speed, course, VDOP and PDOP labels stored in fields
        /// the same way.
        /// </summary>
        private Control BuildGpsNavigationGroup()
        {
            GroupBox group = CreateGroupBox("Navigation");

            TableLayoutPanel table = CreateGpsInfoTable();

            AddGpsInfoRow(table, "Speed:", out gpsSpeedValueLabel);
            AddGpsInfoRow(table, "Course:", out gpsCourseValueLabel);
            AddGpsInfoRow(table, "VDOP:", out gpsVdopValueLabel);
            AddGpsInfoRow(table, "PDOP:", out gpsPdopValueLabel);

            group.Controls.Add(table);

            return group;
        }
    }
}
