/*
 * Holds the form's nested helper types and shared static settings. Most nested classes are plain
 * state holders for APRS messaging, BBS sessions, forwarding and queued transport, AX.25
 * connection and information-frame retries, and decoded frames. The ones built through
 * constructors turn null strings into empty ones and never change after creation; the rest are
 * mutable property bags with no checks of their own. A keyed table supplies the default BBS texts
 * with brace placeholders. A toolbar renderer draws gradient buttons and asks the owning form
 * whether to draw a corner indicator. A custom control paints a segmented audio level meter with
 * threshold and average markers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PacketConsolePro
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// One line of APRS message history; Outgoing separates lines this station sent from lines
		/// it received, so both directions can share one list.
		/// </summary>
		private sealed class AprsMessageHistoryEntry
		{
			public string Line { get; set; }
			public bool Outgoing { get; set; }
		}

		/// <summary>
		/// Uses public fields rather than properties and pairs a TextBox with the destination, path
		/// and info text it relates to; nothing here keeps those values in step with what the box
		/// currently shows.
		/// </summary>
		private sealed class AprsPendingInputClear
		{
			public TextBox InputTextBox;
			public string DestinationCallsign;
			public string ViaPath;
			public string Info;
		}

		/// <summary>
		/// A queued outgoing APRS message together with the TextBox it came from; the three UTC
		/// stamps start at DateTime.MinValue until assigned, so an unset LastAttemptUtc reads as a
		/// very old attempt rather than as null.
		/// </summary>
		private sealed class AprsPendingRfMessage
		{
			public string SourceCallsign { get; set; }
			public string DestinationCallsign { get; set; }
			public string ViaPath { get; set; }
			public string Info { get; set; }
			public string AprsLine { get; set; }
			public TextBox InputTextBox { get; set; }
			public DateTime QueuedUtc { get; set; }
			public DateTime LastAttemptUtc { get; set; }
			public DateTime LastStatusLogUtc { get; set; }
		}

		/// <summary>
		/// Latitude and Longitude are stored as given with no range checks, so any validation must
		/// happen before a marker is built.
		/// </summary>
		private sealed class AprsMapStationMarker
		{
			public string Callsign { get; set; }
			public double Latitude { get; set; }
			public double Longitude { get; set; }
			public string Type { get; set; }
			public string Comment { get; set; }
			public string Source { get; set; }
		}

		/// <summary>
		/// Per-connection BBS state; the Pending fields hold the header of a message while it is
		/// being composed, and they persist across calls until cleared.
		/// </summary>
		private sealed class BbsSessionState
		{
			public string RemoteCallsign { get; set; }
			public BbsSessionInputMode InputMode { get; set; }
			public string PendingType { get; set; }
			public string PendingTo { get; set; }
			public string PendingAtBbs { get; set; }
			public string PendingFrom { get; set; }
			public string PendingBid { get; set; }
			public bool PendingForwardTransfer { get; set; }
			public string PendingSubject { get; set; }
			/// <summary>
			/// Get-only and created with the object, so it is never null; reset it with Clear()
			/// rather than by replacing it.
			/// </summary>
			public List<string> PendingBodyLines { get; } = new List<string>();
			public StringBuilder InputBuffer { get; } = new StringBuilder();
			/// <summary>
			/// These three flags live on the session rather than in a method, so line-ending and
			/// Ctrl-Z handling can carry over from one chunk of received input to the next.
			/// </summary>
			public bool LastInputWasCarriageReturn { get; set; }
			public bool DiscardInputUntilEndOfLine { get; set; }
			public bool SkipEndOfLineAfterControlZ { get; set; }
			/// <summary>
			/// Stays DateTime.MinValue until assigned, which any idle-timeout comparison would
			/// treat as a very old timestamp.
			/// </summary>
			public DateTime StartedUtc { get; set; }
			public DateTime LastActivityUtc { get; set; }
			public bool IsClosed { get; set; }
			public string CloseReason { get; set; }
		}

		/// <summary>
		/// Immutable outcome of one BBS input step; null output text or close reason become empty
		/// strings, so callers can append or compare them without null checks.
		/// </summary>
		private sealed class BbsSessionResult
		{
			public BbsSessionResult(string outputText, bool isClosed, string closeReason)
			{
				OutputText = outputText ?? string.Empty;
				IsClosed = isClosed;
				CloseReason = closeReason ?? string.Empty;
			}

			public string OutputText { get; }
			public bool IsClosed { get; }
			public string CloseReason { get; }
		}

		/// <summary>
		/// A null frame list becomes a new empty list; a non-null list is stored as the same
		/// instance, so later changes to the caller's list show through Frames.
		/// </summary>
		private sealed class BbsTransportResult
		{
			public BbsTransportResult(List<string> frames, bool isClosed, string closeReason)
			{
				Frames = frames ?? new List<string>();
				IsClosed = isClosed;
				CloseReason = closeReason ?? string.Empty;
			}

			public List<string> Frames { get; }
			public bool IsClosed { get; }
			public string CloseReason { get; }
		}

		/// <summary>
		/// Holds queued outgoing frames next to the one currently in flight; MaximumPayloadBytes is
		/// not validated here, so zero or negative values pass through unchanged.
		/// </summary>
		private sealed class BbsQueuedTransportState
		{
			public string RemoteCallsign { get; set; }
			public int MaximumPayloadBytes { get; set; }
			public Queue<string> PendingFrames { get; } = new Queue<string>();
			public string InFlightFrame { get; set; }
			public bool SessionClosed { get; set; }
			public string CloseReason { get; set; }
			public DateTime LastActivityUtc { get; set; }
		}

		/// <summary>
		/// Read-only snapshot of the queued transport; a negative outstanding count is clamped to
		/// zero, so passing -3 yields 0, and null strings become empty.
		/// </summary>
		private sealed class BbsQueuedTransportStatus
		{
			public BbsQueuedTransportStatus(
				string frame,
				int outstandingFrameCount,
				bool awaitingAcknowledgement,
				bool isSessionClosed,
				string closeReason)
			{
				Frame = frame ?? string.Empty;
				OutstandingFrameCount = Math.Max(0, outstandingFrameCount);
				AwaitingAcknowledgement = awaitingAcknowledgement;
				IsSessionClosed = isSessionClosed;
				CloseReason = closeReason ?? string.Empty;
			}

			public string Frame { get; }
			public int OutstandingFrameCount { get; }
			public bool AwaitingAcknowledgement { get; }
			public bool IsSessionClosed { get; }
			public string CloseReason { get; }
		}

		/// <summary>
		/// Forwarding walks MessageIds by NextMessageIndex, which is not bounds-checked here;
		/// CurrentMessageId and Stage record where the exchange stands, and the receive buffer with
		/// its carriage-return flag survives between input chunks.
		/// </summary>
		private sealed class BbsForwardSessionState
		{
			public string PartnerCallsign { get; set; }
			public List<int> MessageIds { get; } = new List<int>();
			public string ViaPath { get; set; }
			public int NextMessageIndex { get; set; }
			public int CurrentMessageId { get; set; }
			public BbsForwardStage Stage { get; set; }
			public Queue<string> PendingBodyLines { get; } = new Queue<string>();
			public StringBuilder ReceiveBuffer { get; } = new StringBuilder();
			public bool LastInputWasCarriageReturn { get; set; }
			public DateTime StartedUtc { get; set; }
			public DateTime LastActivityUtc { get; set; }
			public string LastError { get; set; }
			public bool Automatic { get; set; }
		}

		/// <summary>
		/// ExpectedRemoteSendSequence is a plain int with no modulo wrap applied here; the
		/// disconnect fields count retries and hold the next due time, with NextDisconnectRetryUtc
		/// at DateTime.MinValue until set.
		/// </summary>
		private sealed class BbsRadioLinkState
		{
			public string LocalCallsign { get; set; }
			public string RemoteCallsign { get; set; }
			public string ViaPath { get; set; }
			public int ExpectedRemoteSendSequence { get; set; }
			public bool DirectLinkControl { get; set; }
			public BbsRadioLinkPurpose Purpose { get; set; }
			public bool ConnectionEstablished { get; set; }
			public DateTime ConnectedUtc { get; set; }
			public DateTime LastActivityUtc { get; set; }
			public bool CloseRequested { get; set; }
			public bool DisconnectStarted { get; set; }
			public int DisconnectAttemptCount { get; set; }
			public DateTime NextDisconnectRetryUtc { get; set; }
		}

		/// <summary>
		/// A stored BBS message; SizeBytes is a separate field and is not recomputed from Body
		/// here, so whoever changes Body must update it too.
		/// </summary>
		private sealed class BbsMessageRecord
		{
			public int Id { get; set; }
			public BbsFolder Folder { get; set; }
			/// <summary>
			/// Keeps the folder a message was in before a move, alongside the current Folder.
			/// </summary>
			public BbsFolder PreviousFolder { get; set; }
			public string Type { get; set; }
			public string From { get; set; }
			public string To { get; set; }
			public string AtBbs { get; set; }
			public string Bid { get; set; }
			public string Subject { get; set; }
			public string Body { get; set; }
			public DateTime CreatedUtc { get; set; }
			public bool IsRead { get; set; }
			public int SizeBytes { get; set; }
			/// <summary>
			/// Nullable, unlike CreatedUtc, so "never forwarded" or "never attempted" stays
			/// distinct from any real time.
			/// </summary>
			public DateTime? ForwardedUtc { get; set; }
			public DateTime? LastForwardAttemptUtc { get; set; }
			public string LastForwardError { get; set; }
		}

		/// <summary>
		/// Readonly fields set once in the constructor: a lookup key, a human-readable description,
		/// and the default text.
		/// </summary>
		private sealed class BbsTextDefinition
		{
			internal readonly string Key;
			internal readonly string Description;
			internal readonly string DefaultText;

			internal BbsTextDefinition(string key, string description, string defaultText)
			{
				Key = key;
				Description = description;
				DefaultText = defaultText;
			}
		}

		/// <summary>
		/// Default BBS texts keyed by name; tokens such as {BBS_NAME}, {CALLSIGN}, {REMOTE},
		/// {COUNT} and {MESSAGE_ID} sit in braces for later replacement. Multi-line defaults are
		/// joined with Environment.NewLine, so their line endings follow the host OS (CRLF on
		/// Windows). HELP_HU is the Hungarian-language help, and the PROMPT entry's description
		/// requires that text to end with '&gt;'.
		/// </summary>
		private static readonly BbsTextDefinition[] BbsTextDefinitions = new[]
		{
			new BbsTextDefinition("WELCOME", "Greeting shown after a connection", "Welcome to {BBS_NAME}." + Environment.NewLine + "Type H for help."),
			new BbsTextDefinition("CONNECTED", "Connected remote station", "Connected as {REMOTE}. Type H for help."),
			new BbsTextDefinition("HELP", "H / ? / HELP command", "L            List personal messages and bulletins" + Environment.NewLine + "LM           List personal messages" + Environment.NewLine + "LB           List bulletins" + Environment.NewLine + "R <ID>       Read message" + Environment.NewLine + "SP <CALL>    Send personal message" + Environment.NewLine + "SB <TOPIC>   Send bulletin" + Environment.NewLine + "Sx TO @ BBS < FROM $BID is accepted for BBS forwarding" + Environment.NewLine + "K <ID>       Delete your message" + Environment.NewLine + "INFO         Station information" + Environment.NewLine + "B            Disconnect" + Environment.NewLine + "HELP HU      Hungarian help"),
			new BbsTextDefinition("HELP_HU", "Magyar súgó: HELP HU / H HU parancs", "WeltaTec BBS - Magyar súgó" + Environment.NewLine + "L            Személyes üzenetek és hirdetmények listázása" + Environment.NewLine + "LM           Személyes üzenetek listázása" + Environment.NewLine + "LB           Hirdetmények listázása" + Environment.NewLine + "R <ID>       Üzenet olvasása (példa: R 12)" + Environment.NewLine + "SP <CALL>    Személyes üzenet küldése (példa: SP HA5ABC)" + Environment.NewLine + "SB <TOPIC>   Hirdetmény küldése (példa: SB DX)" + Environment.NewLine + "Sx TO @ BBS < FROM $BID - BBS-ek közötti továbbítás" + Environment.NewLine + "K <ID>       Saját üzenet törlése (példa: K 12)" + Environment.NewLine + "INFO         Információ a BBS-ről" + Environment.NewLine + "HELP HU      Magyar súgó" + Environment.NewLine + "H / ? / HELP Angol súgó" + Environment.NewLine + "B            Kilépés a BBS-ből"),
			new BbsTextDefinition("INFO", "INFO command; station description", "{BBS_NAME}" + Environment.NewLine + "Callsign: {CALLSIGN}" + Environment.NewLine + "Sysop: {SYSOP}" + Environment.NewLine + "QTH: {QTH}" + Environment.NewLine + "Locator: {LOCATOR}" + Environment.NewLine + "Software: WeltaTec {VERSION}"),
			new BbsTextDefinition("GOODBYE", "Disconnect greeting", "73 de {CALLSIGN}"),
			new BbsTextDefinition("PROMPT", "Command prompt; must end with >", "{CALLSIGN}>"),
			new BbsTextDefinition("UNKNOWN_COMMAND", "Unrecognized command", "Unknown command. Type H for help."),
			new BbsTextDefinition("BBS_DISABLED", "BBS disabled", "BBS is disabled."),
			new BbsTextDefinition("SESSION_ERROR", "Invalid session state", "Session error."),
			new BbsTextDefinition("INVALID_CALLSIGN", "Rejected callsign", "BBS session rejected: invalid callsign."),
			new BbsTextDefinition("NO_SESSION", "No active BBS session", "No active BBS session."),
			new BbsTextDefinition("SESSION_TIMEOUT", "Idle session timeout", "BBS session timed out."),
			new BbsTextDefinition("INPUT_TOO_LONG", "Command line too long", "Input line too long."),
			new BbsTextDefinition("NO_MESSAGES", "Empty message list", "No messages."),
			new BbsTextDefinition("LIST_HEADER", "Message listing columns", "ID   T  From       To         Date       Subject"),
			new BbsTextDefinition("LIST_LIMIT", "Truncated listing notice", "Showing newest {COUNT} messages."),
			new BbsTextDefinition("READ_USAGE", "Invalid read command", "Usage: R <ID>"),
			new BbsTextDefinition("READ_NOT_FOUND", "Message inaccessible or missing", "Message not found or access denied."),
			new BbsTextDefinition("DELETE_USAGE", "Invalid delete command", "Usage: K <ID>"),
			new BbsTextDefinition("DELETE_NOT_ALLOWED", "Message missing or delete denied", "Message not found or delete denied."),
			new BbsTextDefinition("DELETE_FAILED", "Message deletion failed", "Message could not be deleted."),
			new BbsTextDefinition("DELETE_SUCCESS", "Message deletion confirmation", "Message {MESSAGE_ID} deleted."),
			new BbsTextDefinition("MESSAGE_ABORTED", "Message composition cancelled", "Message aborted."),
			new BbsTextDefinition("SUBJECT_EMPTY", "Subject cannot be empty", "Subject cannot be empty."),
			new BbsTextDefinition("SUBJECT_PROMPT", "Prompt asking for a subject", "Subject:"),
			new BbsTextDefinition("BODY_INSTRUCTIONS", "Instructions before entering message", "Enter message text. End with /EX or cancel with /ABORT."),
			new BbsTextDefinition("BODY_EMPTY", "Empty message text", "Message text is empty. Enter text or use /ABORT."),
			new BbsTextDefinition("MESSAGE_TOO_LARGE", "Message size limit exceeded", "Message rejected: maximum size exceeded."),
			new BbsTextDefinition("MESSAGE_SAVE_FAILED", "Message could not be saved", "Message could not be stored."),
			new BbsTextDefinition("MESSAGE_STORED", "Stored message confirmation", "Message {MESSAGE_ID} stored."),
			new BbsTextDefinition("PERSONAL_DISABLED", "Personal messages disabled", "Personal messages are disabled."),
			new BbsTextDefinition("BULLETINS_DISABLED", "Bulletins disabled", "Bulletins are disabled."),
			new BbsTextDefinition("SEND_USAGE_PERSONAL", "Invalid SP command", "Usage: SP CALL [@ BBS]"),
			new BbsTextDefinition("SEND_USAGE_BULLETIN", "Invalid SB command", "Usage: SB TOPIC [@ BBS]")
		};

		/// <summary>
		/// Fixed intervals for the one-hour recent-activity window, the 30-second diagnostic
		/// heartbeat and the 1-second audio diagnostic sample.
		/// </summary>
		private static readonly TimeSpan NodeRecentActivityDuration = TimeSpan.FromHours(1);
		private static readonly TimeSpan DiagnosticHeartbeatInterval = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan DiagnosticAudioSampleInterval = TimeSpan.FromSeconds(1);
		/// <summary>
		/// Static, so each client is created once per process through its factory method and shared
		/// by every form instance.
		/// </summary>
		private static readonly HttpClient aprsMapHttpClient = CreateAprsMapHttpClient();
		private static readonly HttpClient gpsMapHttpClient = CreateGpsMapHttpClient();
		/// <summary>
		/// Built once during type initialization from the version display string; the default APRS
		/// message template refers to the same string.
		/// </summary>
		private static readonly string BetaLockedAprsBeaconText = "-= WeltaTec =- " + WeltaTecVersion.Display + " * info: https://weltatec.example";
		private static readonly string DefaultAprsMessageTemplate = BetaLockedAprsBeaconText;

		/// <summary>
		/// Retry bookkeeping for a connection attempt; AttemptCount starts at 0 and NextRetryUtc at
		/// the creation time, so the first attempt is due at once.
		/// </summary>
		private sealed class ConnectionRetryState
		{
			public ConnectionRetryState(
				string fromCallsign,
				string frameType,
				string viaPath,
				int maxAttempts,
				int intervalMilliseconds,
				bool bbsForwardConnection)
			{
				FromCallsign = fromCallsign;
				FrameType = frameType;
				ViaPath = viaPath;
				// MaxAttempts and IntervalMilliseconds are stored without checks, so zero or
				// negative values are kept as given.
				MaxAttempts = maxAttempts;
				IntervalMilliseconds = intervalMilliseconds;
				IsBbsForwardConnection = bbsForwardConnection;
				AttemptCount = 0;
				NextRetryUtc = DateTime.UtcNow;
			}

			public string FromCallsign { get; }
			public string FrameType { get; }
			public string ViaPath { get; }
			public int AttemptCount { get; set; }
			public int MaxAttempts { get; }
			public bool IsBbsForwardConnection { get; }
			public DateTime NextRetryUtc { get; set; }
			public int IntervalMilliseconds { get; }
		}

		/// <summary>
		/// Renderer that keeps a reference to the owning form so it can identify specific toolbar
		/// buttons and ask the form for their indicator state.
		/// </summary>
		private class RaisedToolStripRenderer : ToolStripProfessionalRenderer
		{
			private readonly Form1 owner;

			public RaisedToolStripRenderer(Form1 owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Fills the strip with a flat light gray, then draws a one-pixel line along its bottom
			/// edge as a separator.
			/// </summary>
			protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
			{
				using (SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb(238, 238, 238)))
				{
					e.Graphics.FillRectangle(backgroundBrush, e.AffectedBounds);
				}

				using (Pen separatorPen = new Pen(Color.FromArgb(190, 190, 190)))
				{
					e.Graphics.DrawLine(separatorPen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
				}
			}

			/// <summary>
			/// Only ToolStripButton items get the custom look; any other item falls back to the
			/// base renderer.
			/// </summary>
			protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
			{
				ToolStripButton button = e.Item as ToolStripButton;
				if (button == null)
				{
					base.OnRenderButtonBackground(e);
					return;
				}

				// Insetting by 1 and shrinking by 3 keeps the border lines drawn at rect.Right and
				// rect.Bottom inside the item bounds.
				Rectangle rect = new Rectangle(1, 1, e.Item.Width - 3, e.Item.Height - 3);
				Color topColor = Color.FromArgb(255, 255, 255);
				Color bottomColor = Color.FromArgb(229, 229, 229);

				// Colour choice follows a fixed priority: disabled, then pressed, then attention
				// tag, then hover; for example, a pressed button that also carries the attention
				// tag is drawn in the pressed colours.
				if (!button.Enabled)
				{
					topColor = Color.FromArgb(240, 240, 240);
					bottomColor = Color.FromArgb(224, 224, 224);
				}
				else if (button.Pressed)
				{
					topColor = Color.FromArgb(216, 216, 216);
					bottomColor = Color.FromArgb(245, 245, 245);
				}
				else if (button.Tag != null && String.Equals(button.Tag.ToString(), ToolbarAttentionTag, StringComparison.Ordinal))
				{
					topColor = Color.FromArgb(255, 248, 246);
					bottomColor = Color.FromArgb(239, 176, 172);
				}
				else if (button.Selected)
				{
					topColor = Color.FromArgb(250, 250, 250);
					bottomColor = Color.FromArgb(218, 230, 245);
				}

				using (LinearGradientBrush brush = new LinearGradientBrush(rect, topColor, bottomColor, LinearGradientMode.Vertical))
				{
					e.Graphics.FillRectangle(brush, rect);
				}

				// Dark top and left edges with light bottom and right edges give a sunken look;
				// the else branch reverses them for a raised one.
				if (button.Pressed)
				{
					using (Pen darkPen = new Pen(Color.FromArgb(64, 64, 64)))
					using (Pen lightPen = new Pen(Color.White))
					{
						e.Graphics.DrawLine(darkPen, rect.Left, rect.Top, rect.Right, rect.Top);
						e.Graphics.DrawLine(darkPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
						e.Graphics.DrawLine(lightPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
						e.Graphics.DrawLine(lightPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
					}
				}
				else
				{
					using (Pen lightPen = new Pen(Color.White))
					using (Pen darkShadowPen = new Pen(Color.FromArgb(185, 185, 185)))
					using (Pen innerShadowPen = new Pen(Color.FromArgb(145, 145, 145)))
					{
						e.Graphics.DrawLine(lightPen, rect.Left, rect.Top, rect.Right, rect.Top);
						e.Graphics.DrawLine(lightPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
						e.Graphics.DrawLine(darkShadowPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
						e.Graphics.DrawLine(innerShadowPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
					}
				}

				// Drawn last, so the indicator sits on top of the gradient and the border.
				DrawFeatureIndicator(e.Graphics, button, rect);
			}

			/// <summary>
			/// Acts only on the owner's beacon, digipeater and BBS buttons, matched by reference,
			/// and draws only when the form reports that feature active. Beacon uses orange; the
			/// other two share red.
			/// </summary>
			private void DrawFeatureIndicator(Graphics graphics, ToolStripButton button, Rectangle buttonRectangle)
			{
				if (graphics == null || button == null || owner == null) return;

				bool isBeaconButton = button == owner.btnBeacon;
				bool isDigipeaterButton = button == owner.btnDigipeater;
				bool isBbsButton = button == owner.btnBbs;
				if (!isBeaconButton && !isDigipeaterButton && !isBbsButton) return;

				bool active = false;
				if (isBeaconButton) active = owner.IsBeaconToolbarIndicatorActive();
				else if (isDigipeaterButton) active = owner.IsRepeaterToolbarIndicatorActive();
				else active = owner.IsBbsToolbarIndicatorActive();

				if (!active) return;

				Color indicatorColor = isBeaconButton
					? Color.FromArgb(244, 128, 32)
					: Color.FromArgb(210, 35, 35);

				// With these insets, a rectangle whose Right is 40 and Top is 1 gives a right
				// triangle at (25,4), (37,4) and (37,16) in the top-right corner.
				int cornerSize = 12;
				int rightInset = 3;
				int topInset = 3;
				Point topRight = new Point(buttonRectangle.Right - rightInset, buttonRectangle.Top + topInset);
				Point bottomRight = new Point(buttonRectangle.Right - rightInset, buttonRectangle.Top + topInset + cornerSize);
				Point topLeft = new Point(buttonRectangle.Right - rightInset - cornerSize, buttonRectangle.Top + topInset);
				Point[] trianglePoints = new[] { topLeft, topRight, bottomRight };

				using (SolidBrush brush = new SolidBrush(indicatorColor))
				using (Pen outline = new Pen(Color.FromArgb(125, 125, 125)))
				{
					graphics.FillPolygon(brush, trianglePoints);
					graphics.DrawPolygon(outline, trianglePoints);
				}
			}
		}

		/// <summary>
		/// Fixed lists of the allowed beacon intervals in minutes; the packet list adds a 5-minute
		/// option that the APRS list does not have.
		/// </summary>
		private static readonly int[] AllowedAprsBeaconIntervalMinutes = new[] { 15, 30, 60, 300, 720, 1440 };
		private static readonly int[] AllowedPacketBeaconIntervalMinutes = new[] { 5, 15, 30, 60, 300, 720, 1440 };

		/// <summary>
		/// Owner-drawn, double-buffered meter; each value runs from -1 to 100, and -1 hides that
		/// marker.
		/// </summary>
		private sealed class SoundcardAudioLevelBar : Control
		{
			private int level = -1;
			private int averageLevel = -1;
			private int thresholdOnLevel = -1;
			private int thresholdOffLevel = -1;

			public SoundcardAudioLevelBar()
			{
				SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
				BackColor = SystemColors.Control;
			}

			/// <summary>
			/// Every setter clamps the value through NormalizeLevel and calls Invalidate, so each
			/// change triggers a repaint.
			/// </summary>
			public int Level
			{
				get { return level; }
				set
				{
					level = NormalizeLevel(value);
					Invalidate();
				}
			}

			public int AverageLevel
			{
				get { return averageLevel; }
				set
				{
					averageLevel = NormalizeLevel(value);
					Invalidate();
				}
			}

			public int ThresholdOnLevel
			{
				get { return thresholdOnLevel; }
				set
				{
					thresholdOnLevel = NormalizeLevel(value);
					Invalidate();
				}
			}

			public int ThresholdOffLevel
			{
				get { return thresholdOffLevel; }
				set
				{
					thresholdOffLevel = NormalizeLevel(value);
					Invalidate();
				}
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);

				Rectangle bounds = ClientRectangle;
				// Skips painting when the control is too small to hold the bar plus its border.
				if (bounds.Width <= 2 || bounds.Height <= 4)
				{
					return;
				}

				// The bar uses roughly the top half of the height, leaving room below for the
				// average arrow; a height of 24 gives (24-3)/2 = 10.
				Rectangle inner = new Rectangle(bounds.Left + 1, bounds.Top + 1, bounds.Width - 2, Math.Max(3, (bounds.Height - 3) / 2));
				// The zone widths are proportions of the bar width, each with a minimum; an inner
				// width of 198 gives red 15, yellow 19, green 122, yellow 23 and red 19.
				int redLow = Math.Max(4, inner.Width * 8 / 100);
				int yellowLow = Math.Max(5, inner.Width * 10 / 100);
				int yellowHigh = Math.Max(6, inner.Width * 12 / 100);
				int redHigh = Math.Max(5, inner.Width * 10 / 100);
				int greenMid = inner.Width - redLow - yellowLow - yellowHigh - redHigh;
				// Narrow bars switch to a half-width green zone; an inner width of 20 gives green
				// 10, red 2, yellow 2, yellow 2 and a right red zone of 4.
				if (greenMid < 8)
				{
					greenMid = Math.Max(1, inner.Width / 2);
					redLow = Math.Max(1, inner.Width / 10);
					yellowLow = Math.Max(1, inner.Width / 10);
					yellowHigh = Math.Max(1, inner.Width / 10);
					redHigh = inner.Width - greenMid - redLow - yellowLow - yellowHigh;
				}

				int x = inner.Left;
				FillSegment(e.Graphics, Color.FromArgb(190, 40, 35), x, inner.Top, redLow, inner.Height);
				x += redLow;
				FillSegment(e.Graphics, Color.FromArgb(230, 185, 35), x, inner.Top, yellowLow, inner.Height);
				x += yellowLow;
				FillSegment(e.Graphics, Color.FromArgb(75, 165, 75), x, inner.Top, greenMid, inner.Height);
				x += greenMid;
				FillSegment(e.Graphics, Color.FromArgb(230, 185, 35), x, inner.Top, yellowHigh, inner.Height);
				x += yellowHigh;
				FillSegment(e.Graphics, Color.FromArgb(190, 40, 35), x, inner.Top, redHigh, inner.Height);

				using (Pen borderPen = new Pen(Color.FromArgb(90, 90, 90)))
				{
					e.Graphics.DrawRectangle(borderPen, inner.Left, inner.Top, inner.Width - 1, inner.Height - 1);
				}

				// Draw order is the off threshold, then the on threshold, then the live level,
				// then the average arrow, so later markers cover earlier ones.
				if (thresholdOffLevel >= 0)
				{
					DrawThresholdMarker(e.Graphics, inner, thresholdOffLevel, Color.FromArgb(110, 110, 110));
				}

				if (thresholdOnLevel >= 0)
				{
					DrawThresholdMarker(e.Graphics, inner, thresholdOnLevel, Color.FromArgb(0, 95, 190));
				}

				if (level >= 0)
				{
					// Maps 0 to 100 onto the inner width with integer division; level 50 on a bar
					// with Left 1 and Width 198 lands at 1 + 197*50/100 = 99.
					int markerX = inner.Left + (inner.Width - 1) * level / 100;
					using (Pen markerPen = new Pen(Color.Black, 2.0F))
					{
						e.Graphics.DrawLine(markerPen, markerX, inner.Top - 1, markerX, inner.Bottom + 1);
					}
				}

				if (averageLevel >= 0)
				{
					DrawAverageArrow(e.Graphics, inner);
				}
			}

			/// <summary>
			/// Clamps any value into -1 to 100, so -5 becomes -1 and 140 becomes 100.
			/// </summary>
			private int NormalizeLevel(int value)
			{
				if (value < -1)
				{
					return -1;
				}

				if (value > 100)
				{
					return 100;
				}

				return value;
			}

			/// <summary>
			/// The apex points up at baseY under the average position, and a six-pixel-wide base
			/// rests on the control's bottom row.
			/// </summary>
			private void DrawAverageArrow(Graphics graphics, Rectangle inner)
			{
				int x = inner.Left + (inner.Width - 1) * averageLevel / 100;
				int tip = ClientRectangle.Bottom - 1;
				// Keep the arrowhead immediately below the level bar, overlapping
				// the bottom border/outside only slightly instead of falling toward the
				// middle of the control.
				int baseY = Math.Min(Math.Max(inner.Bottom + 1, ClientRectangle.Top + 1), tip - 2);

				Point[] points = new[]
				{
					new Point(x, baseY),
					new Point(x - 3, tip),
					new Point(x + 3, tip)
				};

				using (Brush brush = new SolidBrush(Color.Black))
				{
					graphics.FillPolygon(brush, points);
				}
			}

			/// <summary>
			/// A one-pixel vertical line kept inside the bar's height, placed with the same
			/// level-to-x mapping as the live marker.
			/// </summary>
			private void DrawThresholdMarker(Graphics graphics, Rectangle inner, int markerLevel, Color color)
			{
				int markerX = inner.Left + (inner.Width - 1) * markerLevel / 100;
				using (Pen pen = new Pen(color, 1.0F))
				{
					graphics.DrawLine(pen, markerX, inner.Top, markerX, inner.Bottom - 1);
				}
			}

			/// <summary>
			/// Skips empty or negative widths, which the narrow-bar fallback can produce; an inner
			/// width of 3 leaves the right red zone at -1.
			/// </summary>
			private void FillSegment(Graphics graphics, Color color, int x, int y, int width, int height)
			{
				if (width <= 0 || height <= 0)
				{
					return;
				}

				using (Brush brush = new SolidBrush(color))
				{
					graphics.FillRectangle(brush, x, y, width, height);
				}
			}
		}

		/// <summary>
		/// Immutable pairing of a digipeater path with the info text of one queued frame.
		/// </summary>
		private sealed class QueuedInformationFrame
		{
			public QueuedInformationFrame(string viaPath, string info)
			{
				ViaPath = viaPath;
				Info = info;
			}

			public string ViaPath { get; }
			public string Info { get; }
		}

		/// <summary>
		/// Captures the send and receive sequence numbers at the moment the frame is first sent, so
		/// each retry resends the same values; the attempt count starts at 0 and the first retry
		/// time is the creation time.
		/// </summary>
		private sealed class InformationRetryState
		{
			public InformationRetryState(
				string fromCallsign,
				string viaPath,
				string info,
				string firstTerminalText,
				int sendSequence,
				int receiveSequence,
				bool bbsTransportFrame)
			{
				FromCallsign = fromCallsign;
				ViaPath = viaPath;
				Info = info;
				FirstTerminalText = firstTerminalText;
				SendSequence = sendSequence;
				ReceiveSequence = receiveSequence;
				IsBbsTransportFrame = bbsTransportFrame;
				AttemptCount = 0;
				NextRetryUtc = DateTime.UtcNow;
			}

			public string FromCallsign { get; }
			public string ViaPath { get; }
			public string Info { get; }
			public string FirstTerminalText { get; }
			public int SendSequence { get; }
			public int ReceiveSequence { get; }
			public bool IsBbsTransportFrame { get; }
			public int AttemptCount { get; set; }
			public DateTime NextRetryUtc { get; set; }
		}

		/// <summary>
		/// Immutable result of decoding a frame; the raw control byte is kept next to the sequence
		/// numbers taken from it.
		/// </summary>
		private sealed class DecodedAx25Frame
		{
			public DecodedAx25Frame(string to, string from, string viaPath, string type, string info, int sendSequence, int receiveSequence, byte control)
			{
				To = to;
				From = from;
				ViaPath = viaPath;
				Type = type;
				Info = info;
				SendSequence = sendSequence;
				ReceiveSequence = receiveSequence;
				Control = control;
			}

			public string To { get; }
			public string From { get; }
			public string ViaPath { get; }
			public string Type { get; }
			public string Info { get; }
			public int SendSequence { get; }
			public int ReceiveSequence { get; }
			public byte Control { get; }
		}

		private sealed partial class RepeaterLeaveGuard : IMessageFilter
		{
			/// <summary>
			/// Windows message ids for left and right mouse-button presses, compared against the
			/// raw messages an IMessageFilter receives.
			/// </summary>
			private const int WmLButtonDown = 0x0201;
			private const int WmRButtonDown = 0x0204;

			private readonly IWin32Window owner;
			private readonly RepeaterView repeaterView;
			/// <summary>
			/// A delegate rather than a stored bool, so each call reports visibility at that
			/// moment; warningVisible keeps state between filtered messages.
			/// </summary>
			private readonly Func<bool> isRepeaterViewVisible;
			private bool warningVisible;

			public RepeaterLeaveGuard(IWin32Window owner, RepeaterView repeaterView, Func<bool> isRepeaterViewVisible)
			{
				this.owner = owner;
				this.repeaterView = repeaterView;
				this.isRepeaterViewVisible = isRepeaterViewVisible;
			}
		}

    }
}
