/*
 * Runs the application core as a single shared instance: it builds every manager and window in a
 * fixed order, routes hotkeys and UI events to the search pipeline, and shuts the app down. A
 * typed string or focused reply becomes a ThymeQuery that QueryManager schedules.
 * PerformScheduledQuery turns it into a bounded, priority-ordered list of replies from the
 * built-in reactions and hands that list to the UI. Replies that reactions deliver later are
 * merged into the cached list under the same lock. Startup ends with an update check, and a failed
 * initialization forces that update without asking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using Squirrel;
using System.Windows.Threading;
using NuGet;

namespace ThymeApp
{
    public class Thyme
    {
        //STATIC ACCESSORS
        #region
        public static Thyme Instance { get; protected set; }
        public static UI.ThymeUI UI { get { return Instance._ui; } protected set { Instance._ui = value; } }
        public static UI.ControlPanel ControlPanel { get { return Instance._controlPanel; } protected set { Instance._controlPanel = value; } }
        public static ThymePref Prefs { get { return Instance._prefs; } protected set { Instance._prefs = value; } }
        public static InputManager Input { get { return Instance._input; } protected set { Instance._input = value; } }
        public static QueryManager Queries { get { return Instance._queries; } protected set { Instance._queries = value; } }
        public static ClipboardViewer Clipboard { get { return Instance._clipboard; } protected set { Instance._clipboard = value; } }
        public static LicenseManager Licenses { get { return Instance._licenses; } protected set { Instance._licenses = value; } }
        public static ResourcesManager Resources { get { return Instance._resources; } protected set { Instance._resources = value; } }
        /// <summary>
        /// Saves, Images and Themes are taken from Resources, so they exist only after Init has
        /// created the ResourcesManager and run its matching Initialize call.
        /// </summary>
        public static SaveManager Saves { get { return Resources.Saves; } }
        public static ImagesManager Images { get { return Resources.Images; } }
        public static ThemeManager Themes { get { return Resources.Themes; } }
        public static ThymeAppState AppState { get { return Instance._appState; } protected set { Instance._appState = value; } }
        public static System.Collections.ObjectModel.ReadOnlyCollection<ReactionBase> Reactions { get { return Instance._reactions; } protected set { Instance._reactions = value; } }
        /// <summary>
        /// Invoked once by QuitThyme, before the reactions are stopped and the application shuts
        /// down.
        /// </summary>
        public static Action ThymeIsQuitting { get; set; }
        /// <summary>
        /// Raised by one for each non-focus query while QueriesToken is held; focus queries leave
        /// it unchanged.
        /// </summary>
        public ulong QueriesTimestamp { get; protected set; } = 0;
        /// <summary>
        /// Lock that serializes PerformQuery and HandleAsyncReplies, so an asynchronous reply batch
        /// never merges into the cached replies while a new query is rebuilding them.
        /// </summary>
        public object QueriesToken { get; protected set; } = new object();
        #endregion
        private UI.ThymeUI _ui;
        private UI.ControlPanel _controlPanel;
        private ThymePref _prefs;
        private ResourcesManager _resources;
        private InputManager _input;
        private QueryManager _queries;
        private ClipboardViewer _clipboard;
        private System.Collections.ObjectModel.ReadOnlyCollection<ReactionBase> _reactions;
        private ThymeAppState _appState;
        private LicenseManager _licenses;
        private UsagePriorityManager UsagePriorities { get; set; }
        /// <summary>
        /// Stays null until the main window's Loaded handler creates it.
        /// </summary>
        private UI.ThymeNotifyIcon NotifyIcon { get; set; } = null;

        /// <summary>
        /// Starting lasts from Init until the main window has loaded; Quitting is set by the first
        /// QuitThyme call and makes any later call return at once.
        /// </summary>
        public enum ThymeAppState { Starting, Active, Quitting };

        public Thyme()
        {
            // Only the first constructed object initializes anything; later instances stay empty
            // and leave Instance pointing at the first one.
            if(Instance == null)
            {
                // Assigned before Init because the static setters Init uses write through
                // Instance.
                Instance = this;

                bool needForceUpdate = false;

                try
                {
                    // If a folder with this name is present in the thyme program data directory, intentionally crash here for testing purposes.
                    Utils.CrashIfFolder("crashbeforeinitialize");

                    Init();

                    // If a folder with this name is present in the thyme program data directory, intentionally crash here for testing purposes.
                    Utils.CrashIfFolder("crashafterinitialize");
                }
                catch
                {
                    // An exception anywhere in Init is swallowed here, and the update check below
                    // then installs any available release without asking, because a
                    // half-initialized app cannot be relied on.
                    needForceUpdate = true;
                }

                // The update check is silent when no new version exists. The call is not awaited,
                // so the constructor returns while the check runs.
                CheckAndUpdate(true, needForceUpdate);
            }
        }

        /// <summary>
        /// The order matters: resources and saves exist before prefs are loaded, and prefs are
        /// loaded before any of their values are read. The UI is created after queries, licenses
        /// and themes, and the reactions come after the UI whose events they update.
        /// </summary>
        private void Init()
        {
            AppState = ThymeAppState.Starting;

            Log.LogNewSession();

            Resources = new ResourcesManager();

            Prefs = new ThymePref();

            Resources.InitializeSaves();
            Saves.LoadPref(Prefs);
            // Attached only after the saved values have been loaded into Prefs.
            Prefs.PrefChanged += OnPrefChanged;

            // When the reset flag is set, data files are reloaded from the install location; the
            // flag is cleared at the end of Init.
            Resources.LoadMissingThymeDataFilesFromInstallLocation(Prefs.ResetThymeOnNextStart);

            Resources.InitializeImages();

            Resources.SetRunOnStartupRegistryKey(Prefs.OpenThymeAtStartup);

            UsagePriorities = new UsagePriorityManager();
            
            Queries = new QueryManager();
            ControlPanel = new UI.ControlPanel();

            Licenses = new LicenseManager();
            Licenses.LoadInitialDataIfAny();

            Resources.InitializeThemes();

            Input = new InputManager();
            // Hotkey events are subscribed to here, but the hotkeys themselves are hooked only
            // once the window has loaded.
            Input.HotkeyFired += OnHotkeyFired;

            UI = new UI.ThymeUI();
            UI.InputStringChanged += OnInputStringChanged;
            UI.ReactionActionRequested += OnReactionActionRequested;
            UI.FocusFunctionSelected += OnFocusFunctionSelected;
            // Gives the input manager the main window as its owner before that window is shown.
            Input.SetOwnerWindow(UI);
            // Runs when the main window has loaded. The app counts as Active only after hotkeys
            // are hooked, hints and the loading indicator are refreshed, and the tray icon exists.
            UI.Loaded += delegate
            {
                Input.HookHotkeys();
                UI.UpdateHints();
                UI.UpdateLoadingImageVisibility();
                NotifyIcon = new UI.ThymeNotifyIcon();

                AppState = ThymeAppState.Active;
            };

            Clipboard = new ClipboardViewer(UI);
            
            // If a folder with this name is present in the thyme program data directory, intentionally crash here for testing purposes.
            Utils.CrashIfFolder("crashwhenloadingreactions");

            InitReactions();

            Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
            
            // Clears the one-shot reset flag and saves it at once, so the data reload happens on a
            // single start only. CheckAndUpdate sets the flag again after an update is downloaded.
            if(Prefs.ResetThymeOnNextStart)
            {
                Prefs.ResetThymeOnNextStart = false;
                Saves.SavePref(Prefs);
            }
        }

        /// <summary>
        /// Every reaction refreshes the hints and the loading indicator when its async load
        /// completes or its activation changes. Its late replies go to HandleAsyncReplies.
        /// Activation is applied only after the read-only Reactions collection has been published.
        /// </summary>
        private void InitReactions()
        {
            List<ReactionBase> initializedReactions = InitializeBuiltInReactions();
            initializedReactions.ForEach(r =>
            {
                r.LoadAsyncCompleted += delegate
                {
                    UI?.UpdateHints();
                    UI.UpdateLoadingImageVisibility();
                };
                r.ActivationChanged += delegate (bool newIsActive)
                {
                    UI?.UpdateHints();
                    UI.UpdateLoadingImageVisibility();
                };
                r.ReplyAsyncCompleted += HandleAsyncReplies;
            });

            Reactions = initializedReactions.AsReadOnly();

            // The Drive restore reads the file explorer's prefs, so it starts once Reactions is set;
            // it runs in the background and its failures are only logged.
            System.Threading.Tasks.Task.Run(GoogleDriveAuthenticationService.PerformStartupAuthenticationAsync)
                .ContinueWith(t => Log.Exception(t.Exception, "[GoogleDrive] Startup authentication failed"), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

            // Sets IsActive on each reaction from prefs and license state; until this runs, no
            // reaction's activation has been set from prefs.
            UpdateReactionsActivation();
        }

        /// <summary>
        /// The order of this list is the order in which QueryAllReactions asks the reactions at
        /// each priority. Reactions earlier in the list can therefore fill the limited reply slots
        /// first.
        /// </summary>
        private List<ReactionBase> InitializeBuiltInReactions()
        {
            List<ReactionBase> reactions = new List<ReactionBase>();

            ReactionThymeCommands thymeCommandsReaction = new ReactionThymeCommands();
            reactions.Add(thymeCommandsReaction);

            ReactionWinCommands winCommandsReaction = new ReactionWinCommands();
            reactions.Add(winCommandsReaction);

            ReactionBookmarks bookmarksReaction = new ReactionBookmarks();
            reactions.Add(bookmarksReaction);

            ReactionLaunchApp launchAppReaction = new ReactionLaunchApp();
            reactions.Add(launchAppReaction);

            ReactionFileExplorer fileExplorerReaction = new ReactionFileExplorer();
            reactions.Add(fileExplorerReaction);

            ReactionThesaurus thesaurusReaction = new ReactionThesaurus();
            reactions.Add(thesaurusReaction);

            ReactionCalculator calculatorReaction = new ReactionCalculator();
            reactions.Add(calculatorReaction);
            
            ReactionNumericConverter converterReaction = new ReactionNumericConverter();
            reactions.Add(converterReaction);            
            
            ReactionOpenURL openURLReaction = new ReactionOpenURL();
            reactions.Add(openURLReaction);

            ReactionClipboard clipboardReaction = new ReactionClipboard();
            reactions.Add(clipboardReaction);

            ReactionSnippets snippetsReaction = new ReactionSnippets();
            reactions.Add(snippetsReaction);

            ReactionContacts contactsReaction = new ReactionContacts();
            reactions.Add(contactsReaction);

            ReactionTimer timerReaction = new ReactionTimer();
            reactions.Add(timerReaction);

            ReactionLoremIpsum loremIpsumReaction = new ReactionLoremIpsum();
            reactions.Add(loremIpsumReaction);

            ReactionPasswordGenerator passwordGeneratorReaction = new ReactionPasswordGenerator();
            reactions.Add(passwordGeneratorReaction);

            return reactions;
        }

        /// <summary>
        /// Clears the searching flag before running, because OnReactionActionRequested and
        /// OnFocusFunctionSelected ignore input while it is set.
        /// </summary>
        public void PerformScheduledQuery()
        {
            Queries.IsSearching = false;
            SmartList<RReply> replies = PerformQuery(Queries.ScheduledQuery);
            UI.UpdateInterface(replies);
        }

        /// <summary>
        /// Builds the replies for one query while QueriesToken is held. A focus query asks the
        /// focused reply's owner for its functions and returns them directly, without reordering or
        /// caching. A non-empty text query collects a hint reply and an override pass, or the
        /// High-to-Low priority passes, then a fallback pass. The result is reordered and copied
        /// into Queries.CachedReplies. An empty text, or a focus owner that returns null, yields
        /// null and leaves the cache empty.
        /// </summary>
        private SmartList<RReply> PerformQuery(ThymeQuery query)
        {
            SmartList<RReply> finalReply;
            lock(QueriesToken)
            {
                if(!query.IsAFocusQuery)
                {
                    QueriesTimestamp++;
                }
                lock(Queries.CachedReplies)
                {
                    // The cache is cleared before a new result is built, so async replies for an
                    // earlier query have nothing left to merge into.
                    Queries.CachedReplies.Clear();
                }
                finalReply = null;

                if(query.IsAFocusQuery)
                {
                    List<RFocusFunction> focusFunctions = query.ReplyToFocus.Owner.Focus(query.ReplyToFocus);
                    if(focusFunctions != null)
                    {
                        // Capacity is DisplayedItems, but each focus function is added without a
                        // capacity check; how SmartList handles extra items is up to that type.
                        finalReply = new SmartList<RReply>(Prefs.DisplayedItems);
                        foreach(RFocusFunction function in focusFunctions)
                        {
                            finalReply.Add(new RFocusReply(function, query.ReplyToFocus.Owner));
                        }
                        return finalReply;
                    }

                }
                else
                {
                    string inputString = query.TextToSearch;
                    if(!string.IsNullOrEmpty(inputString))
                    {
                        #region hinted Reply reordering
                        // Capacity one: at most one reply from the hinted reaction, queried with
                        // the hint's own text at priorities from High down to Low until that
                        // single slot is filled.
                        SmartList<RReply> replyHinted = new SmartList<RReply>(1);
                        if(query.CurrentHint != null)
                        {
                            for(RPriority p= RPriority.High; p>= RPriority.Low && !replyHinted.IsFull; p--)
                            {
                                if(query.CurrentHint.reaction.IsActive)
                                {
                                    query.CurrentHint.reaction.QueryReaction(query.CurrentHint.text, ref replyHinted, p);
                                }
                            }
                        }
                        // Each hint reply is retagged with the Hint priority, so it keeps that
                        // priority when ReorderReplies sorts the list.
                        replyHinted.ForEach(r => r.priority = RPriority.Hint);
                        #endregion

                        finalReply = new SmartList<RReply>(Prefs.DisplayedItems);

                        // An Override pass runs first. If it yields anything, the normal
                        // High-to-Low passes are skipped entirely; otherwise each lower priority
                        // runs only while slots remain. For example, with 8 slots and 8 High
                        // replies, Low is never queried.
                        QueryAllReactions(inputString, RPriority.Override, ref finalReply);
                        if(finalReply.Count <= 0)
                        {
                            for(RPriority priority = RPriority.High; priority >= RPriority.Low && !finalReply.IsFull; priority--)
                            {
                                QueryAllReactions(inputString, priority, ref finalReply);
                            }
                        }

                        // The fallback pass runs only when every reply so far either allows
                        // fallbacks or is cached. It also runs when the list is empty, since
                        // TrueForAll holds for an empty list.
                        if(finalReply.TrueForAll(
                                reply => !reply.blocksFallbacks || reply.isCached
                            ))
                        {
                            QueryAllReactions(inputString, RPriority.Fallback, ref finalReply);
                        }

                        // Replies whose hash code equals a hint reply's are removed, so the hint
                        // reply is not shown twice. The hint reply is then put at the front of the
                        // list.
                        List<RReply> repliesInCommonWithHints = new List<RReply>();
                        foreach(RReply hintReply in replyHinted)
                        {
                            foreach(RReply finalizedReply in finalReply)
                            {
                                if(hintReply.GetHashCode() == finalizedReply.GetHashCode())
                                {
                                    repliesInCommonWithHints.Add(finalizedReply);
                                }
                            }
                        }
                        foreach(RReply reply in repliesInCommonWithHints)
                        {
                            finalReply.Remove(reply);
                        }

                        finalReply.InsertRange(0, replyHinted);
                    }
                }


                if(finalReply != null)
                {
                    finalReply = ReorderReplies(finalReply);
                }

                if(finalReply != null)
                {
                    SmartList<RReply> assignedReplies = Queries.CachedReplies;
                    lock(assignedReplies)
                    {
                        assignedReplies.AddRange(finalReply);
                    }
                }
            }

            return finalReply;
        }

        /// <summary>
        /// Stops as soon as the list has no free slot, so reactions later in the Reactions order
        /// are never asked once earlier ones have filled it.
        /// </summary>
        private void QueryAllReactions(string inputString, RPriority priority, ref SmartList<RReply> replies)
        {
            foreach(ReactionBase reaction in Reactions)
            {
                if(replies.MaxCount - replies.Count <= 0)
                    break;

                QueryReaction(reaction, inputString, priority, ref replies);
            }
        }

        /// <summary>
        /// Each reaction gets a fresh list sized to the remaining slots. For example, with MaxCount
        /// 8 and 5 replies so far, it gets a capacity of 3 and cannot overflow the shared list. An
        /// inactive reaction still contributes its empty list.
        /// </summary>
        private void QueryReaction(ReactionBase reaction, string inputString, RPriority priority, ref SmartList<RReply> replies)
        {
            int reactionOffset=replies.MaxCount - replies.Count;

            if(reactionOffset > 0)
            {
                SmartList<RReply> newReplies = new SmartList<RReply>(reactionOffset);

                if(reaction.IsActive)
                {
                    reaction.QueryReaction(inputString, ref newReplies, priority);
                }

                replies.AddRange(newReplies);
            }
        }

        /// <summary>
        /// An in-place selection sort: position i receives the reply that compares smallest among
        /// the remaining ones. For example, [B, A, C] with A &lt; B &lt; C becomes [A, B, C] after
        /// the first pass. When usage priorities are enabled, their reorder runs afterwards and its
        /// result is what is returned.
        /// </summary>
        private SmartList<RReply> ReorderReplies(SmartList<RReply> replies)
        {
            // Selection-sorting by Priority, then by Usage Priority
            for(int i = 0; i < replies.Count; i++)
            {
                RReply currentlySmallestReply = replies[i];

                for(int j = i + 1; j < replies.Count; j++)
                {
                    if(currentlySmallestReply.CompareTo(replies[j]) > 0)
                    {
                        currentlySmallestReply = replies[j];
                    }
                }

                replies.Remove(currentlySmallestReply);
                replies.Insert(i, currentlySmallestReply);
            }

            if(Prefs.ActivateUsagePrioritySystem)
            {
                replies = UsagePriorities.Reorder(replies);
            }

            return replies;
        }

        /// <summary>
        /// Called when a reaction finishes work in the background. Its previously cached replies
        /// are removed, its new ones are added, and the whole cache is re-sorted; replies from
        /// other reactions stay.
        /// </summary>
        private void HandleAsyncReplies(ReactionBase reaction, SmartList<RReply> newReplies)
        {
            lock(QueriesToken)
            {
                int clearedRepliesCount = 0;
                
                lock(Queries.CachedReplies)
                {
                    // Only cached replies owned by this reaction are removed; the comparison is by
                    // reference on the owner.
                    clearedRepliesCount = Queries.CachedReplies.RemoveAll(x => x.isCached && (object)x.Owner == (object)reaction);
                }

                bool hasCleared = clearedRepliesCount > 0;
                bool hasNewReplies = (newReplies != null && newReplies.Count > 0);

                if(hasNewReplies)
                {

                    lock(Queries.CachedReplies)
                    {
                        Queries.CachedReplies.AddRange(newReplies);
                        // Re-sorted under the cache lock so the merged replies follow the same
                        // order a fresh query would produce.
                        Queries.CachedReplies = ReorderReplies(Queries.CachedReplies);
                    }
                }

                if(hasCleared || hasNewReplies)
                {

                    // When the cursor is past the first item, the current reply's hash code is
                    // passed on so the cursor can stay on that reply after the list changes.
                    if(UI.CurrentItemReply != null && UI.CurrentItemIndex > 0)
                    {
                        UI.RequestItemCursorPositionOnNextUpdate(UI.CurrentItemReply.GetHashCode());
                    }

                    UI.UpdateInterface(Queries.CachedReplies);
                }
                else
                {
                    // Nothing changed in the list, but the reaction finished, so only the loading
                    // indicator is refreshed.
                    UI.UpdateLoadingImageVisibility();
                }
            }
        }

        /// <summary>
        /// Typing only schedules a query carrying the current hint; QueryManager decides when
        /// PerformScheduledQuery runs.
        /// </summary>
        private void OnInputStringChanged(string inputString)
        {
            Queries.ScheduleNextQuery(new ThymeQuery(inputString, UI.CurrentHint));
        }

        private void OnReactionActionRequested(RReply reply, RAction action)
        {
            OnReactionActionRequested(reply, action, forceUIActive: false);
        }

        /// <summary>
        /// Every action is ignored while a search is in progress. Except for Select and
        /// MagnifyText, each action first checks that the reply allows it and otherwise does
        /// nothing.
        /// </summary>
        private void OnReactionActionRequested(RReply reply, RAction action, bool forceUIActive)
        {
            if(Queries.IsSearching)
                return;

            switch(action)
            {
                
            case RAction.Select:
                // A focus reply carries the focus function in its payload; running it also hides
                // the UI unless forceUIActive is set.
                if(reply is RFocusReply)
                {
                    ((RFocusFunction)reply.payload).action.Execute();
                    UI.SetActive(forceUIActive);
                }
                else
                {
                    if(Prefs.ActivateUsagePrioritySystem && reply.regulateWithUsagePriorities)
                    {
                        UsagePriorities.ReactionSelected(reply);
                    }

                    // The scheduled query is recorded in history before the owner's Select runs.
                    Queries.AddQueriesHistory(Queries.ScheduledQuery);

                    // The owner's Select result tells whether the UI should close. When Select is
                    // not valid for the reply, the UI closes unless forceUIActive is set.
                    bool isUIDeactivated = true;
                    if(reply.IsValidAction(RAction.Select))
                    {
                        isUIDeactivated = reply.Owner.Select(reply);
                    }
                    UI.SetActive(forceUIActive || !isUIDeactivated);
                }
                break;

            case RAction.Focus:
                if(!reply.IsValidAction(RAction.Focus))
                    break;

                // Focusing a focus reply steps back in navigation history; focusing any other
                // reply starts a focus query on it and saves history.
                if(reply is RFocusReply)
                {
                    Queries.BackNavigationHistory();
                }
                else
                {
                    SetSearch(new ThymeQuery(reply, saveHistory: true));
                }
                break;

            case RAction.Copy:
                if(!reply.IsValidAction(RAction.Copy))
                    break;

                reply.Owner.Copy(reply);
                break;

            case RAction.Drag:
                if(!reply.IsValidAction(RAction.Drag))
                    break;

                // A drag happens only when the owner returns both drag information and a data
                // object.
                var dragInfo = reply.Owner.Drag(reply);
                if(dragInfo != null && dragInfo.dataObject != null)
                {
                    UI.DoDragDrop(dragInfo.dataObject, dragInfo.effect);
                }
                break;

            case RAction.NavigateLeft:
                if(!reply.IsValidAction(RAction.NavigateLeft))
                    break;

                if(reply is RFocusReply)
                {
                    Queries.BackNavigationHistory();
                }
                else
                {
                    reply.Owner.NavigateLeft(reply);
                }
                break;

            case RAction.NavigateRight:
                if(!reply.IsValidAction(RAction.NavigateRight))
                    break;

                reply.Owner.NavigateRight(reply);
                break;

            // No validity check is made here; the owner's Magnify result is shown as the magnified
            // text.
            case RAction.MagnifyText:
                UI.ShowMagnifiedText(reply.Owner.Magnify(reply));
                break;
            }
        }

        /// <summary>
        /// Runs the selected focus function and hides the UI; ignored while a search is in
        /// progress.
        /// </summary>
        private void OnFocusFunctionSelected(RFocusFunction function)
        {
            if(Queries.IsSearching)
                return;

            function.action.Execute();
            UI.SetActive(false);
        }

        /// <summary>
        /// Does nothing when the UI is already active. From mini mode it first steps back in
        /// navigation history, then shows the UI and runs the scheduled query at once instead of
        /// waiting for the schedule.
        /// </summary>
        public void ActivateThyme()
        {
            if(!UI.IsActive)
            {
                if(UI.State == ThymeApp.UI.ThymeUI.UIState.MiniMode)
                {
                    Queries.BackNavigationHistory();
                }

                UI.SetActive(true);
                PerformScheduledQuery();
            }
        }

        /// <summary>
        /// For text queries, the input box is updated to TextToShow; focus queries leave the box
        /// untouched. Both kinds are scheduled at the end.
        /// </summary>
        public void SetSearch(ThymeQuery query, bool selectAll = false)
        {
            if(query.SaveHistory)
            {
                Queries.RequestHistorySave();
            }
            if(!query.IsAFocusQuery)
            {
                // Set while the text and caret are changed from code and reset afterwards; the
                // query itself is scheduled explicitly at the end.
                UI.IgnoreInputChange = true;
                UI.CurrentInputString = query.TextToShow;

                if(selectAll)
                {
                    UI.SelectAllInInputBox();
                }
                else
                {
                    // A trailing space is added only when no hint is showing and the query does
                    // not ask to avoid it.
                    bool putSpaceAtEnd = false;
                    if(!query.ForceAvoidSpaceAtTheEnd)
                    {
                        putSpaceAtEnd = UI.CurrentHint == null;
                    }
                    // The hint is not completed, so the text set here stays as given.
                    UI.MoveCaretToEnd(autocompleteHint: false, putSpaceAtEnd: putSpaceAtEnd);
                }
                UI.IgnoreInputChange = false;
            }

            Queries.ScheduleNextQuery(query);
        }

        /// <summary>
        /// Compares the fired combination with the main activation hotkey, the magnify hotkey and
        /// the user hotkeys, in that order.
        /// </summary>
        void OnHotkeyFired(KeysCombination combination)
        {
            ThymeHotkey activatedHotkey = null;
            bool cancelActionForTextualInputMissing = false;

            #region // Main activation hotkey
            // Acts as a toggle: it opens the UI when closed. When open, it steps back in history
            // in mini mode and hides the UI otherwise.
            if(combination == Prefs.MainActivationCombination)
            {
                if(UI.IsActive)
                {
                    if(UI.State == ThymeApp.UI.ThymeUI.UIState.MiniMode)
                    {
                        Queries.BackNavigationHistory();
                    }
                    else
                    {
                        UI.SetActive(false);
                    }
                }
                else
                {
                    ActivateThyme();
                }
            }
            #endregion

            #region // Magnify selected text hotkey
            // While renaming, this hotkey does nothing. Otherwise an open magnification is hidden
            // first; an active UI magnifies the current reply; a closed UI magnifies the text
            // selected in another window.
            if(combination == Prefs.MagnifyCombination)
            {
                if(UI.State != ThymeApp.UI.ThymeUI.UIState.Rename)
                {
                    if(UI.MagnificationUI.IsMagnificationActive)
                    {
                        UI.MagnificationUI.CheckAndHideMagnifiedText();
                        return;
                    }
                    if(UI.IsActive)
                    {
                        if(UI.CurrentItemReply != null)
                        {
                            OnReactionActionRequested(UI.CurrentItemReply, RAction.MagnifyText);
                            return;
                        }
                    }
                    else
                    {
                        // Input handling is paused while the hotkey is released and the selection
                        // is read, and resumed afterwards. An empty selection falls through
                        // without showing anything.
                        Input.SetActive(false);
                        Input.WaitForHotkeyLifted(combination, 500);
                        string selectedText = Utils.GetSelectedText();
                        Input.SetActive(true);

                        if(!string.IsNullOrEmpty(selectedText))
                        {
                            UI.ShowMagnifiedText(selectedText);
                            return;
                        }
                    }
                }
            }
            #endregion

            #region // Custom hotkeys
            else
            {
                // This branch is the else of the magnify check, so user hotkeys are searched for
                // every combination except the magnify one, including the main activation
                // combination. The first user hotkey with a matching combination wins.
                foreach(ThymeHotkey hotkey in Prefs.UserHotkeys)
                {
                    if(hotkey.combination == combination)
                    {
                        activatedHotkey = hotkey;
                        break;
                    }
                }

                if(activatedHotkey != null)
                {
                    string actionString = activatedHotkey.actionToExecute.actionText;
                    // [CLIPTEXT] is replaced with the clipboard text, or removed when the
                    // clipboard has none.
                    actionString = actionString.Replace("[CLIPTEXT]", Utils.GetClipboardText() ?? "");

                    // [SELTEXT] needs a non-empty selection; without one, the whole hotkey action
                    // is cancelled instead of running with the placeholder left in.
                    if(actionString.Contains("[SELTEXT]"))
                    {
                        Input.SetActive(false);
                        Input.WaitForHotkeyLifted(activatedHotkey.combination, 500);
                        string selectedText = Utils.GetSelectedText();

                        if(string.IsNullOrEmpty(selectedText))
                        {
                            cancelActionForTextualInputMissing = true;
                        }
                        else
                        {
                            actionString = actionString.Replace("[SELTEXT]", selectedText);
                        }

                        Input.SetActive(true);
                    }

                    if(!cancelActionForTextualInputMissing)
                    {
                        // A silent hotkey runs the query directly, without showing the UI, and
                        // selects the first reply when it allows Select. The UI cursor is reset to
                        // the first item first.
                        if(activatedHotkey.performSilently)
                        {
                            UI.CurrentItemIndex = 0;
                            SmartList<RReply> replies = PerformQuery(new ThymeQuery(actionString));

                            if(replies != null
                                && replies.Count > 0
                                && replies[0].IsValidAction(RAction.Select)
                                )
                            {
                                replies[0].Owner.Select(replies[0]);
                            }
                        }
                        else
                        {
                            UI.SetActive(true);
                            // When the scheduled query already has this text, it is run at once;
                            // SetSearch then schedules the query again.
                            if(Queries.ScheduledQuery.TextToSearch == actionString)
                            {
                                PerformScheduledQuery();
                            }
                            Thyme.Instance.SetSearch(new ThymeQuery(actionString));
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// A logoff or shutdown of the session goes through the normal quit path.
        /// </summary>
        private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            QuitThyme();
        }

        /// <summary>
        /// The Quitting state makes repeated calls return at once, so listeners and reaction Stop
        /// calls run only once.
        /// </summary>
        public void QuitThyme()
        {
            if(AppState == ThymeAppState.Quitting)
                return;

            AppState = ThymeAppState.Quitting;

            ThymeIsQuitting?.Invoke();

            foreach(ReactionBase reaction in Reactions)
            {
                reaction.Stop();
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Three prefs have their own side effect and skip reactivation. Every other property name,
        /// including ones not listed, re-runs UpdateReactionsActivation.
        /// </summary>
        private void OnPrefChanged(string propertyName)
        {
            bool callUpdateReactionActivation = true;

            switch(propertyName)
            {
                default:
                    break;

                case nameof(Prefs.OpenThymeAtStartup):
                    Resources.SetRunOnStartupRegistryKey(Prefs.OpenThymeAtStartup);
                    callUpdateReactionActivation = false;
                    break;

                case nameof(Prefs.CurrentThymeVersion):
                    // Saves prefs whenever the stored version changes; CheckAndUpdate assigns this
                    // property at startup.
                    Saves.SavePref(Prefs);
                    callUpdateReactionActivation = false;
                    break;

                case nameof(Prefs.ShowThymeIconOnSearchBox):
                    UI.UpdateThymeIconVisibility();
                    callUpdateReactionActivation = false;
                    break;
            }

            if(callUpdateReactionActivation)
            {
                UpdateReactionsActivation();
            }
        }

        /// <summary>
        /// A non-premium reaction is active unless it appears in DisabledReactions at all. A
        /// premium reaction needs a license and is then active unless it was disabled by hand. For
        /// example, a licensed premium reaction listed only as automatically disabled because of
        /// premium is active. Without a license, every premium reaction is inactive.
        /// </summary>
        public void UpdateReactionsActivation()
        {
            bool UserIsLicensed = (Licenses.currentLicense != null);

            if(Reactions != null)
            {
                foreach(ReactionBase reaction in Reactions)
                {
                    bool reactionActivationInPrefs=IsReactionEnabledInPrefs(reaction.InternalName);
                    bool reactionIsActive=false;

                    if(!reaction.IsPremiumFeature)
                    {
                        reactionIsActive = reactionActivationInPrefs;
                    }
                    else
                    {
                        if(UserIsLicensed)
                        {
                            reactionIsActive = !IsReactionManuallyDisabledInPrefs(reaction.InternalName);
                        }
                        else
                        {
                            reactionIsActive = false;
                        }
                    }

                    reaction.IsActive = reactionIsActive;
                }
            }
        }

        /// <summary>
        /// True when no DisabledReactions entry has this name, whatever the entry's reason.
        /// </summary>
        public bool IsReactionEnabledInPrefs(string reactionName)
        {
            return (!Prefs.DisabledReactions.Any(s => s.ReactionName == reactionName));
        }

        /// <summary>
        /// Counts only entries not marked as automatically disabled because of premium.
        /// </summary>
        public bool IsReactionManuallyDisabledInPrefs(string reactionName)
        {
            return Prefs.DisabledReactions.Any(s => s.ReactionName == reactionName && !s.isAutomaticallyDisabledBecauseOfPremium);
        }

        /// <summary>
        /// The complement of the previous check: counts only entries that are marked as
        /// automatically disabled because of premium.
        /// </summary>
        public bool IsReactionAutomaticallyDisabledInPrefs(string reactionName)
        {
            return Prefs.DisabledReactions.Any(s => s.ReactionName == reactionName && s.isAutomaticallyDisabledBecauseOfPremium);
        }

        /// <summary>
        /// Show makes the window visible, Activate brings it forward, and the state is set to
        /// Normal to undo a minimized window.
        /// </summary>
        public void OpenControlPanel()
        {
            ControlPanel.Show();
            ControlPanel.Activate();
            ControlPanel.WindowState = WindowState.Normal;
        }

        public void ShowChangeLogWindow()
        {
            var win = new UI.ChangeLogWindow();
            win.Show();
        }

        /// <summary>
        /// Checks for new releases with Squirrel. The UI, Input, Prefs and Saves uses that carry
        /// null checks keep the check usable after a failed Init. The inner catch covers checking
        /// and applying updates; the outer catch covers failures the inner one does not handle,
        /// including creating the update manager. Failure dialogs appear only when the call is not
        /// silent.
        /// </summary>
        public async void CheckAndUpdate(bool silentIfNoVersionFound = false, bool updateWithoutAsking = false)
        {
            using(var logger = new SetupLogLogger(verbose: false) { Level = Splat.LogLevel.Debug })
            {
                // Registers the setup logger with Splat's locator for the duration of this check;
                // the logger is disposed when the using block ends.
                Splat.Locator.CurrentMutable.Register(() => logger, typeof(Splat.ILogger));

                UI.UpdateWindow updateWindow = null;

                try
                {
                    using(var updateManager = new UpdateManager(@"https://updates.example/thyme/"))
                    {
                        try
                        {
                            SemanticVersion currentPackageVersion=updateManager.CurrentlyInstalledVersion();
                            if(currentPackageVersion!= null)
                            {
                                // Stored so the prefs carry the installed version; OnPrefChanged
                                // saves prefs when this property changes.
                                Prefs.CurrentThymeVersion = currentPackageVersion.ToString();
                            }

                            // The count of releases to apply drives the message below. For
                            // example, 1 produces "1 version behind" and 3 produces "3 versions
                            // behind".
                            int numberOfUpdatesAvailable = (await updateManager.CheckForUpdate()).ReleasesToApply.Count;

                            if(numberOfUpdatesAvailable > 0)
                            {
                                bool confirmedOrOverridden = true;

                                if(!updateWithoutAsking)
                                {
                                    Log.Info($"{numberOfUpdatesAvailable} update(s) found.");

                                    string vString = numberOfUpdatesAvailable > 1 ? "versions" : "version";
                                    confirmedOrOverridden = ThymeApp.UI.MessageDialog.Show(new StringBuilder()
                                        .AppendLine($"Thyme is {numberOfUpdatesAvailable} {vString} behind.")
                                        .AppendLine("Would you like to update?").ToString(),
                                        "Thyme update",
                                        ThymeApp.UI.MessageDialogButtons.YesNo,
                                        ThymeApp.UI.MessageDialogImage.Information) == ThymeApp.UI.MessageDialogResult.Yes;
                                }

                                if(confirmedOrOverridden)
                                {
                                    // Hotkeys are paused and a progress window is shown while the
                                    // download runs; both are restored after the try blocks.
                                    Input?.SetActive(false);
                                    updateWindow = new UI.UpdateWindow();
                                    updateWindow.Show();

                                    Log.Info("Downloading updates");
                                    await updateManager.UpdateApp();
                                    Log.Info("Download complete. New version will take effect when App is restarted.");
                                    if(Prefs != null)
                                    {
                                        // Marks the next start to reload data files from the
                                        // install location; Init clears the flag after that start.
                                        Prefs.ResetThymeOnNextStart = true;
                                        Saves?.SavePref(Prefs);
                                    }

                                    if(UI != null)
                                    {
                                        // Restart and quit are queued on the UI dispatcher at
                                        // SystemIdle priority, so pending UI work runs before the
                                        // app shuts down.
                                        UI.Dispatcher.Invoke(delegate
                                        {
                                            UpdateManager.RestartAppWhenExited();
                                            QuitThyme();
                                        },
                                        DispatcherPriority.SystemIdle);
                                    }
                                    else
                                    {
                                        UpdateManager.RestartAppWhenExited();
                                        QuitThyme();
                                    }
                                }
                                else
                                {
                                    Log.Info("update declined by user.");
                                }
                            }
                            else
                            {
                                if(!silentIfNoVersionFound)
                                {
                                    ThymeApp.UI.MessageDialog.Show("Thyme is updated.", "Thyme update", ThymeApp.UI.MessageDialogButtons.OK, ThymeApp.UI.MessageDialogImage.Information);
                                }

                                Log.Info("No updates detected.");
                            }
                            
                        }
                        catch(Exception ex)
                        {
                            Log.Exception(ex, "There was an issue during the update process!");
                            if(!silentIfNoVersionFound)
                            {
                                ThymeApp.UI.MessageDialog.Show("There was an issue during the update process.\nPlease check your internet connection.", "Thyme update", ThymeApp.UI.MessageDialogButtons.OK, ThymeApp.UI.MessageDialogImage.Information);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log.Exception(ex, "Unable to check for updates");
                    if(!silentIfNoVersionFound)
                    {
                        ThymeApp.UI.MessageDialog.Show("There was an issue during the update process.\nPlease check your internet connection.", "Thyme update", ThymeApp.UI.MessageDialogButtons.OK, ThymeApp.UI.MessageDialogImage.Information);
                    }
                }

                // Reached after success, a declined update or either caught failure, so input is
                // re-enabled and any progress window is closed.
                Input?.SetActive(true);
                updateWindow?.Close();
                updateWindow=null;
            }
        }
    }
}
