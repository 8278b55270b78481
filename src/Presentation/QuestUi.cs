/*
 * Builds and runs the client-side quest interface: a pop-up window for offered quests, a banner
 * and panel for sighted places, and a tabbed, paged journal. Update is called each frame with the
 * current time. It handles the journal key, sends input to whichever panel is open (site panel
 * first, then offer, then journal), and about once a second tries to show the next unseen offer
 * while nothing is open. Panels are destroyed and rebuilt from state.View whenever the view, tab,
 * page or selection changes; each journal build also refills the rows list that keyboard and
 * gamepad selection act on. Answers go back through state.SendIntent or the site callback.
 * UpdateInputBlock keeps game input blocking in step with IsBusy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;
using WhisperOfTheWorld.GameAdapter;
using WhisperOfTheWorld.Network;
using WhisperOfTheWorld.Quests;
using WhisperOfTheWorld.WorldAwareness;

namespace WhisperOfTheWorld.Presentation
{
    /// <summary>
    /// The quest offer window and the quest journal, built from Jotunn GUI components. All display
    /// strings are resolved here, on the client, from localization tokens — the server never renders text.
    /// </summary>
    internal sealed class QuestUi
    {
        /// <summary>
        /// The same name is used to register the button with Jotunn and to query it through
        /// ZInput.GetButtonDown, so the two must stay identical.
        /// </summary>
        private const string JournalButtonName = "WotW_Journal";
        private const float PanelWidth = 820f;
        private const float PanelHeight = 720f;
        private const float RowWidth = 600f;
        /// <summary>
        /// Minimum height of one text line in TextHeight, and the starting y of the journal title.
        /// </summary>
        private const float LineHeight = 22f;
        private const float ContentTop = 118f;     // below the header band
        private const float ContentBottom = 575f;  // above the pager / footer band (820 x 720 pane)
        private const float QuestGap = 16f;        // between objective lines of one quest
        private static readonly Color Gold = JournalStyle.Title;
        private static readonly Color Soft = JournalStyle.Ink;
        private static readonly Color Muted = JournalStyle.Faded;
        private static readonly Color Done = JournalStyle.Done;

        private readonly WowConfig config;
        private readonly ClientQuestState state;
        private readonly ValheimGameCatalog catalog;

        /// <summary>
        /// Panels are kept as GameObject references; a non-null reference means the panel is on
        /// screen and counts toward IsBusy.
        /// </summary>
        private GameObject offerPanel;
        /// <summary>
        /// Instance id of the quest shown in offerPanel; HandleOfferInput answers for it, and
        /// OnViewChanged checks it against the latest view.
        /// </summary>
        private string offerInstanceId;
        private GameObject journalPanel;
        private GameObject sitePanel;
        /// <summary>
        /// Callback given to ShowSitePrompt; a non-null value is what HasSitePending reports.
        /// </summary>
        private Action<bool> siteAnswer;
        /// <summary>
        /// Last value passed to GUIManager.BlockInput, so the call is only made when the blocking
        /// state actually changes.
        /// </summary>
        private bool inputBlocked;
        /// <summary>
        /// Time, on the clock passed to Update, before which TryPresentOffer is not called again.
        /// </summary>
        private float nextOfferCheck;
        /// <summary>
        /// Instance id of the quest whose abandon button has been pressed once; a second press
        /// while it still matches sends the Abandon intent.
        /// </summary>
        private string abandonArmedFor;
        private JournalTab tab = JournalTab.Main;
        /// <summary>
        /// Set on the first tab change; after that OpenJournal keeps the player's tab instead of
        /// picking one automatically.
        /// </summary>
        private bool tabChosen;
        private int journalPage;
        /// <summary>
        /// Index among the selectable rows of the current page, not among all entries; BuildJournal
        /// clamps it on every rebuild.
        /// </summary>
        private int selectedRow;
        private bool keyboardNavigating;
        /// <summary>
        /// Refilled on every BuildJournal, one row per selectable entry in drawing order, so
        /// rows[selectedRow] matches the marked line.
        /// </summary>
        private readonly List<JournalRow> rows = new List<JournalRow>();
        /// <summary>
        /// Offer ids already popped up once. TryPresentOffer skips them, and the set is only
        /// emptied when Update finds no local player or GUI root.
        /// </summary>
        private readonly HashSet<string> presentedOffers = new HashSet<string>();
        /// <summary>
        /// Page total from the last BuildJournal; ChangePage and the footer read it.
        /// </summary>
        private int pageCount = 1;
        private GameObject sitePrompt;
        /// <summary>
        /// The sighting, definition and returning flag wait here between ShowSitePrompt and
        /// OpenSiteOffer, which draws the full panel from them.
        /// </summary>
        private SiteSighting pendingSighting;
        private Content.Models.OpportunityDefinition pendingDefinition;
        private bool pendingReturning;

        /// <summary>
        /// The small site prompt banner is not counted, so it blocks no input and does not stop
        /// offers from popping up while it is shown.
        /// </summary>
        public bool IsBusy => offerPanel != null || journalPanel != null || sitePanel != null;
        /// <summary>
        /// The selection marker is only drawn after arrow-key navigation starts or while a gamepad
        /// is active, so mouse users see no marker.
        /// </summary>
        private bool SelectionVisible => keyboardNavigating || GamepadInput.Active;

        public QuestUi(WowConfig config, ClientQuestState state, ValheimGameCatalog catalog)
        {
            this.config = config;
            this.state = state;
            this.catalog = catalog;
            // Dispose removes this handler; without that, a discarded instance would keep
            // rebuilding panels on view changes.
            state.ViewChanged += OnViewChanged;
        }

        public void RegisterInput()
        {
            // ActiveInCustomGUI lets the button be read while a custom GUI panel is open, so the
            // same key can close the journal.
            InputManager.Instance.AddButton("codex.whisperoftheworld", new ButtonConfig
            {
                Name = JournalButtonName,
                Config = config.JournalKey,
                HintToken = "$wow_journal_title",
                ActiveInCustomGUI = true
            });
        }

        public void Dispose()
        {
            state.ViewChanged -= OnViewChanged;
            CloseAll();
        }

        /// <summary>
        /// Per-frame entry point; now is only compared with nextOfferCheck, so any monotonic clock
        /// in seconds works.
        /// </summary>
        public void Update(float now)
        {
            // A headless server has no GUI, so all UI work runs on game clients only.
            if (GameState.IsHeadless) return;

            // With no local player or no GUI root, every panel is closed and the shown-offer
            // memory is cleared, so pending offers pop up again once the player is back.
            if (Player.m_localPlayer == null || GUIManager.CustomGUIFront == null)
            {
                CloseAll();
                presentedOffers.Clear();
                return;
            }

            // The journal key works by priority: close an open journal; refuse while an offer or
            // site panel is open; open the site panel if a banner waits and no game window is
            // open; otherwise open the journal unless a game window is open. The return keeps this
            // key press from reaching panel input in the same frame.
            if (JournalKeyPressed())
            {
                if (journalPanel != null) CloseJournal();
                else if (offerPanel != null)
                    Log.Info("Journal not opened: an offer window is open.");
                else if (sitePanel != null)
                    Log.Info("Journal not opened: an offer window is open.");
                else if (sitePrompt != null && GameState.DescribeOpenModal() == null)
                    OpenSiteOffer();
                else
                {
                    string modal = GameState.DescribeOpenModal();
                    if (modal != null) Log.Info("Journal not opened: " + modal + " is open.");
                    else OpenJournal();
                }
                return;
            }
            // Only one panel handles input per frame, and the site panel comes first.
            if (sitePanel != null)
                HandleSiteInput();
            else if (offerPanel != null)
                HandleOfferInput();
            else if (journalPanel != null)
                HandleJournalInput();

            // Offer checks are throttled to one per second. For example, with now = 10.3, the next
            // check waits until now reaches 11.3.
            if (!IsBusy && now >= nextOfferCheck)
            {
                nextOfferCheck = now + 1f;
                TryPresentOffer();
            }
        }

        /// <summary>
        /// True if any of three sources reports a press: the ZInput button (errors are logged and
        /// treated as not pressed), the raw configured key, or the gamepad journal combination.
        /// </summary>
        private bool JournalKeyPressed()
        {
            bool keyboard = false;
            try { keyboard = ZInput.instance != null && ZInput.GetButtonDown(JournalButtonName); }
            catch (Exception e) { Log.Debug(() => "ZInput journal button failed: " + e.Message); }
            // Also a raw check: ZInput button events do not always fire while custom GUI panels are open.
            return keyboard || UnityEngine.Input.GetKeyDown(config.JournalKey.Value) || GamepadInput.JournalCombo(config);
        }

        /// <summary>
        /// Destroys all four panels and drops pending site and offer state; presentedOffers is left
        /// alone, so offers already shown do not pop up again.
        /// </summary>
        public void CloseAll()
        {
            DestroyPanel(ref offerPanel);
            DestroyPanel(ref journalPanel);
            DestroyPanel(ref sitePanel);
            DestroyPanel(ref sitePrompt);
            siteAnswer = null;
            pendingSighting = null;
            pendingDefinition = null;
            offerInstanceId = null;
            abandonArmedFor = null;
            rows.Clear();
            UpdateInputBlock();
        }

        // ----- Input while a panel is open ------------------------------------------------------

        private void HandleOfferInput()
        {
            // Nothing happens if the panel is open without an id.
            string instanceId = offerInstanceId;
            if (instanceId == null) return;
            // A or Enter accepts; X, B or Escape defers; Ignore has only the gamepad Y button and
            // the on-screen button.
            if (GamepadInput.Pressed(GamepadInput.A) || UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
                Answer(instanceId, IntentAction.Accept);
            else if (GamepadInput.Pressed(GamepadInput.X) || GamepadInput.Pressed(GamepadInput.B) || UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                Answer(instanceId, IntentAction.Defer);
            else if (GamepadInput.Pressed(GamepadInput.Y))
                Answer(instanceId, IntentAction.Ignore);
        }

        private void HandleJournalInput()
        {
            // Closing comes before any other journal key, so Escape or B never switches a tab or
            // page in the same frame.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape) || GamepadInput.Pressed(GamepadInput.B))
            {
                CloseJournal();
                return;
            }
            bool shift = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
            // PC keyboard: Left/Right and Page Up/Down turn pages; Up/Down move the selection;
            // E/Q and Tab/Shift+Tab switch tabs like the console bumpers.
            if (UnityEngine.Input.GetKeyDown(KeyCode.E) || (UnityEngine.Input.GetKeyDown(KeyCode.Tab) && !shift) || GamepadInput.Pressed(GamepadInput.RightBumper)) { ChangeTab(1); return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Q) || (UnityEngine.Input.GetKeyDown(KeyCode.Tab) && shift) || GamepadInput.Pressed(GamepadInput.LeftBumper)) { ChangeTab(-1); return; }
            if (GamepadInput.Pressed(GamepadInput.Left) || UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow) || UnityEngine.Input.GetKeyDown(KeyCode.PageUp)) { ChangePage(-1); return; }
            if (GamepadInput.Pressed(GamepadInput.Right) || UnityEngine.Input.GetKeyDown(KeyCode.RightArrow) || UnityEngine.Input.GetKeyDown(KeyCode.PageDown)) { ChangePage(1); return; }
            // While the marker is hidden, the first arrow press only turns it on by rebuilding
            // with the current selection; later presses move it.
            if (UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) || UnityEngine.Input.GetKeyDown(KeyCode.DownArrow))
            {
                bool wasHidden = !SelectionVisible;
                keyboardNavigating = true;
                if (wasHidden) BuildJournal(); else MoveSelection(UnityEngine.Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 1);
                return;
            }
            if (GamepadInput.Pressed(GamepadInput.Up)) { MoveSelection(-1); return; }
            if (GamepadInput.Pressed(GamepadInput.Down)) { MoveSelection(1); return; }
            // Enter only acts after keyboard navigation has started, so it cannot trigger a row
            // the player cannot see; gamepad A always acts.
            if (GamepadInput.Pressed(GamepadInput.A) || (keyboardNavigating && (UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter)))) RunSelected(primary: true);
            else if (GamepadInput.Pressed(GamepadInput.Y)) RunSelected(primary: false);
        }

        /// <summary>
        /// Declaration order is the cycling order used by ChangeTab and matches the left-to-right
        /// tab buttons.
        /// </summary>
        private enum JournalTab { Main, Side, Done, Chronicle }

        /// <summary>
        /// Entries in Places that carry a quest are drawn with the Secondary layout but keep the
        /// Places header.
        /// </summary>
        private enum Section { Offers, Main, Secondary, Places, History, Memory, Chronicle }

        /// <summary>
        /// Actions for one selectable journal line: offers fill Primary (open the offer),
        /// abandonable quests fill Secondary (abandon).
        /// </summary>
        private sealed class JournalRow
        {
            public string InstanceId;
            public Action Primary;
            public Action Secondary;
        }

        /// <summary>
        /// One drawable journal item; Height is its predicted vertical size, which Paginate uses
        /// and which must match what BuildJournal actually draws.
        /// </summary>
        private sealed class Entry
        {
            public Section Section;
            public QuestView Quest;
            public SiteView Site;
            public string Text;
            public float Height;
        }

        private void ChangeTab(int delta)
        {
            int count = Enum.GetValues(typeof(JournalTab)).Length;
            // Wraps around: on Main (0) with delta -1 and four tabs, (0 - 1 + 4) % 4 = 3 gives
            // Chronicle.
            SelectTab((JournalTab)(((int)tab + delta + count) % count));
        }

        /// <summary>
        /// tabChosen is set even when the target is already the current tab, which still ends
        /// automatic tab picking.
        /// </summary>
        private void SelectTab(JournalTab target)
        {
            tabChosen = true;
            if (target == tab) return;
            tab = target;
            journalPage = 0;
            selectedRow = 0;
            abandonArmedFor = null;
            BuildJournal();
        }

        private void ChangePage(int delta)
        {
            // Clamped to the existing pages; on page 0 with delta -1 the target stays 0 and
            // nothing is rebuilt.
            int target = Mathf.Clamp(journalPage + delta, 0, pageCount - 1);
            if (target == journalPage) return;
            journalPage = target;
            selectedRow = 0;
            abandonArmedFor = null;
            BuildJournal();
        }

        private void MoveSelection(int delta)
        {
            // With no selectable rows the selection stays where it is.
            if (rows.Count == 0) return;
            int target = Mathf.Clamp(selectedRow + delta, 0, rows.Count - 1);
            if (target == selectedRow) return;
            selectedRow = target;
            abandonArmedFor = null;   // moving away disarms the two-press abandon
            BuildJournal();
        }

        private void RunSelected(bool primary)
        {
            // Offer rows have no Secondary and abandon rows have no Primary, so a button that does
            // not fit the row does nothing.
            if (selectedRow < 0 || selectedRow >= rows.Count) return;
            Action action = primary ? rows[selectedRow].Primary : rows[selectedRow].Secondary;
            try { if (action != null) action(); }
            catch (Exception e) { Log.Error("UI action failed", e); }
        }

        /// <summary>
        /// A or Enter accepts the place; B, X or Escape declines.
        /// </summary>
        private void HandleSiteInput()
        {
            if (GamepadInput.Pressed(GamepadInput.A) || UnityEngine.Input.GetKeyDown(KeyCode.Return) || UnityEngine.Input.GetKeyDown(KeyCode.KeypadEnter))
                AnswerSite(true);
            else if (GamepadInput.Pressed(GamepadInput.B) || GamepadInput.Pressed(GamepadInput.X) || UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                AnswerSite(false);
        }

        public bool HasSitePending => siteAnswer != null;

        /// <summary>
        /// Replaces any place already waiting, then shows only a banner; the full panel opens when
        /// the player presses the journal key.
        /// </summary>
        public void ShowSitePrompt(SiteSighting sighting, Content.Models.OpportunityDefinition definition, bool returning, Action<bool> answer)
        {
            WithdrawSitePending();
            siteAnswer = answer;
            pendingSighting = sighting;
            pendingDefinition = definition;
            pendingReturning = returning;

            // Small and away from the prompt line — a banner above the HUD, not a wide panel across it.
            sitePrompt = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -110f), 520f, 96f, false);
            JournalStyle.Apply(sitePrompt);
            Transform root = sitePrompt.transform;
            float y = 14f;
            AddText(Ui.Localize(returning ? "$wow_site_returned_heading" : "$wow_site_heading"), root, 0f, ref y, 480f, 14, Muted, TextAnchor.MiddleCenter);
            AddText(Ui.Localize(definition?.TitleKey ?? sighting.Prefab), root, 0f, ref y, 480f, 20, Gold, TextAnchor.MiddleCenter, bold: true);
            // The hint names the gamepad combination when a gamepad is active, otherwise the
            // configured keyboard key.
            string key = GamepadInput.Active ? "LB + D-pad" : config.JournalKey.Value.ToString();
            AddText(Ui.Localize("$wow_site_prompt_hint").Replace("{key}", key), root, 0f, ref y, 480f, 13, Soft, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Destroys the banner and panel and drops the callback, so HasSitePending turns false;
        /// pendingReturning is left as it was.
        /// </summary>
        public void WithdrawSitePending()
        {
            DestroyPanel(ref sitePrompt);
            DestroyPanel(ref sitePanel);
            siteAnswer = null;
            pendingSighting = null;
            pendingDefinition = null;
            UpdateInputBlock();
        }

        /// <summary>
        /// Does nothing if the sighting was already withdrawn; otherwise swaps the banner for the
        /// full panel.
        /// </summary>
        private void OpenSiteOffer()
        {
            if (pendingSighting == null) return;
            DestroyPanel(ref sitePrompt);
            ShowSiteOffer(pendingSighting, pendingDefinition);
        }

        private void ShowSiteOffer(SiteSighting sighting, Content.Models.OpportunityDefinition definition)
        {
            DestroyPanel(ref sitePanel);
            sitePanel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), 620f, 340f, false);
            JournalStyle.Apply(sitePanel);
            Transform root = sitePanel.transform;
            float y = 24f;

            AddText(Ui.Localize(pendingReturning ? "$wow_site_returned_heading" : "$wow_site_heading"), root, 0f, ref y, 560f, 16, Muted, TextAnchor.MiddleCenter);
            AddText(Ui.Localize(definition?.TitleKey ?? sighting.Prefab), root, 0f, ref y, 560f, 30, Gold, TextAnchor.MiddleCenter, bold: true);
            AddText(Ui.Localize(SiteKindToken(sighting.Kind)), root, 0f, ref y, 560f, 16, Muted, TextAnchor.MiddleCenter);
            y += 6f;
            AddText(Ui.Localize(definition?.DescriptionKey), root, 0f, ref y, 540f, 18, Soft, TextAnchor.UpperCenter, lines: 3);
            AddText(Ui.Localize(definition?.Quest != null ? "$wow_site_quest_note" : "$wow_site_phase1"),
                root, 0f, ref y, 540f, 14, Muted, TextAnchor.MiddleCenter);

            bool pad = GamepadInput.Active;
            // Button positions are measured down from the panel's top anchor, so this puts them 50
            // units above the bottom edge of the 340-high panel.
            float buttonY = -(340f - 50f);
            AddButton(Label("$wow_btn_accept", pad ? "A" : null), root, new Vector2(-110f, buttonY), 190f, () => AnswerSite(true));
            AddButton(Label("$wow_btn_not_now", pad ? "B" : null), root, new Vector2(110f, buttonY), 190f, () => AnswerSite(false));
            UpdateInputBlock();
        }

        /// <summary>
        /// The callback is copied before WithdrawSitePending clears it and is run after the panel
        /// is gone, so a new prompt opened from inside the callback is not withdrawn right away.
        /// </summary>
        private void AnswerSite(bool accept)
        {
            Action<bool> answer = siteAnswer;
            WithdrawSitePending();
            try { if (answer != null) answer(accept); }
            catch (Exception e) { Log.Error("Place answer failed", e); }
        }

        /// <summary>
        /// Builds the token from the enum name in lower case, prefixed with $wow_site_kind_.
        /// </summary>
        private static string SiteKindToken(Content.Models.SiteKind kind) => "$wow_site_kind_" + kind.ToString().ToLowerInvariant();

        private void TryPresentOffer()
        {
            PlayerQuestView view = state.View;
            if (view == null) return;
            // Takes the first offered quest that is not deferred and has not popped up before; the
            // cheap view checks run before the player-state checks.
            QuestView offer = view.Quests.FirstOrDefault(q => q.Status == QuestStatus.Offered && !q.Deferred && !presentedOffers.Contains(q.InstanceId));
            if (offer == null) return;
            // When the player is not in a safe state or is indoors, the offer is not marked as
            // shown, so the next one-second check tries again.
            if (!GameState.IsLocalPlayerInSafeState()) return;
            if (Character.InInterior(Player.m_localPlayer.transform.position)) return;
            ShowOffer(offer);
        }

        private void ShowOffer(QuestView q)
        {
            DestroyPanel(ref offerPanel);
            // Marked as shown before the panel is built, so TryPresentOffer will not pop this
            // offer up again even after it is answered or closed.
            presentedOffers.Add(q.InstanceId);
            offerInstanceId = q.InstanceId;

            // Stages still to come after the current one, never below zero: StageCount 3 at Stage
            // 0 gives 2, at Stage 2 gives 0.
            int stagesAfterThis = Math.Max(0, q.StageCount - 1 - q.Stage);
            // The panel height grows with the content. TextHeight(16) is 24 and TextHeight(14) is
            // 22, so two objectives with stages remaining give 380 + 24 + 8 + 48 + 22 = 482.
            float height = 380f + TextHeight(16) + 8f + q.Objectives.Count * TextHeight(16) + (stagesAfterThis > 0 ? TextHeight(14) : 0f);

            offerPanel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), 620f, height, false);
            JournalStyle.Apply(offerPanel);
            Transform root = offerPanel.transform;
            float y = 24f;

            AddText(Ui.Localize("$wow_offer_heading"), root, 0f, ref y, 560f, 16, Muted, TextAnchor.MiddleCenter);
            AddText(Ui.Localize(q.TitleKey), root, 0f, ref y, 560f, 30, Gold, TextAnchor.MiddleCenter, bold: true);
            AddText(Ui.Localize(KindToken(q)), root, 0f, ref y, 560f, 16, Muted, TextAnchor.MiddleCenter);
            y += 6f;
            AddText(Description(q), root, 0f, ref y, 540f, 18, Soft, TextAnchor.UpperCenter, lines: 3);
            y += 4f;
            foreach (ObjectiveView o in q.Objectives)
            {
                // The offer has not started, so measured objectives show 0/Required; site-clearing
                // and unmeasured objectives get no count.
                string count = o.Target == "AnyAtSite" || !o.Measured ? string.Empty : $"  0/{o.Required}";
                AddText("• " + Ui.Localize(ObjectiveLine(o)) + count, root, 0f, ref y, 540f, 16, Gold, TextAnchor.MiddleCenter);
            }
            if (stagesAfterThis > 0)
                AddText(Ui.Localize("$wow_offer_more_stages").Replace("{n}", stagesAfterThis.ToString()), root, 0f, ref y, 540f, 14, Muted, TextAnchor.MiddleCenter);
            y += 4f;
            AddText(Ui.Localize(RewardsLine(q)), root, 0f, ref y, 540f, 16, Soft, TextAnchor.MiddleCenter, lines: 2);

            if (q.SecondsLeft.HasValue)
                AddText(Ui.Localize("$wow_offer_expires " + HoursLeft(q.SecondsLeft.Value)), root, 0f, ref y, 540f, 14, Muted, TextAnchor.MiddleCenter);

            bool pad = GamepadInput.Active;
            // Buttons sit 50 units above the bottom of the computed height, so they move down as
            // more lines are added.
            float buttonY = -(height - 50f);
            string id = q.InstanceId;
            AddButton(Label("$wow_btn_accept", pad ? "A" : null), root, new Vector2(-190f, buttonY), 170f, () => Answer(id, IntentAction.Accept));
            AddButton(Label("$wow_btn_later", pad ? "X" : null), root, new Vector2(0f, buttonY), 170f, () => Answer(id, IntentAction.Defer));
            AddButton(Label("$wow_btn_ignore", pad ? "Y" : null), root, new Vector2(190f, buttonY), 170f, () => Answer(id, IntentAction.Ignore));

            UpdateInputBlock();
        }

        /// <summary>
        /// Sends the intent and closes the window at once, without waiting for the server's answer.
        /// </summary>
        private void Answer(string instanceId, IntentAction action)
        {
            state.SendIntent(instanceId, action);
            DestroyPanel(ref offerPanel);
            offerInstanceId = null;
            UpdateInputBlock();
        }

        // ----- Journal --------------------------------------------------------------------------

        private void OpenJournal()
        {
            // Each opening starts on the first page with the marker hidden until an arrow key or
            // gamepad input is used.
            Log.Debug("Journal opened.");
            journalPage = 0;
            selectedRow = 0;
            keyboardNavigating = false;
            // Open on the first tab that has something in it, unless the player already chose one.
            if (!tabChosen && state.View != null)
            {
                // Picks Main if it has entries, else Side if that does, else Main; this only
                // happens until the player first changes tab.
                tab = BuildEntries(state.View, JournalTab.Main).Count > 0 ? JournalTab.Main
                    : BuildEntries(state.View, JournalTab.Side).Count > 0 ? JournalTab.Side : JournalTab.Main;
            }
            BuildJournal();
            UpdateInputBlock();
        }

        private void CloseJournal()
        {
            // Clearing rows here means RunSelected finds nothing to run while the journal is
            // closed.
            DestroyPanel(ref journalPanel);
            abandonArmedFor = null;
            rows.Clear();
            UpdateInputBlock();
        }

        private void BuildJournal()
        {
            // Rebuilt from scratch each time: the old panel is destroyed and rows is refilled
            // while drawing.
            DestroyPanel(ref journalPanel);
            rows.Clear();
            journalPanel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, PanelWidth, PanelHeight, false);
            JournalStyle.Apply(journalPanel);
            Transform root = journalPanel.transform;

            float y = LineHeight;
            const float x = -70f;                     // text is left-aligned; sections and rows hang at one x
            const float buttonX = 300f;

            AddText(Ui.Localize("$wow_journal_title"), root, 0f, ref y, 760f, 30, Gold, TextAnchor.MiddleCenter, bold: true);

            PlayerQuestView view = state.View;
            // Before the first view arrives, only a waiting line and the footer are shown.
            if (view == null)
            {
                AddText(Ui.Localize("$wow_journal_waiting"), root, 0f, ref y, 740f, 18, Muted, TextAnchor.MiddleCenter);
                pageCount = 1;
                AddFooter(root);
                return;
            }

            AddTabs(root, view);
            List<Entry> entries = BuildEntries(view, tab);
            if (entries.Count == 0)
            {
                // Tells a player with no quests and no places at all apart from one whose other
                // tabs have content.
                string token = view.Quests.Count == 0
                    && (view.Sites == null || view.Sites.Count == 0)
                    ? "$wow_journal_empty" : "$wow_journal_tab_empty";
                y = ContentTop + 20f;
                AddText(Ui.Localize(token), root, 0f, ref y, PanelHeight, 18, Muted, TextAnchor.MiddleCenter, lines: 3);
                pageCount = 1;
                AddFooter(root);
                return;
            }

            // The page is clamped again because the entry list may have shrunk since the last
            // build.
            List<List<Entry>> pages = Paginate(entries);
            pageCount = pages.Count;
            journalPage = Mathf.Clamp(journalPage, 0, pageCount - 1);
            List<Entry> page = pages[journalPage];

            // Selection survives every rebuild: it is remembered as a row index of selectable rows.
            int selectable = page.Count(e => IsSelectable(e));
            // For example, a stored selection of 4 on a page with only 2 selectable rows becomes
            // 1.
            selectedRow = selectable == 0 ? 0 : Mathf.Clamp(selectedRow, 0, selectable - 1);
            bool showSelection = SelectionVisible;

            y = ContentTop;
            Section? lastSection = null;
            foreach (Entry e in page)
            {
                if (lastSection != e.Section)
                {
                    lastSection = e.Section;
                    AddSection(SectionToken(e.Section), root, x, ref y);
                }
                // One selectable row at a time; other rows gap-align to its left edge.
                bool isSelected = IsSelectable(e) && showSelection && rows.Count == selectedRow;
                // The marker is rich text placed before the title, so all rows stay aligned at one
                // x.
                string prefix = isSelected ? "<color=" + JournalStyle.MarkerHex + ">></color> " : string.Empty;
                float top = y; // the first objective line sits next to the action button
                // Places entries that hold a quest are drawn like side quests; entries that hold a
                // site use the Places layout.
                switch (e.Section == Section.Places && e.Quest != null ? Section.Secondary : e.Section)
                {
                    case Section.Offers:
                        QuestView offer = e.Quest;
                        string offerTitle = prefix + Ui.Localize(offer.TitleKey) + "  <color=" + JournalStyle.FadedHex + ">[" + Ui.Localize(KindToken(offer)) + "]</color>";
                        if (offer.SecondsLeft.HasValue) offerTitle += "  <color=" + JournalStyle.FadedHex + ">" + Ui.Localize("$wow_offer_expires " + HoursLeft(offer.SecondsLeft.Value)) + "</color>";
                        AddText(offerTitle, root, x, ref y, RowWidth, 18, Soft, TextAnchor.MiddleLeft);
                        // Answering from the journal closes it and opens the same offer window
                        // that pops up by itself.
                        Action openOffer = () => { CloseJournal(); ShowOffer(offer); };
                        // The button is centred QuestGap below the row's first line, beside the
                        // title.
                        AddButton(Label("$wow_btn_answer", isSelected && GamepadInput.Active ? "A" : null), root, new Vector2(buttonX, -(top + QuestGap)), 150f, openOffer);
                        rows.Add(new JournalRow { InstanceId = offer.InstanceId, Primary = openOffer });
                        y += 12f;
                        break;
                    case Section.Main:
                    case Section.Secondary:
                        QuestView q = e.Quest;
                        // Stage is zero-based: Stage 0 of 3 shows as (1/3); single-stage quests
                        // show no stage.
                        string stage = q.StageCount > 1 ? $"  <color={JournalStyle.FadedHex}>({q.Stage + 1}/{q.StageCount})</color>" : string.Empty;
                        string kind = e.Section == Section.Secondary ? "  <color=" + JournalStyle.FadedHex + ">[" + Ui.Localize(KindToken(q)) + "]</color>" : string.Empty;
                        AddText(prefix + Ui.Localize(q.TitleKey) + kind + stage, root, x, ref y, RowWidth, 19, Gold, TextAnchor.MiddleLeft);
                        foreach (ObjectiveView o in q.Objectives)
                        {
                            // An objective counts as done once Current reaches Required, which
                            // turns its bullet into a check mark and its colour to Done.
                            bool done = o.Current >= o.Required;
                            string watch = o.Watching && !done ? "  <color=" + JournalStyle.WatchHex + ">" + Ui.Localize("$wow_obj_watching") + "</color>" : string.Empty;
                            // Site-clearing objectives show no count, unmeasured ones show a
                            // counting note, and the rest show Current/Required.
                            string count = o.Target == "AnyAtSite" ? string.Empty
                                : !o.Measured ? "  " + Ui.Localize("$wow_obj_counting")
                                : $"  {o.Current}/{o.Required}";
                            AddText("   " + (done ? "✓" : "•") + " " + Ui.Localize(ObjectiveLine(o)) + count + watch,
                                root, x, ref y, RowWidth, 16, done ? Done : Soft, TextAnchor.MiddleLeft);
                        }
                        string reward = Ui.Localize(RewardsLine(q));
                        if (q.SecondsLeft.HasValue) reward += "   " + Ui.Localize("$wow_offer_expires " + HoursLeft(q.SecondsLeft.Value));
                        AddText("   <color=" + JournalStyle.FadedHex + ">" + reward + "</color>", root, x, ref y, RowWidth, 14, Muted, TextAnchor.MiddleLeft);
                        if (q.Abandonable)
                        {
                            string captured = q.InstanceId;
                            // Two-press abandon: the first press arms it for this quest and
                            // rebuilds to show the confirm label; the second sends Abandon.
                            // Changing tab, page or selection disarms it first.
                            bool armed = abandonArmedFor == captured;
                            Action abandon = () =>
                            {
                                if (abandonArmedFor != captured) { abandonArmedFor = captured; BuildJournal(); return; }
                                abandonArmedFor = null;
                                state.SendIntent(captured, IntentAction.Abandon);
                            };
                            AddButton(Label(armed ? "$wow_btn_confirm" : "$wow_btn_abandon", isSelected && GamepadInput.Active ? "Y" : null), root, new Vector2(buttonX, -(top + QuestGap)), 150f, abandon);
                            rows.Add(new JournalRow { InstanceId = captured, Secondary = abandon });
                        }
                        y += QuestGap;
                        break;
                    case Section.Places:
                        SiteView place = e.Site;
                        AddText(Ui.Localize(place.TitleKey) + "  <color=" + JournalStyle.FadedHex + ">[" + Ui.Localize(SiteKindToken(place.Kind)) + "]</color>", root, x, ref y, RowWidth, 18, Soft, TextAnchor.MiddleLeft);
                        AddText("   <color=" + JournalStyle.FadedHex + ">" + Ui.Localize(place.QuestAvailable ? "$wow_site_upgrade" : "$wow_site_pending") + "</color>", root, x, ref y, RowWidth, 14, Muted, TextAnchor.MiddleLeft);
                        y += 10f;
                        break;
                    case Section.Memory:
                    case Section.Chronicle:
                        AddText(e.Text, root, x, ref y, RowWidth, 16, e.Section == Section.Memory ? Soft : Muted, TextAnchor.MiddleLeft);
                        y += 3f;
                        break;
                    case Section.History:
                        AddText(Ui.Localize(e.Quest.TitleKey) + "  <color=" + JournalStyle.FadedHex + ">[" + Ui.Localize(KindToken(e.Quest)) + "]</color> — " + Ui.Localize(StatusToken(e.Quest.Status)),
                            root, x, ref y, RowWidth, 16, e.Quest.Status == QuestStatus.Completed ? Done : Muted, TextAnchor.MiddleLeft);
                        y += 4f;
                        break;
                }
            }
            AddFooter(root);
        }

        /// <summary>
        /// Offers are always selectable; other quest lines are selectable only when abandonable and
        /// not in history. This has to match exactly where BuildJournal adds rows, or selectedRow
        /// will point at the wrong row.
        /// </summary>
        private static bool IsSelectable(Entry e) =>
            e.Section == Section.Offers || (e.Quest != null && e.Section != Section.History && e.Section != Section.Offers && e.Quest.Abandonable);

        /// <summary>
        /// Entry order is the drawing order: offers first, then active quests, then places. Because
        /// Paginate and BuildJournal add a header at each section change, the entries of one
        /// section need to be next to each other.
        /// </summary>
        private List<Entry> BuildEntries(PlayerQuestView view, JournalTab which)
        {
            var entries = new List<Entry>();
            var active = view.Quests.Where(q => q.Status == QuestStatus.Active).ToList();
            switch (which)
            {
                case JournalTab.Main:
                    foreach (QuestView q in view.Quests.Where(q => q.Status == QuestStatus.Offered && q.Category == Content.Models.QuestCategory.Main)) entries.Add(OfferEntry(q));
                    // Quests tied to a site are left out here and listed under Places on the Side
                    // tab.
                    foreach (QuestView q in active.Where(q => q.Category == Content.Models.QuestCategory.Main && q.SiteId == null)) entries.Add(ActiveEntry(Section.Main, q));
                    break;
                case JournalTab.Side:
                    foreach (QuestView q in view.Quests.Where(q => q.Status == QuestStatus.Offered && q.Category != Content.Models.QuestCategory.Main)) entries.Add(OfferEntry(q));
                    // OrderBy on a bool puts false first, so Dynamic quests come after Side
                    // quests; OrderBy keeps the original order within each group.
                    foreach (QuestView q in active.Where(q => q.Category != Content.Models.QuestCategory.Main && q.SiteId == null).OrderBy(q => q.Category == Content.Models.QuestCategory.Dynamic)) entries.Add(ActiveEntry(Section.Secondary, q));
                    foreach (QuestView q in active.Where(q => q.SiteId != null)) entries.Add(ActiveEntry(Section.Places, q));
                    foreach (SiteView site in view.Sites ?? new List<SiteView>())
                        entries.Add(new Entry { Section = Section.Places, Site = site, Height = TextHeight(18) + TextHeight(14) + 10f });
                    break;
                case JournalTab.Done:
                    // Any status other than offered or active counts as history.
                    foreach (QuestView q in view.Quests.Where(q => q.Status != QuestStatus.Offered && q.Status != QuestStatus.Active))
                        entries.Add(new Entry { Section = Section.History, Quest = q, Height = TextHeight(16) + 4f });
                    break;
                case JournalTab.Chronicle:
                    if (view.Memory != null)
                    {
                        foreach (string line in MemoryLines(view.Memory))
                            entries.Add(new Entry { Section = Section.Memory, Text = line, Height = TextHeight(16) + 3f });
                        foreach (ChronicleEntry c in view.Memory.Chronicle)
                            entries.Add(new Entry { Section = Section.Chronicle, Text = ChronicleLine(c), Height = TextHeight(16) + 3f });
                    }
                    break;
            }
            return entries;
        }

        /// <summary>
        /// Three fixed summary lines, plus one for biomes and one for the top three hunted
        /// creatures, each added only when its list is not empty.
        /// </summary>
        private static IEnumerable<string> MemoryLines(MemoryView m)
        {
            yield return $"{Ui.Localize("$wow_mem_kills")}: {m.Kills}    {Ui.Localize("$wow_mem_bosses")}: {m.Bosses}    {Ui.Localize("$wow_mem_quests")}: {m.Quests}";
            yield return $"{Ui.Localize("$wow_mem_explored")}: {m.Explored}    {Ui.Localize("$wow_mem_cleared")}: {m.Cleared}    {Ui.Localize("$wow_mem_deaths")}: {m.Deaths}";
            yield return $"{Ui.Localize("$wow_mem_built")}: {m.Built}    {Ui.Localize("$wow_mem_crafted")}: {m.Crafted}";
            if (m.Biomes.Count > 0) yield return Ui.Localize("$wow_mem_biomes") + ": " + string.Join(", ", m.Biomes.Select(b => Ui.Localize(Ui.BiomeToken(b))));
            // Takes the first three entries in the order the view supplies them; no sorting is
            // done here.
            if (m.TopKills.Count > 0) yield return Ui.Localize("$wow_mem_hunted") + ": " + string.Join(", ", m.TopKills.Take(3).Select(k => $"{Ui.Localize(k.Key)} ({k.Value})"));
        }

        /// <summary>
        /// Fills a per-kind template with the localized target and count; unknown kinds fall back
        /// to the enum name.
        /// </summary>
        private string ChronicleLine(ChronicleEntry c)
        {
            string described;
            switch (c.Kind)
            {
                case ChronicleKind.Biome: described = Ui.Localize("$wow_chr_biome").Replace("{biome}", Ui.Localize(Ui.BiomeToken(c.Target))); break;
                case ChronicleKind.Boss: described = Ui.Localize(c.Count > 1 ? "$wow_chr_boss_again" : "$wow_chr_boss").Replace("{boss}", Ui.Localize(c.Target)).Replace("{n}", c.Count.ToString()); break;
                case ChronicleKind.Cleared: described = Ui.Localize("$wow_chr_cleared").Replace("{place}", Ui.Localize(state.OpportunityTitle(c.Target))).Replace("{n}", c.Count.ToString()); break;
                case ChronicleKind.MainDone: described = Ui.Localize("$wow_chr_main").Replace("{quest}", Ui.Localize(c.Target)); break;
                case ChronicleKind.KillMilestone: described = Ui.Localize("$wow_chr_kills").Replace("{n}", c.Count.ToString()).Replace("{creature}", Ui.Localize(c.Target)); break;
                case ChronicleKind.ExploreMilestone: described = Ui.Localize("$wow_chr_explored").Replace("{n}", c.Count.ToString()); break;
                case ChronicleKind.EchoPlace:
                    described = Ui.Localize("$wow_chr_echo_place").Replace("{place}", Ui.Localize(state.OpportunityTitle(c.Target))).Replace("{n}", c.Count.ToString()); break;
                case ChronicleKind.EchoFall:
                    described = Ui.Localize("$wow_chr_echo_fall").Replace("{biome}", Ui.Localize(Ui.BiomeToken(c.Target))).Replace("{n}", c.Count.ToString()); break;
                case ChronicleKind.Rumor:
                    described = Ui.Localize("$wow_chr_rumor").Replace("{place}", Ui.Localize(state.OpportunityTitle(c.Target))); break;
                case ChronicleKind.RumorFound:
                    described = Ui.Localize("$wow_chr_rumor_found").Replace("{place}", Ui.Localize(state.OpportunityTitle(c.Target))); break;
                default: described = c.Kind.ToString(); break;
            }
            double perDay = WorldReader.SecondsPerDay();
            // The day number starts at 1: with 1800 seconds per day and At = 4000, (int)(2.22) + 1
            // gives day 3. If the day length is not positive, the day label is left out.
            string day = perDay > 0 ? $"{Ui.Localize("$wow_chr_day")} {(int)(c.At / perDay) + 1}" : string.Empty;
            return $"<color={JournalStyle.FadedHex}>{day}</color>  {described}";
        }

        private static Entry OfferEntry(QuestView q) => new Entry { Section = Section.Offers, Quest = q, Height = TextHeight(18) + 12f };

        /// <summary>
        /// Builds the four tab buttons with counts: Done counts history quests directly, Chronicle
        /// has no count, and the others count the quest and site entries BuildEntries would
        /// produce.
        /// </summary>
        private void AddTabs(Transform root, PlayerQuestView view)
        {
            var tabs = new (JournalTab Tab, string Token)[]
            {
                (JournalTab.Main, "$wow_tab_main"),
                (JournalTab.Side, "$wow_tab_side"),
                (JournalTab.Done, "$wow_tab_done"),
                (JournalTab.Chronicle, "$wow_tab_chronicle")
            };
            for (int i = 0; i < tabs.Length; i++)
            {
                var t = tabs[i];
                int? count = t.Tab == JournalTab.Done ? view.Quests.Count(q => q.Status != QuestStatus.Offered && q.Status != QuestStatus.Active)
                    : t.Tab == JournalTab.Chronicle ? (int?)null : BuildEntries(view, t.Tab).Count(e => e.Quest != null || e.Site != null);
                bool selected = t.Tab == tab;
                // Tabs are centred on the panel: i - 1.5 times 190 gives x = -285, -95, 95 and
                // 285.
                var button = AddButton((selected ? "> " : string.Empty) + Ui.Localize(t.Token) + (count.HasValue ? $" ({count})" : string.Empty) + (selected ? " <" : string.Empty),
                    root, new Vector2((i - 1.5f) * 190f, -84f), 178f, () => SelectTab(t.Tab));
                // The current tab's button is disabled, so clicking it does nothing.
                if (button != null && selected) button.interactable = false;
            }
        }

        private static List<List<Entry>> Paginate(List<Entry> entries)
        {
            // The first line of a section header sits with its first entry, so a header is never
            // orphaned at the bottom of a page.
            float sectionSize = 8f + TextHeight(20);
            // With ContentTop 118 and ContentBottom 575, each page has 457 units. A section header
            // costs 8 + TextHeight(20) = 36.
            float budget = ContentBottom - ContentTop;
            var pages = new List<List<Entry>> { new List<Entry>() };
            float used = 0f;
            Section? last = null;
            foreach (Entry e in entries)
            {
                var page = pages[pages.Count - 1];
                // A header cost is counted when the section changes or the page is empty. For
                // example, an active quest with two objectives needs 27 + 48 + 22 + 16 = 113, or
                // 149 with its header.
                float need = e.Height + (last != e.Section || page.Count == 0 ? sectionSize : 0f);
                // An entry that does not fit starts a new page and pays the header cost again,
                // because BuildJournal draws a header at the top of each page. An entry taller
                // than the whole budget still gets a page to itself.
                if (page.Count > 0 && used + need > budget) { page = new List<Entry>(); pages.Add(page); used = 0f;
                    need = e.Height + sectionSize; }
                page.Add(e);
                used += need;
                last = e.Section;
            }
            return pages;
        }

        /// <summary>
        /// The pager is drawn only when there are several pages, at y 590; its buttons sit 11 units
        /// lower to centre on the 22-high label. The hint text and the close button follow below.
        /// </summary>
        private void AddFooter(Transform root)
        {
            float buttonY = -684f;
            if (pageCount > 1)
            {
                const float pagerY = 590f;
                float py = pagerY;
                AddText(Ui.Localize("$wow_journal_page") + $" {journalPage + 1}/{pageCount}", root, 0f, ref py, 300f, 16, Soft, TextAnchor.MiddleCenter);
                if (journalPage > 0) AddButton(Ui.Localize("$wow_btn_prev"), root, new Vector2(-260f, -(pagerY + 11f)), 130f, () => ChangePage(-1));
                if (journalPage < pageCount - 1) AddButton(Ui.Localize("$wow_btn_next"), root, new Vector2(260f, -(pagerY + 11f)), 130f, () => ChangePage(1));
            }
            // The hint line starts 92 units above the bottom of the 720-high panel, which is y
            // 628.
            float fy = PanelHeight - 92f;
            AddText(Ui.Localize(GamepadInput.Active ? "$wow_journal_footer_pad" : "$wow_journal_footer"),
                root, 0f, ref fy, 760f, 14, Muted, TextAnchor.MiddleCenter);
            AddButton(Ui.Localize("$wow_btn_close"), root, new Vector2(0f, buttonY), 160f, CloseJournal);
        }

        /// <summary>
        /// The 8-unit gap plus the 20-size heading is the sectionSize that Paginate reserves.
        /// </summary>
        private void AddSection(string token, Transform root, float x, ref float y)
        {
            y += 8f;
            AddText(Ui.Localize(token), root, x, ref y, RowWidth, 20, JournalStyle.Heading, TextAnchor.MiddleLeft, bold: true);
        }

        /// <summary>
        /// If the drawing of a quest in BuildJournal changes, this height must change with it, or
        /// pages will overflow or leave gaps.
        /// </summary>
        private static Entry ActiveEntry(Section section, QuestView q) => new Entry
        {
            Section = section,
            Quest = q,
            // title + objectives + the reward/expiry line + the gap to the next quest
            Height = TextHeight(19) + q.Objectives.Count * TextHeight(16) + TextHeight(14) + QuestGap
        };

        // ----- Localization and view-model helpers ---------------------------------------------

        private static string SectionToken(Section s)
        {
            // Any section not listed, which in practice is History, uses the history heading.
            switch (s)
            {
                case Section.Offers: return "$wow_journal_offers";
                case Section.Main: return "$wow_journal_main";
                case Section.Secondary: return "$wow_journal_side";
                case Section.Places: return "$wow_journal_places";
                case Section.Memory: return "$wow_journal_memory";
                case Section.Chronicle: return "$wow_journal_chronicle";
                default: return "$wow_journal_history";
            }
        }

        /// <summary>
        /// Closes the offer window if its quest has gone or is no longer offered, and redraws an
        /// open journal so it shows the new view.
        /// </summary>
        private void OnViewChanged()
        {
            if (offerPanel != null)
            {
                QuestView q = state.View?.Quests.FirstOrDefault(x => x.InstanceId == offerInstanceId);
                // A null view also counts as gone, so the offer window closes.
                if (q == null || q.Status != QuestStatus.Offered)
                {
                    DestroyPanel(ref offerPanel);
                    offerInstanceId = null;
                    UpdateInputBlock();
                }
            }
            if (journalPanel != null) BuildJournal();
        }

        /// <summary>
        /// An explicit description key takes priority; otherwise the base line gets an at-site
        /// suffix, except for loot and site-clearing objectives.
        /// </summary>
        private string ObjectiveLine(ObjectiveView o)
        {
            if (!string.IsNullOrEmpty(o.DescriptionKey)) return o.DescriptionKey;
            string line = BaseObjectiveLine(o);
            bool counted = o.Target == "AnyAtSite";
            return !o.AtSite || o.Type == Content.Models.ObjectiveType.Loot || counted ? line : line + " $wow_obj_at_site";
        }

        private string BaseObjectiveLine(ObjectiveView o)
        {
            bool interior = o.Target == "Interior";
            // Clearing a site is handled before the type switches, because the Kill case below
            // would otherwise name AnyAtSite as the target.
            if (o.Type == Content.Models.ObjectiveType.Kill && o.Target == "AnyAtSite") return "$wow_obj_clear_counting";
            switch (o.Type)
            {
                case Content.Models.ObjectiveType.OpenChests: return "$wow_obj_open_chests";
                case Content.Models.ObjectiveType.ReachSite:
                    return "$wow_obj_reach " + (o.TargetToken ?? o.Target) + " $wow_obj_reach_pin";
                case Content.Models.ObjectiveType.EnterSite: return interior ? "$wow_obj_enter_interior" : "$wow_obj_enter_area";
                case Content.Models.ObjectiveType.LeaveSite: return interior ? "$wow_obj_leave_interior" : "$wow_obj_leave_area";
                case Content.Models.ObjectiveType.Loot:
                    return string.Equals(o.Target, "Any", StringComparison.OrdinalIgnoreCase)
                        ? "$wow_obj_loot_any" : "$wow_obj_loot " + (o.TargetToken ?? o.Target);
            }
            switch (o.Type)
            {
                case Content.Models.ObjectiveType.Kill: return "$wow_obj_kill " + (o.TargetToken ?? o.Target);
                case Content.Models.ObjectiveType.Gather: return "$wow_obj_gather " + (o.TargetToken ?? o.Target);
                case Content.Models.ObjectiveType.Craft: return "$wow_obj_craft " + (o.TargetToken ?? o.Target);
                case Content.Models.ObjectiveType.Build: return "$wow_obj_build " + (o.TargetToken ?? o.Target);
                case Content.Models.ObjectiveType.Explore: return "$wow_obj_explore " + Ui.BiomeToken(o.Target);
                case Content.Models.ObjectiveType.Survive:
                    return string.Equals(o.Target, "Any", StringComparison.OrdinalIgnoreCase)
                        ? "$wow_obj_survive_any" : "$wow_obj_survive " + Ui.BiomeToken(o.Target);
                case Content.Models.ObjectiveType.BossMilestone:
                    // The boss is matched by global key, ignoring case; if nothing matches, the
                    // raw target is shown.
                    BossInfo boss = catalog.Bosses.FirstOrDefault(b => string.Equals(b.GlobalKey, o.Target, StringComparison.OrdinalIgnoreCase));
                    return "$wow_obj_boss " + (boss?.NameToken ?? o.Target);
                default: return o.Target;
            }
        }

        /// <summary>
        /// Returns an empty string when there are no rewards, so Ui.Localize gets an empty line
        /// rather than a bare prefix.
        /// </summary>
        private string RewardsLine(QuestView q)
        {
            if (q.Rewards == null || q.Rewards.Count == 0) return string.Empty;
            IEnumerable<string> parts = q.Rewards.Select(RewardText);
            return "$wow_rewards " + string.Join(", ", parts);
        }

        private string RewardText(FrozenReward r)
        {
            if (r.Type == Content.Models.RewardType.Skill)
            {
                // Adaptive skills use this mod's own skill tokens; other skill names use the
                // game's $skill_ tokens, with ? when the name is null.
                string skill = Content.ContentValidator.IsAdaptiveSkill(r.Skill) ? "$wow_skill_" + r.Skill.ToLowerInvariant() : "$skill_" + (r.Skill ?? "?").ToLowerInvariant();
                // The 0.# format drops a trailing zero: 2 levels shows as +2 and 1.5 as +1.5.
                return $"{skill} +{r.Levels:0.#} $wow_levels";
            }
            return $"{catalog.GetItemToken(r.Prefab) ?? r.Prefab} x{r.Amount}";
        }

        /// <summary>
        /// Converts real seconds into in-game hours using the day length. With 1800 seconds per
        /// day, 2700 seconds is 36 hours, shown as ~36h; 30 seconds is 0.4 hours, shown as &lt;1h.
        /// </summary>
        private static string HoursLeft(double secondsLeft)
        {
            double hours = secondsLeft / WorldReader.SecondsPerDay() * 24d;
            return hours >= 1d ? $"~{Math.Ceiling(hours)}h" : "<1h";
        }

        private static string CategoryToken(Content.Models.QuestCategory c)
        {
            switch (c)
            {
                case Content.Models.QuestCategory.Side: return "$wow_cat_side";
                case Content.Models.QuestCategory.Main: return "$wow_cat_main";
                default: return "$wow_cat_dynamic";
            }
        }

        /// <summary>
        /// Checked in order: story, then contract, then echo, and only then the plain category.
        /// </summary>
        private static string KindToken(QuestView q) =>
            q.Narrative ? "$wow_cat_story" : q.Contract ? "$wow_cat_contract" : q.Echo ? "$wow_cat_echo" : CategoryToken(q.Category);

        /// <summary>
        /// Localizes the description, then replaces each {key} placeholder; values starting with $
        /// are localized first, and a null value becomes ?.
        /// </summary>
        private static string Description(QuestView q)
        {
            string text = Ui.Localize(q.DescriptionKey);
            if (q.TextArgs == null) return text;
            foreach (KeyValuePair<string, string> kv in q.TextArgs)
            {
                string value = kv.Value ?? "?";
                if (value.StartsWith("$", StringComparison.Ordinal)) value = Ui.Localize(value);
                text = text.Replace("{" + kv.Key + "}", value);
            }
            return text;
        }

        private static string StatusToken(QuestStatus s) => "$wow_status_" + s.ToString().ToLowerInvariant();

        /// <summary>
        /// Adds the gamepad button in brackets when one is given, for example the Accept label
        /// followed by (A).
        /// </summary>
        private static string Label(string token, string padButton) =>
            Ui.Localize(token) + (padButton != null ? " (" + padButton + ")" : string.Empty);

        // ----- Low-level Jotunn GUI helpers ----------------------------------------------------

        private static float TextHeight(int size, int lines = 1) => Mathf.Max(LineHeight, size + 8f) * lines;

        /// <summary>
        /// Places a text block whose top is at y, centred horizontally at offset x from the
        /// parent's top centre, and moves y down by the block's height. The height is max(22, size
        /// + 8) per line: 24 for size 16, 38 for size 30.
        /// </summary>
        private static void AddText(string text, Transform parent, float x, ref float y, float width,
            int size, Color color, TextAnchor align, bool bold = false, int lines = 1)
        {
            float height = TextHeight(size, lines);
            Font font = bold ? GUIManager.Instance.NorseBold : GUIManager.Instance.AveriaSerifBold;
            GameObject textObject = GUIManager.Instance.CreateText(text ?? string.Empty, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, -(y + height / 2f)),
                font, size, color, false, Color.black, width, height, false);
            Text t = textObject.GetComponent<Text>();
            if (t != null)
            {
                t.alignment = align;
                t.supportRichText = true;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
            }
            y += height;
        }

        /// <summary>
        /// Each click handler is wrapped so an exception is logged instead of escaping the UI
        /// callback; returns null if the created object has no Button.
        /// </summary>
        private static Button AddButton(string text, Transform parent, Vector2 position, float width, Action onClick)
        {
            GameObject buttonObject = GUIManager.Instance.CreateButton(text, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), position, width, 40f);
            Button b = buttonObject.GetComponent<Button>();
            if (b != null) b.onClick.AddListener(() => { try { onClick(); } catch (Exception e) { Log.Error("UI action failed", e); } });
            return b;
        }

        /// <summary>
        /// The reference is nulled at once because Unity destroys objects only at the end of the
        /// frame, and IsBusy and the null checks must see the change immediately.
        /// </summary>
        private static void DestroyPanel(ref GameObject panel)
        {
            if (panel != null) UnityEngine.Object.Destroy(panel);
            panel = null;
        }

        /// <summary>Blocks mouse and keyboard input to the game while an interface panel is open.</summary>
        private void UpdateInputBlock()
        {
            // Reads IsBusy after the panel references have changed, so callers run this after
            // opening or destroying a panel.
            bool block = IsBusy;
            if (block == inputBlocked) return;
            GUIManager.BlockInput(block);
            inputBlocked = block;
        }
    }
}
