/*
 * Runs the text sessions that remote stations hold with the built-in BBS. Each received line goes
 * through ProcessBbsSessionLine, which either dispatches a command or feeds the Subject and Body
 * steps of a message being composed, until /EX stores it or /ABORT drops it. Sessions live in
 * bbsActiveSessions, keyed by normalized callsign and guarded by bbsSessionSync. Closing or idle
 * expiry marks a session closed, clears its draft and input state, then removes it. Stored
 * messages go into bbsMessages and are saved through SaveBbsDatabase, and in-memory changes are
 * undone when saving fails.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PacketConsolePro
{
    public partial class Form1
    {
        private const int BbsMaximumInputLineLength = 1024;
        /// <summary>
        /// Upper bound applied by ClampBbsTransportPayloadBytes, so no chunk from
        /// SplitBbsTransportOutput exceeds this many UTF-8 bytes whatever budget the caller asks
        /// for.
        /// </summary>
        private const int BbsMaximumTransportPayloadBytes = 256;
        private const int SoundcardTxQueueMaxFrames = 50;
        private const int SoundcardRxUnmuteAfterPttDefaultMilliseconds = 120;
        private const int SoundcardDcdOffLevelDefault = 12;

        /// <summary>
        /// Returns an empty list for null or empty text, never a list holding an empty chunk.
        /// Chunks are cut by byte count, not by line, so one line can span two chunks; only a
        /// surrogate pair is kept together.
        /// </summary>
        private List<string> SplitBbsTransportOutput(string outputText, int maximumPayloadBytes)
        {
            List<string> chunks = new List<string>();
            if (string.IsNullOrEmpty(outputText))
            {
                return chunks;
            }

            // The budget is clamped to 16..256 bytes first. Since one text element is at most 4
            // UTF-8 bytes, every element fits in an empty chunk and no single element can overflow
            // a chunk on its own.
            int limit = ClampBbsTransportPayloadBytes(maximumPayloadBytes);
            // Normalizing adds a trailing CR, so the last chunk always ends the final line.
            string normalized = NormalizeBbsTransportLineEndings(outputText);
            StringBuilder current = new StringBuilder();
            int currentBytes = 0;

            for (int i = 0; i < normalized.Length; i++)
            {
                string textElement;
                char value = normalized[i];
                // A high surrogate followed by its low surrogate is taken as one element so a
                // chunk boundary never falls between them. An unpaired surrogate is counted on its
                // own.
                if (char.IsHighSurrogate(value) && i + 1 < normalized.Length && char.IsLowSurrogate(normalized[i + 1]))
                {
                    textElement = normalized.Substring(i, 2);
                    i++;
                }
                else
                {
                    textElement = value.ToString();
                }

                int elementBytes = Encoding.UTF8.GetByteCount(textElement);
                // The current.Length > 0 guard stops an empty chunk being emitted. Example with
                // limit 16: 20 ASCII characters plus the added CR are 21 bytes, giving a 16-byte
                // chunk and then a 5-byte chunk.
                if (current.Length > 0 && currentBytes + elementBytes > limit)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                    currentBytes = 0;
                }

                current.Append(textElement);
                currentBytes += elementBytes;
            }

            if (current.Length > 0)
            {
                chunks.Add(current.ToString());
            }

            return chunks;
        }

        /// <summary>
        /// Converts every line ending to a bare CR and makes sure the text ends with one. Example:
        /// "a\r\nb\rc\n" becomes "a\rb\rc\r", and "ok" becomes "ok\r".
        /// </summary>
        private string NormalizeBbsTransportLineEndings(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Order matters. CRLF is collapsed first; if lone CRs were turned into LF before that,
            // "\r\n" would become "\n\n" and then two CRs, adding a blank line.
            string normalized = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r");
            if (!normalized.EndsWith("\r", StringComparison.Ordinal))
            {
                normalized += "\r";
            }

            return normalized;
        }

        /// <summary>
        /// Keeps the payload budget within 16..BbsMaximumTransportPayloadBytes. Example: 10 gives
        /// 16, 300 gives 256, and 128 is returned unchanged.
        /// </summary>
        private int ClampBbsTransportPayloadBytes(int maximumPayloadBytes)
        {
            if (maximumPayloadBytes < 16)
            {
                return 16;
            }

            if (maximumPayloadBytes > BbsMaximumTransportPayloadBytes)
            {
                return BbsMaximumTransportPayloadBytes;
            }

            return maximumPayloadBytes;
        }

        /// <summary>
        /// Concatenates reply fragments and inserts Environment.NewLine only when neither the end
        /// of the builder nor the start of the new text already has a CR or LF. This keeps
        /// fragments off one line without doubling line breaks. A null builder or empty text is
        /// ignored.
        /// </summary>
        private void AppendBbsSessionOutput(StringBuilder builder, string outputText)
        {
            if (builder == null || string.IsNullOrEmpty(outputText))
            {
                return;
            }

            if (builder.Length > 0 &&
                builder[builder.Length - 1] != '\r' &&
                builder[builder.Length - 1] != '\n' &&
                outputText[0] != '\r' &&
                outputText[0] != '\n')
            {
                builder.AppendLine();
            }

            builder.Append(outputText);
        }

        /// <summary>
        /// Clears the partly received line and its line-assembly flags, so input that arrives after
        /// a close or expiry starts from a clean state. A null session is tolerated.
        /// </summary>
        private void ResetBbsSessionInputBuffer(BbsSessionState session)
        {
            if (session == null)
            {
                return;
            }

            session.InputBuffer.Clear();
            session.LastInputWasCarriageReturn = false;
            session.DiscardInputUntilEndOfLine = false;
            session.SkipEndOfLineAfterControlZ = false;
        }

        /// <summary>
        /// With no session under the normalized callsign, it still returns a result carrying "No
        /// active session" instead of failing. Otherwise it marks the session closed before
        /// removing it, so any code still holding the object sees it as closed. The sign-off text
        /// is included only when includeSignOff is true.
        /// </summary>
        private BbsSessionResult CloseBbsRemoteSession(string remoteCallsign, bool includeSignOff, string closeReason)
        {
            string normalized = NormalizeCallsign(remoteCallsign);
            BbsSessionState session = GetBbsRemoteSession(normalized);
            if (session == null)
            {
                return new BbsSessionResult(string.Empty, true, "No active session");
            }

            session.IsClosed = true;
            // A blank reason defaults to "Local close"; anything else is trimmed.
            session.CloseReason = string.IsNullOrWhiteSpace(closeReason) ? "Local close" : closeReason.Trim();
            ResetBbsPendingSessionMessage(session);
            ResetBbsSessionInputBuffer(session);
            RemoveBbsRemoteSession(normalized, session);
            WriteBbsLog("SESSION", "Command session closed for " + normalized + " - " + session.CloseReason);
            return new BbsSessionResult(includeSignOff ? BuildBbsSignOffText() : string.Empty, true, session.CloseReason);
        }

        /// <summary>
        /// Checking also expires the session lazily. An idle or already closed session is cleaned
        /// up and removed here, and false is returned, so callers never see a stale session as
        /// open.
        /// </summary>
        private bool IsBbsRemoteSessionOpen(string remoteCallsign)
        {
            string normalized = NormalizeCallsign(remoteCallsign);
            BbsSessionState session = GetBbsRemoteSession(normalized);
            if (session == null)
            {
                return false;
            }

            if (IsBbsSessionExpired(session, DateTime.UtcNow))
            {
                session.IsClosed = true;
                session.CloseReason = "Idle timeout";
                ResetBbsPendingSessionMessage(session);
                ResetBbsSessionInputBuffer(session);
                RemoveBbsRemoteSession(normalized, session);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects a callsign that has already been normalized; a blank key returns null without
        /// taking the lock.
        /// </summary>
        private BbsSessionState GetBbsRemoteSession(string normalizedCallsign)
        {
            if (string.IsNullOrWhiteSpace(normalizedCallsign))
            {
                return null;
            }

            lock (bbsSessionSync)
            {
                BbsSessionState session;
                return bbsActiveSessions.TryGetValue(normalizedCallsign, out session) ? session : null;
            }
        }

        /// <summary>
        /// Removes the entry only if it is still the expected object, so a session that replaced it
        /// under the same callsign in the meantime is left in place. Passing null for
        /// expectedSession removes whatever entry is there.
        /// </summary>
        private void RemoveBbsRemoteSession(string normalizedCallsign, BbsSessionState expectedSession)
        {
            if (string.IsNullOrWhiteSpace(normalizedCallsign))
            {
                return;
            }

            lock (bbsSessionSync)
            {
                BbsSessionState session;
                if (bbsActiveSessions.TryGetValue(normalizedCallsign, out session) &&
                    (expectedSession == null || ReferenceEquals(session, expectedSession)))
                {
                    bbsActiveSessions.Remove(normalizedCallsign);
                }
            }
        }

        /// <summary>
        /// Sweeps all sessions under the lock and returns the callsign keys it closed, which is
        /// empty when none were idle.
        /// </summary>
        private List<string> ExpireBbsRemoteSessions()
        {
            DateTime nowUtc = DateTime.UtcNow;
            List<string> closedSessions = new List<string>();
            lock (bbsSessionSync)
            {
                foreach (KeyValuePair<string, BbsSessionState> entry in bbsActiveSessions)
                {
                    if (IsBbsSessionExpired(entry.Value, nowUtc))
                    {
                        entry.Value.IsClosed = true;
                        entry.Value.CloseReason = "Idle timeout";
                        ResetBbsPendingSessionMessage(entry.Value);
                        ResetBbsSessionInputBuffer(entry.Value);
                        closedSessions.Add(entry.Key);
                    }
                }

                // Keys are removed after the enumeration ends because changing a Dictionary while
                // enumerating it throws InvalidOperationException.
                foreach (string closedSession in closedSessions)
                {
                    bbsActiveSessions.Remove(closedSession);
                }
            }

            return closedSessions;
        }

        /// <summary>
        /// Null and closed sessions count as expired, which is how a remote sign-off that only sets
        /// IsClosed later gets removed by IsBbsRemoteSessionOpen or ExpireBbsRemoteSessions.
        /// </summary>
        private bool IsBbsSessionExpired(BbsSessionState session, DateTime nowUtc)
        {
            if (session == null || session.IsClosed)
            {
                return true;
            }

            // Inclusive 15-minute idle limit. Example: last activity at 10:00 UTC and now 10:15
            // UTC gives exactly 15 minutes, so the session is expired.
            return nowUtc - session.LastActivityUtc >= TimeSpan.FromMinutes(15);
        }

        private string BuildBbsSignOffText()
        {
            return GetBbsText("GOODBYE");
        }

        /// <summary>
        /// Builds the greeting: system identifier, welcome, and connected lines, each ending in a
        /// newline, then the prompt without a trailing newline so input follows it.
        /// </summary>
        private string BuildBbsSessionWelcome(BbsSessionState session)
        {
            EnsureBbsSettingsDefaults();
            StringBuilder builder = new StringBuilder();
            string remoteCallsign = session == null ? string.Empty : session.RemoteCallsign;
            // When the BBS is switched off, the session is marked closed and only the disabled
            // notice is returned, with no prompt.
            if (!bbsEnabledSetting)
            {
                if (session != null)
                {
                    session.IsClosed = true;
                    session.CloseReason = "BBS disabled";
                }
                return GetBbsText("BBS_DISABLED");
            }

            builder.AppendLine(BuildBbsSystemIdentifier());
            builder.AppendLine(GetBbsText("WELCOME"));
            builder.AppendLine(GetBbsText("CONNECTED", "REMOTE", remoteCallsign));
            builder.Append(BuildBbsPrompt());
            return builder.ToString();
        }

        /// <summary>
        /// A closed session yields an empty reply, so lines arriving after sign-off produce no
        /// output.
        /// </summary>
        private string ProcessBbsSessionLine(BbsSessionState session, string inputLine)
        {
            if (session == null)
            {
                return GetBbsText("SESSION_ERROR");
            }

            if (session.IsClosed)
            {
                return string.Empty;
            }

            // Activity is stamped before dispatch, so any line, even an empty or unknown one,
            // resets the 15-minute idle timer.
            session.LastActivityUtc = DateTime.UtcNow;

            // Only trailing whitespace is removed here, so body lines keep their leading
            // indentation; command mode trims both ends below.
            string line = inputLine == null ? string.Empty : inputLine.TrimEnd();
            if (session.InputMode == BbsSessionInputMode.Subject)
            {
                return ProcessBbsSessionSubject(session, line);
            }

            if (session.InputMode == BbsSessionInputMode.Body)
            {
                return ProcessBbsSessionBody(session, line);
            }

            string command = line.Trim();
            if (command.Length == 0)
            {
                return BuildBbsPrompt();
            }

            // Splits into at most two parts, keyword and the rest. The trimmed command is
            // non-empty, so parts[0] always exists. Example: "sp dest @hub" gives keyword "SP" and
            // arguments "dest @hub".
            string[] parts = command.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string keyword = parts[0].ToUpperInvariant();
            string arguments = parts.Length > 1 ? parts[1].Trim() : string.Empty;

            if (keyword == "H" || keyword == "?" || keyword == "HELP")
            {
                // Only the argument "HU", in any case, selects the Hungarian help.
                return BuildBbsHelpText(string.Equals(arguments, "HU", StringComparison.OrdinalIgnoreCase));
            }

            if (keyword == "INFO" || keyword == "I")
            {
                return GetBbsText("INFO") + Environment.NewLine + BuildBbsPrompt();
            }

            if (keyword == "L" || keyword == "LM" || keyword == "LB")
            {
                return BuildBbsMessageListForSession(session, keyword);
            }

            if (keyword == "R")
            {
                return ReadBbsMessageForSession(session, arguments);
            }

            if (keyword == "SP")
            {
                return BeginBbsSessionMessage(session, "P", arguments);
            }

            if (keyword == "SB")
            {
                return BeginBbsSessionMessage(session, "B", arguments);
            }

            if (keyword == "K")
            {
                return DeleteBbsMessageForSession(session, arguments);
            }

            // "B" alone signs off, while "SB" sends a bulletin. The session is only marked closed
            // here; it is removed later once expiry treats it as expired.
            if (keyword == "B" || keyword == "Q" || keyword == "QUIT" || keyword == "BYE")
            {
                session.IsClosed = true;
                session.CloseReason = "Remote sign-off";
                return BuildBbsSignOffText();
            }

            return GetBbsText("UNKNOWN_COMMAND") + Environment.NewLine + BuildBbsPrompt();
        }

        /// <summary>
        /// In Subject mode, /ABORT drops the draft, and an empty subject re-prompts without leaving
        /// Subject mode.
        /// </summary>
        private string ProcessBbsSessionSubject(BbsSessionState session, string line)
        {
            string subject = line.Trim();
            if (string.Equals(subject, "/ABORT", StringComparison.OrdinalIgnoreCase))
            {
                ResetBbsPendingSessionMessage(session);
                return GetBbsText("MESSAGE_ABORTED") + Environment.NewLine + BuildBbsPrompt();
            }

            if (subject.Length == 0)
            {
                return GetBbsText("SUBJECT_EMPTY") + Environment.NewLine + GetBbsText("SUBJECT_PROMPT");
            }

            // Subjects are capped at 79 characters in a forwarding transfer and 120 otherwise.
            // Example: a 100-character subject keeps its first 79 characters during forwarding and
            // stays whole otherwise.
            int maximumSubjectLength = session.PendingForwardTransfer ? 79 : 120;
            if (subject.Length > maximumSubjectLength)
            {
                subject = subject.Substring(0, maximumSubjectLength);
            }

            session.PendingSubject = subject;
            session.PendingBodyLines.Clear();
            session.InputMode = BbsSessionInputMode.Body;
            // In a forwarding transfer, body instructions are suppressed and the reply is empty.
            if (session.PendingForwardTransfer)
            {
                return string.Empty;
            }

            return GetBbsText("BODY_INSTRUCTIONS");
        }

        /// <summary>
        /// The /EX check runs before the line is appended, so the terminator is never stored.
        /// Ordinary lines produce an empty reply, so nothing is echoed while the body is typed.
        /// </summary>
        private string ProcessBbsSessionBody(BbsSessionState session, string line)
        {
            if (string.Equals(line.Trim(), "/ABORT", StringComparison.OrdinalIgnoreCase))
            {
                ResetBbsPendingSessionMessage(session);
                return GetBbsText("MESSAGE_ABORTED") + Environment.NewLine + BuildBbsPrompt();
            }

            if (string.Equals(line.Trim(), "/EX", StringComparison.OrdinalIgnoreCase))
            {
                return StoreBbsSessionMessage(session);
            }

            session.PendingBodyLines.Add(line);
            // Size is recomputed over the whole draft after each line, using the remote callsign
            // as sender when no originator was given, so the limit trips on the line that crosses
            // it.
            int sizeBytes = CalculateBbsMessageSizeBytes(string.IsNullOrWhiteSpace(session.PendingFrom) ? session.RemoteCallsign : session.PendingFrom, session.PendingTo, session.PendingAtBbs, session.PendingSubject, string.Join(Environment.NewLine, session.PendingBodyLines.ToArray()));
            // The size setting is floored at 1 KB. Example: a setting of 0 gives a 1024-byte
            // limit, and 8 gives 8192 bytes.
            int maximumSizeBytes = Math.Max(1, bbsMaximumMessageSizeKbSetting) * 1024;
            if (sizeBytes > maximumSizeBytes)
            {
                // Going over the limit discards the whole draft and returns the session to command
                // mode.
                ResetBbsPendingSessionMessage(session);
                return GetBbsText("MESSAGE_TOO_LARGE") + Environment.NewLine + BuildBbsPrompt();
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks that the BBS is enabled and that the message type is allowed, parses the
        /// addressing, and enters Subject mode. Nothing is stored until /EX.
        /// </summary>
        private string BeginBbsSessionMessage(BbsSessionState session, string messageType, string arguments)
        {
            if (!bbsEnabledSetting)
            {
                return GetBbsText("BBS_DISABLED") + Environment.NewLine + BuildBbsPrompt();
            }

            bool isBulletin = string.Equals(messageType, "B", StringComparison.OrdinalIgnoreCase);
            if (isBulletin && !bbsAllowBulletinsSetting)
            {
                return GetBbsText("BULLETINS_DISABLED") + Environment.NewLine + BuildBbsPrompt();
            }

            if (!isBulletin && !bbsAllowPersonalMessagesSetting)
            {
                return GetBbsText("PERSONAL_DISABLED") + Environment.NewLine + BuildBbsPrompt();
            }

            string destination;
            string atBbs;
            string originator;
            string bid;
            bool forwardingTransfer;
            // Bulletins default their destination to "ALL" when no argument is given; personal
            // messages have no default, so a missing destination gives the usage text.
            ParseBbsSendArguments(arguments, isBulletin ? "ALL" : string.Empty, out destination, out atBbs, out originator, out bid, out forwardingTransfer);
            if (destination.Length == 0)
            {
                return GetBbsText(isBulletin ? "SEND_USAGE_BULLETIN" : "SEND_USAGE_PERSONAL") + Environment.NewLine + BuildBbsPrompt();
            }

            // A forwarded bulletin must carry a BID. A BID already known is refused here and
            // checked again when the message is stored.
            if (forwardingTransfer && isBulletin && bid.Length == 0)
            {
                return "NO missing BID" + Environment.NewLine + BuildBbsPrompt();
            }

            if (bid.Length > 0 && IsKnownBbsBid(bid))
            {
                return "NO duplicate BID" + Environment.NewLine + BuildBbsPrompt();
            }

            session.PendingType = isBulletin ? "B" : "P";
            session.PendingTo = destination;
            // An empty @BBS falls back to this BBS's own callsign, and an empty originator falls
            // back to the connected station's callsign.
            session.PendingAtBbs = atBbs.Length == 0 ? bbsCallsignSetting : atBbs;
            session.PendingFrom = originator.Length == 0 ? session.RemoteCallsign : originator;
            session.PendingBid = bid;
            session.PendingForwardTransfer = forwardingTransfer;
            session.PendingSubject = string.Empty;
            session.PendingBodyLines.Clear();
            session.InputMode = BbsSessionInputMode.Subject;
            // Forwarding transfers get a bare "OK" instead of the subject prompt.
            if (forwardingTransfer)
            {
                return "OK";
            }

            return GetBbsText("SUBJECT_PROMPT");
        }

        private void ParseBbsSendArguments(string arguments, string defaultDestination, out string destination, out string atBbs, out string originator, out string bid, out bool forwardingTransfer)
        {
            destination = string.Empty;
            atBbs = string.Empty;
            originator = string.Empty;
            bid = string.Empty;
            forwardingTransfer = false;

            string value = arguments == null ? string.Empty : arguments.Trim();
            if (value.Length == 0)
            {
                destination = NormalizeCallsign(defaultDestination);
                return;
            }

            string[] parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0)
            {
                destination = NormalizeCallsign(parts[0]);
            }

            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // A lone "@" or "<" with no following token matches neither branch and is ignored.
                if (part == "@" && i + 1 < parts.Length)
                {
                    atBbs = NormalizeBbsAddress(parts[++i]);
                }
                else if (part.StartsWith("@", StringComparison.Ordinal) && part.Length > 1)
                {
                    atBbs = NormalizeBbsAddress(part.Substring(1));
                }
                else if (part == "<" && i + 1 < parts.Length)
                {
                    originator = NormalizeCallsign(parts[++i]);
                    forwardingTransfer = true;
                }
                else if (part.StartsWith("<", StringComparison.Ordinal) && part.Length > 1)
                {
                    originator = NormalizeCallsign(part.Substring(1));
                    forwardingTransfer = true;
                }
                else if (part == "$" && i + 1 < parts.Length)
                {
                    bid = NormalizeBbsBid(parts[++i]);
                    forwardingTransfer = true;
                }
                else if (part.StartsWith("$", StringComparison.Ordinal))
                {
                    bid = NormalizeBbsBid(part.Substring(1));
                    forwardingTransfer = true;
                }
            }

            // Covers a first token that normalizes to an empty string.
            if (destination.Length == 0)
            {
                destination = NormalizeCallsign(defaultDestination);
            }
        }

        /// <summary>
        /// Normalizes each dot-separated label with NormalizeCallsign, drops labels that come out
        /// empty (for example from doubled dots), rejoins them with dots, and cuts the result to 31
        /// characters.
        /// </summary>
        private string NormalizeBbsAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return string.Empty;
            }

            string[] labels = address.Trim().ToUpperInvariant().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> normalizedLabels = new List<string>();
            foreach (string label in labels)
            {
                string normalized = NormalizeCallsign(label);
                if (normalized.Length > 0)
                {
                    normalizedLabels.Add(normalized);
                }
            }

            string result = string.Join(".", normalizedLabels.ToArray());
            return result.Length <= 31 ? result : result.Substring(0, 31);
        }

        /// <summary>
        /// Keeps only printable ASCII from '!' to '~', upper-cased, and stops at 12 characters.
        /// Example: " abc-12 3 " becomes "ABC-123" because the inner space is outside that range.
        /// </summary>
        private string NormalizeBbsBid(string bid)
        {
            if (string.IsNullOrWhiteSpace(bid))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            string value = bid.Trim().ToUpperInvariant();
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                if (character >= '!' && character <= '~' && !char.IsWhiteSpace(character))
                {
                    builder.Append(character);
                    if (builder.Length >= 12)
                    {
                        break;
                    }
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// An empty body is refused unless this is a forwarding transfer. The draft is not reset in
        /// that case, so the station stays in Body mode and can keep typing.
        /// </summary>
        private string StoreBbsSessionMessage(BbsSessionState session)
        {
            string body = string.Join(Environment.NewLine, session.PendingBodyLines.ToArray()).TrimEnd();
            if (body.Length == 0 && !session.PendingForwardTransfer)
            {
                return GetBbsText("BODY_EMPTY");
            }

            bool isBulletin = string.Equals(session.PendingType, "B", StringComparison.OrdinalIgnoreCase);
            string selfCallsign = NormalizeBaseCallsign(bbsCallsignSetting);
            string normalizedTo = NormalizeBaseCallsign(session.PendingTo);
            // Bulletins go to Bulletins; personal mail to this BBS's own base callsign goes to
            // Inbox; everything else goes to ForwardQueue.
            BbsFolder folder;
            if (isBulletin)
            {
                folder = BbsFolder.Bulletins;
            }
            else if (normalizedTo.Length > 0 && string.Equals(normalizedTo, selfCallsign, StringComparison.OrdinalIgnoreCase))
            {
                folder = BbsFolder.Inbox;
            }
            else
            {
                folder = BbsFolder.ForwardQueue;
            }

            string from = string.IsNullOrWhiteSpace(session.PendingFrom) ? session.RemoteCallsign : session.PendingFrom;
            string bid = NormalizeBbsBid(session.PendingBid);
            // Bulletins without a BID get one generated from the ID this message is about to
            // receive.
            if (isBulletin && bid.Length == 0)
            {
                bid = GenerateBbsBid(bbsNextMessageId);
            }

            // Duplicate BIDs are checked again here, because a BID could have become known between
            // the SP/SB command and /EX.
            if (bid.Length > 0 && IsKnownBbsBid(bid))
            {
                ResetBbsPendingSessionMessage(session);
                return "NO duplicate BID" + Environment.NewLine + BuildBbsPrompt();
            }

            int sizeBytes = CalculateBbsMessageSizeBytes(from, session.PendingTo, session.PendingAtBbs, session.PendingSubject, body);
            int maximumSizeBytes = Math.Max(1, bbsMaximumMessageSizeKbSetting) * 1024;
            if (sizeBytes > maximumSizeBytes)
            {
                ResetBbsPendingSessionMessage(session);
                return GetBbsText("MESSAGE_TOO_LARGE") + Environment.NewLine + BuildBbsPrompt();
            }

            BbsMessageRecord record = new BbsMessageRecord
            {
                Id = bbsNextMessageId,
                Folder = folder,
                PreviousFolder = folder,
                Type = isBulletin ? "B" : "P",
                From = from,
                To = session.PendingTo,
                AtBbs = session.PendingAtBbs,
                Bid = bid,
                Subject = session.PendingSubject,
                Body = body,
                CreatedUtc = DateTime.UtcNow,
                IsRead = false,
                SizeBytes = sizeBytes
            };

            // Registration, insertion and the ID increment happen before saving so the saved state
            // includes them. If saving fails, all three are undone, and the BID is removed only
            // when this call registered it, so a BID that was already known stays known.
            bool bidRegistered = RegisterKnownBbsBid(record.Bid, record.CreatedUtc);
            bbsMessages.Add(record);
            bbsNextMessageId++;
            if (!SaveBbsDatabase())
            {
                bbsMessages.Remove(record);
                // The counter is never rolled back below 1.
                bbsNextMessageId = Math.Max(1, bbsNextMessageId - 1);
                if (bidRegistered)
                {
                    bbsKnownBids.Remove(record.Bid);
                }
                ResetBbsPendingSessionMessage(session);
                return GetBbsText("MESSAGE_SAVE_FAILED") + Environment.NewLine + BuildBbsPrompt();
            }

            WriteBbsLog("MESSAGE", "Received " + (isBulletin ? "bulletin" : "personal message") + " ID " + record.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " from " + record.From + " to " + record.To + (string.IsNullOrWhiteSpace(record.AtBbs) ? string.Empty : " @ " + record.AtBbs) + (string.IsNullOrWhiteSpace(record.Bid) ? string.Empty : " BID " + record.Bid));
            ResetBbsPendingSessionMessage(session);
            RefreshBbsView(record.Id);
            return GetBbsText("MESSAGE_STORED", "MESSAGE_ID", record.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) + Environment.NewLine + BuildBbsPrompt();
        }

        /// <summary>
        /// Returns the session to command mode and clears every draft field. Unlike
        /// ResetBbsSessionInputBuffer it has no null check, so callers must pass a live session.
        /// </summary>
        private void ResetBbsPendingSessionMessage(BbsSessionState session)
        {
            session.InputMode = BbsSessionInputMode.Command;
            session.PendingType = string.Empty;
            session.PendingTo = string.Empty;
            session.PendingAtBbs = string.Empty;
            session.PendingFrom = string.Empty;
            session.PendingBid = string.Empty;
            session.PendingForwardTransfer = false;
            session.PendingSubject = string.Empty;
            session.PendingBodyLines.Clear();
        }

        /// <summary>
        /// Hungarian help is decomposed to NFD and its non-spacing marks are dropped, so accented
        /// letters reach the station as base letters. Example: "á" becomes "a" plus a combining
        /// acute, and only the "a" is kept.
        /// </summary>
        private string BuildBbsHelpText(bool hungarian)
        {
            string helpText = GetBbsText(hungarian ? "HELP_HU" : "HELP");
            if (hungarian)
            {
                string normalized = helpText.Normalize(NormalizationForm.FormD);
                StringBuilder builder = new StringBuilder(normalized.Length);
                foreach (char character in normalized)
                {
                    if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    {
                        builder.Append(character);
                    }
                }
                helpText = builder.ToString();
            }

            return helpText + Environment.NewLine + BuildBbsPrompt();
        }

        /// <summary>
        /// "LM" lists only personal messages this station may see, "LB" lists only bulletins, and
        /// "L" lists both. Trashed messages are never listed.
        /// </summary>
        private string BuildBbsMessageListForSession(BbsSessionState session, string command)
        {
            bool onlyPersonal = string.Equals(command, "LM", StringComparison.OrdinalIgnoreCase);
            bool onlyBulletin = string.Equals(command, "LB", StringComparison.OrdinalIgnoreCase);
            List<BbsMessageRecord> visibleMessages = new List<BbsMessageRecord>();
            foreach (BbsMessageRecord message in bbsMessages)
            {
                if (message.Folder == BbsFolder.Trash)
                {
                    continue;
                }

                bool isBulletin = string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase);
                bool isPersonalForSession = !isBulletin && IsBbsMessageAccessibleToSession(message, session);
                if (onlyPersonal && isPersonalForSession)
                {
                    visibleMessages.Add(message);
                }
                else if (onlyBulletin && isBulletin)
                {
                    visibleMessages.Add(message);
                }
                else if (!onlyPersonal && !onlyBulletin && (isBulletin || isPersonalForSession))
                {
                    visibleMessages.Add(message);
                }
            }

            // Sorting by descending ID puts the newest first, so the 50-row cap keeps the most
            // recent messages.
            visibleMessages.Sort((left, right) => right.Id.CompareTo(left.Id));
            StringBuilder builder = new StringBuilder();
            if (visibleMessages.Count == 0)
            {
                builder.AppendLine(GetBbsText("NO_MESSAGES"));
                builder.Append(BuildBbsPrompt());
                return builder.ToString();
            }

            builder.AppendLine(GetBbsText("LIST_HEADER"));
            int limit = Math.Min(50, visibleMessages.Count);
            for (int i = 0; i < limit; i++)
            {
                BbsMessageRecord message = visibleMessages[i];
                // Fixed-width row: ID padded to 4, type, sender and recipient cut and padded to
                // 10, creation date, and subject cut to 36. Example: ID 7 starts the row with "
                // 7  P  ".
                builder.Append(message.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(4));
                builder.Append("  ");
                builder.Append((string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase) ? "B" : "P").PadRight(1));
                builder.Append("  ");
                builder.Append(TruncateBbsSessionField(message.From, 10).PadRight(10));
                builder.Append(" ");
                builder.Append(TruncateBbsSessionField(message.To, 10).PadRight(10));
                builder.Append(" ");
                builder.Append(message.CreatedUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                builder.Append(" ");
                builder.AppendLine(TruncateBbsSessionField(message.Subject, 36));
            }

            // A note with the cap is added only when some matching messages were not shown.
            if (visibleMessages.Count > limit)
            {
                builder.AppendLine(GetBbsText("LIST_LIMIT", "COUNT", limit.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            builder.Append(BuildBbsPrompt());
            return builder.ToString();
        }

        /// <summary>
        /// The argument must be a plain integer parsed with the invariant culture; anything else
        /// gives the usage text.
        /// </summary>
        private string ReadBbsMessageForSession(BbsSessionState session, string arguments)
        {
            int messageId;
            if (!int.TryParse(arguments, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out messageId))
            {
                return GetBbsText("READ_USAGE") + Environment.NewLine + BuildBbsPrompt();
            }

            BbsMessageRecord message = FindBbsMessageById(messageId);
            // Missing, trashed and inaccessible messages all get the same not-found reply.
            if (message == null || message.Folder == BbsFolder.Trash || !IsBbsMessageAccessibleToSession(message, session))
            {
                return GetBbsText("READ_NOT_FOUND") + Environment.NewLine + BuildBbsPrompt();
            }

            // Only the addressee marks a message as read, compared by base callsign; the sender
            // reading it leaves it unread. The save result is not checked here.
            if (!message.IsRead && string.Equals(NormalizeBaseCallsign(message.To), NormalizeBaseCallsign(session.RemoteCallsign), StringComparison.OrdinalIgnoreCase))
            {
                message.IsRead = true;
                SaveBbsDatabase();
                RefreshBbsView(message.Id);
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Message " + message.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.AppendLine("From: " + message.From);
            builder.AppendLine("To: " + message.To);
            builder.AppendLine("@BBS: " + message.AtBbs);
            if (!string.IsNullOrWhiteSpace(message.Bid))
            {
                builder.AppendLine("BID: " + message.Bid);
            }
            builder.AppendLine("Date: " + message.CreatedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture));
            builder.AppendLine("Subject: " + message.Subject);
            builder.AppendLine();
            builder.AppendLine(message.Body);
            builder.AppendLine();
            builder.Append(BuildBbsPrompt());
            return builder.ToString();
        }

        /// <summary>
        /// Deleting moves the message to Trash instead of removing it, recording the folder it came
        /// from in PreviousFolder.
        /// </summary>
        private string DeleteBbsMessageForSession(BbsSessionState session, string arguments)
        {
            int messageId;
            if (!int.TryParse(arguments, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out messageId))
            {
                return GetBbsText("DELETE_USAGE") + Environment.NewLine + BuildBbsPrompt();
            }

            BbsMessageRecord message = FindBbsMessageById(messageId);
            // Missing, trashed and not-permitted messages all get the same reply.
            if (message == null || message.Folder == BbsFolder.Trash || !CanBbsSessionDeleteMessage(message, session))
            {
                return GetBbsText("DELETE_NOT_ALLOWED") + Environment.NewLine + BuildBbsPrompt();
            }

            BbsFolder originalFolder = message.Folder;
            BbsFolder originalPreviousFolder = message.PreviousFolder;
            message.PreviousFolder = originalFolder;
            message.Folder = BbsFolder.Trash;
            // If saving fails, both folder fields are restored so memory matches what was last
            // saved.
            if (!SaveBbsDatabase())
            {
                message.Folder = originalFolder;
                message.PreviousFolder = originalPreviousFolder;
                return GetBbsText("DELETE_FAILED") + Environment.NewLine + BuildBbsPrompt();
            }

            WriteBbsLog("MESSAGE", "Remote station " + session.RemoteCallsign + " moved message ID " + messageId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " to Trash");
            RefreshBbsView();
            return GetBbsText("DELETE_SUCCESS", "MESSAGE_ID", messageId.ToString(System.Globalization.CultureInfo.InvariantCulture)) + Environment.NewLine + BuildBbsPrompt();
        }

        /// <summary>
        /// Bulletins are readable by everyone; personal messages only by their sender or addressee,
        /// with callsigns compared after NormalizeBaseCallsign, ignoring case.
        /// </summary>
        private bool IsBbsMessageAccessibleToSession(BbsMessageRecord message, BbsSessionState session)
        {
            if (message == null || session == null)
            {
                return false;
            }

            if (string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string normalizedRemote = NormalizeBaseCallsign(session.RemoteCallsign);
            string normalizedFrom = NormalizeBaseCallsign(message.From);
            string normalizedTo = NormalizeBaseCallsign(message.To);
            return string.Equals(normalizedRemote, normalizedFrom, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalizedRemote, normalizedTo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sender may delete any of its messages, bulletins included; the addressee may delete
        /// only personal messages, so a station whose callsign equals a bulletin's destination
        /// cannot delete that bulletin.
        /// </summary>
        private bool CanBbsSessionDeleteMessage(BbsMessageRecord message, BbsSessionState session)
        {
            if (message == null || session == null)
            {
                return false;
            }

            string normalizedRemote = NormalizeBaseCallsign(session.RemoteCallsign);
            string normalizedFrom = NormalizeBaseCallsign(message.From);
            string normalizedTo = NormalizeBaseCallsign(message.To);
            return string.Equals(normalizedRemote, normalizedFrom, StringComparison.OrdinalIgnoreCase) ||
                   (!string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(normalizedRemote, normalizedTo, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Linear scan that returns the first record with the ID, or null.
        /// </summary>
        private BbsMessageRecord FindBbsMessageById(int messageId)
        {
            foreach (BbsMessageRecord message in bbsMessages)
            {
                if (message.Id == messageId)
                {
                    return message;
                }
            }

            return null;
        }

        private string BuildBbsPrompt()
        {
            return GetBbsText("PROMPT");
        }

        /// <summary>
        /// Trims the value, treats null as empty, and returns it whole when maximumLength is zero
        /// or negative.
        /// </summary>
        private string TruncateBbsSessionField(string value, int maximumLength)
        {
            string normalized = value == null ? string.Empty : value.Trim();
            if (maximumLength <= 0 || normalized.Length <= maximumLength)
            {
                return normalized;
            }

            return normalized.Substring(0, maximumLength);
        }

        /// <summary>
        /// Adds the prefix unless the subject already starts with it, ignoring case. Example:
        /// "Hello" with "RE:" gives "RE: Hello", while "re: hello" is returned as is. An empty
        /// subject returns just the prefix, and an empty prefix returns the subject unchanged
        /// because every string starts with "".
        /// </summary>
        private string AddBbsSubjectPrefix(string subject, string prefix)
        {
            string normalizedSubject = string.IsNullOrWhiteSpace(subject) ? string.Empty : subject.Trim();
            string normalizedPrefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim();
            if (normalizedSubject.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return normalizedSubject;
            }

            return normalizedSubject.Length == 0 ? normalizedPrefix : normalizedPrefix + " " + normalizedSubject;
        }
    }
}
