/*
 * Builds the terminal area and manages its per-station tabs. Tab state lives in parallel
 * collections keyed by normalized callsign: the tab list, start times, via paths, connection
 * states, the inactive and unread sets, and line buffers. The add, open, inactivate and remove
 * paths keep these collections in step with the TabPages, and they start or stop the per-station
 * retry, link-supervision and message-only TTL handling. The main tab is recreated whenever
 * removals would leave none. Inserting a station tab restores the previously selected tab and
 * marks the new one unread.
 */
namespace PacketConsolePro;

public partial class Form1
{
	/// <summary>
	/// Stacks four rows: a 24-pixel tab strip, the terminal text filling the remaining height, a
	/// 40-pixel input row and a 42-pixel options row. The tab control is undocked inside a host
	/// panel and is sized by UpdateTerminalTabsHostLayout when its handle is created and when the
	/// host resizes.
	/// </summary>
	private Control BuildTerminalArea()
	{
		TableLayoutPanel mainPanel = new TableLayoutPanel
		{
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 4,
			Margin = new Padding(0),
			Padding = new Padding(0)
		};

		mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
		mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));

		terminalTabsHost = new Panel
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0),
			Padding = new Padding(0),
			BackColor = Color.Black
		};

		terminalTabs = new TabControl
		{
			Dock = DockStyle.None,
			Location = Point.Empty,
			Margin = new Padding(0),
			DrawMode = TabDrawMode.OwnerDrawFixed,
			Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
		};

		terminalTabs.DrawItem += TerminalTabs_DrawItem;
		terminalTabs.HandleCreated += (s, e) => UpdateTerminalTabsHostLayout();
		terminalTabsHost.Resize += (s, e) => UpdateTerminalTabsHostLayout();
		terminalTabsHost.Controls.Add(terminalTabs);
		// Called with no callsigns, this leaves only the main tab. The removal pass that follows
		// then reselects the main tab.
		SetConnectedStationTabs();
		RemoveSampleConnectedStationTabs();

		terminalBox = new RichTextBox
		{
			Dock = DockStyle.Fill,
			BackColor = Color.Black,
			ForeColor = Color.FromArgb(135, 245, 255),
			BorderStyle = BorderStyle.FixedSingle,
			Font = new Font("Consolas", 10F),
			ReadOnly = true,
			ScrollBars = RichTextBoxScrollBars.Vertical,
			WordWrap = false
		};

		terminalDisplayHost = new Panel
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0),
			Padding = new Padding(0),
			BackColor = terminalBox.BackColor
		};

		terminalPathOverlay = new TerminalPathOverlayControl
		{
			Anchor = AnchorStyles.Top | AnchorStyles.Right
		};

		// The overlay is added after the fill-docked text box and brought to front so it draws
		// over it. It is repositioned whenever the display host resizes.
		terminalDisplayHost.Controls.Add(terminalBox);
		terminalDisplayHost.Controls.Add(terminalPathOverlay);
		terminalPathOverlay.BringToFront();
		terminalDisplayHost.Resize += (s, e) => PositionTerminalPathOverlay();

		Panel inputPanel = new Panel
		{
			Dock = DockStyle.Fill,
			Padding = new Padding(0, 4, 0, 6)
		};

		inputTextBox = new TextBox
		{
			Dock = DockStyle.Fill,
			BackColor = Color.Black,
			ForeColor = Color.White,
			Font = new Font("Consolas", 10F)
		};

		inputSendButton = new Button
		{
			Dock = DockStyle.Right,
			Width = 90,
			Text = "Send",
			UseVisualStyleBackColor = true
		};

		inputPanel.Controls.Add(inputTextBox);
		inputPanel.Controls.Add(inputSendButton);

		mainPanel.Controls.Add(terminalTabsHost, 0, 0);
		mainPanel.Controls.Add(terminalDisplayHost, 0, 1);
		mainPanel.Controls.Add(inputPanel, 0, 2);
		mainPanel.Controls.Add(BuildTerminalOptionsArea(), 0, 3);
		UpdateTerminalPathOverlay();

		return mainPanel;
	}

	/// <summary>
	/// Matches only the three callsigns listed here, after normalization and ignoring case.
	/// AddConnectedStationTabInternal refuses to open tabs for them.
	/// </summary>
	private bool IsBlockedSampleConnectedStationTab(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		return string.Equals(normalized, "HA1AA", StringComparison.OrdinalIgnoreCase) ||
		       string.Equals(normalized, "HA2BB", StringComparison.OrdinalIgnoreCase) ||
		       string.Equals(normalized, "HA3CC", StringComparison.OrdinalIgnoreCase);
	}

	private void RemoveSampleConnectedStationTabs()
	{
		RemoveConnectedStationTab("HA1AA");
		RemoveConnectedStationTab("HA2BB");
		RemoveConnectedStationTab("HA3CC");

		// If the removals left no tab at all, the main tab and its line buffer are recreated so
		// there is always a tab to select.
		if (terminalTabs != null && terminalTabs.TabPages.Count == 0)
		{
			terminalTabs.TabPages.Add(new TabPage(MainTerminalTabName));
			GetTerminalLines(MainTerminalTabName);
		}

		SelectTerminalTabByText(MainTerminalTabName);
	}

	/// <summary>
	/// Rebuilds every tab from scratch: all per-station collections and station buffers are
	/// cleared, the main tab is added first, and then one tab is added per callsign. The text of
	/// the previously selected tab is remembered and passed to SelectTerminalTabByText afterwards.
	/// </summary>
	private void SetConnectedStationTabs(params string[] callsigns)
	{
		if (terminalTabs == null)
		{
			return;
		}

		string selectedTabName = terminalTabs.SelectedTab != null ? terminalTabs.SelectedTab.Text : MainTerminalTabName;

		connectedStationTabs.Clear();
		connectedStationStartUtc.Clear();
		connectedStationViaPath.Clear();
		connectedStationState.Clear();
		inactiveStationTabs.Clear();
		unreadStationTabs.Clear();
		RemoveStationTerminalBuffers();
		terminalTabs.TabPages.Clear();

		TabPage mainTab = new TabPage(MainTerminalTabName);
		terminalTabs.TabPages.Add(mainTab);
		GetTerminalLines(MainTerminalTabName);

		foreach (string callsign in callsigns)
		{
			AddConnectedStationTabInternal(callsign);
		}

		SelectTerminalTabByText(selectedTabName);
	}

	private void AddConnectedStationTab(string callsign)
	{
		AddConnectedStationTab(callsign, string.Empty);
	}

	/// <summary>
	/// Tears down a station in order: it drops the BBS session and stops retry, supervision and TTL
	/// work, forgets the station's state and line buffer, and then removes the page. The loop stops
	/// at index 1, so the first page, which is the main tab, is never removed here. Only the last
	/// matching page is removed.
	/// </summary>
	private void RemoveConnectedStationTab(string callsign)
	{
		if (terminalTabs == null)
		{
			return;
		}

		string normalized = NormalizeCallsign(callsign);
		if (normalized.Length == 0)
		{
			return;
		}

		DropBbsRadioSessionForStation(normalized, "Terminal tab removed");
		StopConnectionRetryForStation(normalized);
		StopInformationRetryForStation(normalized);
		StopLinkSupervisionForStation(normalized);
		StopMessageOnlyTabTtl(normalized);
		connectedStationTabs.Remove(normalized);
		connectedStationStartUtc.Remove(normalized);
		connectedStationViaPath.Remove(normalized);
		connectedStationState.Remove(normalized);
		inactiveStationTabs.Remove(normalized);
		unreadStationTabs.Remove(normalized);
		terminalLinesByTab.Remove(normalized);

		for (int index = terminalTabs.TabPages.Count - 1; index >= 1; index--)
		{
			if (string.Equals(terminalTabs.TabPages[index].Text, normalized, StringComparison.OrdinalIgnoreCase))
			{
				terminalTabs.TabPages.RemoveAt(index);
				break;
			}
		}

		// If removing the selected page left nothing selected, selection falls back to the first
		// page.
		if (terminalTabs.TabPages.Count > 0 && terminalTabs.SelectedTab == null)
		{
			terminalTabs.SelectedTab = terminalTabs.TabPages[0];
		}
	}

	/// <summary>
	/// An already-listed callsign is reactivated in place. It leaves the inactive set, keeps any
	/// existing state or gets Connected, restarts its clock and logs an "active again" line, and no
	/// second page is added. A new callsign gets Connected state, a line buffer and a page added
	/// without changing the current selection. The new page is marked unread, and the monitor
	/// button is flagged.
	/// </summary>
	private void AddConnectedStationTabInternal(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		if (normalized.Length == 0)
		{
			return;
		}

		if (IsBlockedSampleConnectedStationTab(normalized))
		{
			return;
		}

		foreach (string existing in connectedStationTabs)
		{
			if (string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase))
			{
				inactiveStationTabs.Remove(normalized);
				// Unread is cleared only when the user is already viewing this tab.
				if (IsSelectedTerminalTab(normalized))
				{
					unreadStationTabs.Remove(normalized);
				}
				if (!connectedStationState.ContainsKey(normalized))
				{
					connectedStationState[normalized] = ConnectionStateConnected;
				}

				connectedStationStartUtc[normalized] = DateTime.UtcNow;
				UpdateTabToolTip(normalized);
				RefreshTerminalTabs();
				AddTerminalToTab(normalized, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** STATE active again for " + normalized + BuildViaSuffix(normalized), TerminalBlueColor());
				return;
			}
		}

		connectedStationTabs.Add(normalized);
		inactiveStationTabs.Remove(normalized);
		connectedStationState[normalized] = ConnectionStateConnected;
		connectedStationStartUtc[normalized] = DateTime.UtcNow;
		GetTerminalLines(normalized);

		TabPage selectedTab = terminalTabs.SelectedTab;
		TabPage page = new TabPage(normalized);
		page.ToolTipText = BuildTabToolTip(normalized);
		// The guard and the restore around Add keep the current tab selected while the new page is
		// inserted.
		BeginTerminalTabSelectionRestoreGuard(selectedTab);
		terminalTabs.TabPages.Add(page);
		RestoreTerminalTabSelection(selectedTab);
		MarkTerminalTabUnread(normalized);
		MarkMonitorButtonAttentionRequired();
		AddTerminalToTab(normalized, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TAB opened for " + normalized + BuildViaSuffix(normalized), TerminalBlueColor());
	}

	/// <summary>
	/// Writes one state-specific hint to the station's tab. The main tab and any state not listed
	/// here get no line, and Link lost and Inactive use the warning color.
	/// </summary>
	private void AddConnectionStateHelpLine(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		if (normalized.Length == 0 || string.Equals(normalized, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		string state = GetConnectedStationState(normalized);
		string timestamp = DateTime.UtcNow.ToString("HH:mm:ss");

		if (string.Equals(state, ConnectionStateConnected, StringComparison.OrdinalIgnoreCase))
		{
			AddTerminalToTab(normalized, timestamp + "  *** STATE Connected - text sends I, /D disconnects.", TerminalBlueColor());
			return;
		}

		if (string.Equals(state, ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase))
		{
			AddTerminalToTab(normalized, timestamp + "  *** STATE Message only - text sends UI, /R reconnects, /D sends one DISC.", TerminalBlueColor());
			return;
		}

		if (string.Equals(state, ConnectionStateWaitingUa, StringComparison.OrdinalIgnoreCase))
		{
			AddTerminalToTab(normalized, timestamp + "  *** STATE Waiting UA - /D cancels connect attempt.", TerminalBlueColor());
			return;
		}

		if (string.Equals(state, ConnectionStateDisconnecting, StringComparison.OrdinalIgnoreCase))
		{
			AddTerminalToTab(normalized, timestamp + "  *** STATE Disconnecting - waiting UA.", TerminalBlueColor());
			return;
		}

		if (string.Equals(state, ConnectionStateLinkLost, StringComparison.OrdinalIgnoreCase))
		{
			AddTerminalToTab(normalized, timestamp + "  *** STATE Link lost - type /R to reconnect or use Close.", TerminalWarningColor());
			return;
		}

		if (string.Equals(state, ConnectionStateInactive, StringComparison.OrdinalIgnoreCase))
		{
			AddTerminalToTab(normalized, timestamp + "  *** STATE Inactive - type /R to reconnect or use Close.", TerminalWarningColor());
		}
	}

	/// <summary>
	/// Opens or reuses a tab for message-only traffic. The via path is always replaced, and a page
	/// with an opening line is added only when no page exists yet. The state is then set to
	/// MessageOnly with a fresh start time and TTL, whatever the previous state was.
	/// </summary>
	private void OpenMessageOnlyStationTab(string callsign, string viaPath)
	{
		if (terminalTabs == null)
		{
			return;
		}

		string normalized = NormalizeCallsign(callsign);
		if (normalized.Length == 0 || string.Equals(normalized, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		bool existing = IsStationTabPresent(normalized);
		connectedStationViaPath[normalized] = NormalizeViaPath(viaPath);

		if (!connectedStationTabs.Contains(normalized))
		{
			connectedStationTabs.Add(normalized);
		}

		GetTerminalLines(normalized);

		if (!existing)
		{
			TabPage selectedTab = terminalTabs.SelectedTab;
			TabPage page = new TabPage(normalized);
			BeginTerminalTabSelectionRestoreGuard(selectedTab);
			terminalTabs.TabPages.Add(page);
			RestoreTerminalTabSelection(selectedTab);
			MarkTerminalTabUnread(normalized);
			MarkMonitorButtonAttentionRequired();
			AddTerminalToTab(normalized, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** MESSAGE window opened for " + normalized + FormatViaText(GetConnectedStationViaPath(normalized)), TerminalBlueColor());
		}

		connectedStationState[normalized] = ConnectionStateMessageOnly;
		inactiveStationTabs.Remove(normalized);
		connectedStationStartUtc[normalized] = DateTime.UtcNow;
		StartMessageOnlyTabTtl(normalized);
		UpdateTabToolTip(normalized);
		RefreshTerminalTabs();
		AddConnectionStateHelpLine(normalized);
		UpdateDisconnectButtonState();
		UpdateStatusForSelectedTab();
	}

	/// <summary>
	/// Only stations with an existing tab are marked inactive. The page and buffer stay, but
	/// per-station background work stops, and the help line written here offers /R or Close.
	/// </summary>
	private void SetConnectedStationTabInactive(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		if (normalized.Length == 0 || string.Equals(normalized, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (!IsStationTabPresent(normalized))
		{
			return;
		}

		DropBbsRadioSessionForStation(normalized, "Station became inactive");
		StopConnectionRetryForStation(normalized);
		StopInformationRetryForStation(normalized);
		StopLinkSupervisionForStation(normalized);
		StopMessageOnlyTabTtl(normalized);
		inactiveStationTabs.Add(normalized);
		connectedStationState[normalized] = ConnectionStateInactive;
		UpdateTabToolTip(normalized);
		RefreshTerminalTabs();
		AddConnectionStateHelpLine(normalized);
		UpdateDisconnectButtonState();
		UpdateStatusForSelectedTab();
	}

	/// <summary>
	/// Searches the actual TabPages by their text rather than connectedStationTabs, so the result
	/// reflects the pages on screen.
	/// </summary>
	private bool IsStationTabPresent(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		if (terminalTabs == null || normalized.Length == 0)
		{
			return false;
		}

		foreach (TabPage page in terminalTabs.TabPages)
		{
			if (string.Equals(page.Text, normalized, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Both this check and IsStationTabUnread normalize the callsign first and return false for an
	/// empty one.
	/// </summary>
	private bool IsStationTabInactive(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		return normalized.Length > 0 && inactiveStationTabs.Contains(normalized);
	}

	private bool IsStationTabUnread(string callsign)
	{
		string normalized = NormalizeCallsign(callsign);
		return normalized.Length > 0 && unreadStationTabs.Contains(normalized);
	}
}
