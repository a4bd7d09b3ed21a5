using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ThymeApp
{
    /// <summary>
    /// A reaction answers typed queries with replies. The constructor runs Init, loads the prefs,
    /// sets the triggers and the icon, then runs Load in the background; replies are given only
    /// once Load has finished.
    /// </summary>
    public abstract class ReactionBase
    {
        public string InternalName { get; protected set; }
        public string DisplayName { get; protected set; }
        public string DisplayDescription { get; protected set; }
        public bool IsPremiumFeature { get; protected set; }
        public bool IsTimeConsuming { get; protected set; }
        public bool IsConstructed { get; private set; }
        public bool IsFullyLoaded { get; private set; }
        public ImageSource ReactionIcon { get; protected set; }
        public RPrefsBase Prefs { get; private set; }
        public List<Task> CurrentAsyncReplyTasks { get; } = new List<Task>();

        public Action LoadAsyncCompleted;
        public Action<bool> ActivationChanged;
        public Action<ReactionBase, SmartList<RReply>> ReplyAsyncCompleted;
        public Action ResettingPrefs;

        protected RTrigger[] triggers = new RTrigger[0];

        private bool _isActive = true;
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    ActivationChanged?.Invoke(value);
                }
            }
        }

        private IRControlPanel _controlPanel;
        /// <summary>
        /// Created on first use, on the UI thread that asks for it.
        /// </summary>
        public IRControlPanel ControlPanel
        {
            get
            {
                if (_controlPanel == null)
                {
                    _controlPanel = CreateControlPanel();
                }
                return _controlPanel;
            }
        }

        protected ReactionBase()
        {
            Init();

            Prefs = CreatePrefs();
            if (Prefs != null)
            {
                Thyme.Saves.LoadPref(Prefs);
                Prefs.PrefChanged += OnPrefChanged;
            }

            UpdateTriggers();
            ReactionIcon = Thyme.Images?.GetLocalImage(InternalName);
            IsConstructed = true;

            Task.Run(() =>
            {
                try
                {
                    Load();
                }
                catch (Exception e)
                {
                    Log.ToFile("Reaction " + InternalName + " failed to load: " + e);
                }
                IsFullyLoaded = true;
                LoadAsyncCompleted?.Invoke();
            });
        }

        #region overridables
        public abstract void Init();

        /// <summary>
        /// Runs on a background thread after construction.
        /// </summary>
        public virtual void Load()
        {
        }

        public abstract void UpdateTriggers();
        protected abstract IRControlPanel CreateControlPanel();
        protected abstract RPrefsBase CreatePrefs();
        public abstract void OnPrefChanged(string propertyName);

        protected virtual void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
        }

        /// <summary>
        /// Runs on a background thread for triggers marked isAsync.
        /// </summary>
        protected virtual void ReplyAsync(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
        }

        /// <summary>
        /// Calls Reply for each synchronous trigger of this priority that the input triggers.
        /// </summary>
        public virtual void Query(string inputString, ref SmartList<RReply> targetList, RPriority priority)
        {
            foreach (RTrigger trigger in GetActiveTriggers(triggers, inputString, priority))
            {
                if (!trigger.isAsync && !targetList.IsFull)
                {
                    Reply(inputString, ref targetList, trigger);
                }
            }
        }

        /// <summary>
        /// Returns true when the launcher may hide.
        /// </summary>
        public virtual bool Select(RReply reply)
        {
            return true;
        }

        public virtual List<RFocusFunction> Focus(RReply reply)
        {
            return null;
        }

        public virtual string Magnify(RReply reply)
        {
            return reply.title;
        }

        public virtual void Copy(RReply reply)
        {
        }

        public virtual RDragInfo Drag(RReply reply)
        {
            return null;
        }

        public virtual void NavigateLeft(RReply reply)
        {
        }

        public virtual void NavigateRight(RReply reply)
        {
        }

        /// <summary>
        /// A null error means the rename worked and reply replaces the row.
        /// </summary>
        public virtual (RReply reply, string error) ConfirmRename(RReply reply, string newName)
        {
            return (null, "This item cannot be renamed.");
        }

        /// <summary>
        /// By default the keywords of this reaction's synchronous triggers, so typing their start
        /// completes them; a hint is queried as it is typed, and an async keyword such as Kill must
        /// not start its work on a single letter.
        /// </summary>
        public virtual List<string> GetHints()
        {
            return triggers
                .Where(t => !t.isAsync && !string.IsNullOrWhiteSpace(t.key) && t.type != RTrigger.KeyType.Any && t.type != RTrigger.KeyType.InputContainsKey && t.type != RTrigger.KeyType.InputStartsWithKey)
                .Select(t => t.key)
                .Distinct()
                .ToList();
        }

        public virtual void Stop()
        {
        }
        #endregion

        /// <summary>
        /// Thyme's entry for one priority pass: synchronous replies go into replies, asynchronous
        /// ones come later through ReplyAsyncCompleted unless a newer query has started meanwhile.
        /// </summary>
        public void QueryReaction(string inputString, ref SmartList<RReply> replies, RPriority priority)
        {
            if (!IsFullyLoaded)
                return;

            Query(inputString, ref replies, priority);

            foreach (RTrigger trigger in GetActiveTriggers(triggers, inputString, priority).Where(t => t.isAsync))
            {
                StartReplyAsync(inputString, trigger, replies.MaxCount);
            }
        }

        public bool AnyTrigger(string inputString, out RTrigger foundTrigger, bool asyncOnly)
        {
            foundTrigger = triggers.FirstOrDefault(t => (!asyncOnly || t.isAsync) && t.IsTriggered(inputString));
            return foundTrigger != null;
        }

        /// <summary>
        /// The launcher's own commands: they cannot be switched off and their hints win.
        /// </summary>
        public static bool IsSpecialReaction(ReactionBase reaction)
        {
            return reaction is ReactionThymeCommands;
        }

        /// <summary>
        /// Brings the prefs back to their defaults.
        /// </summary>
        public void Reset()
        {
            ResettingPrefs?.Invoke();
            if (Prefs != null)
            {
                Thyme.Saves.DeletePrefSaveFile(Prefs);
                Prefs.LoadData(null);
                Thyme.Saves.SavePref(Prefs);
            }
            UpdateTriggers();
        }

        protected void SetTriggers(params RTrigger[] triggers)
        {
            this.triggers = triggers ?? new RTrigger[0];
        }

        /// <summary>
        /// The triggered triggers of this priority. Of one group (0 included) only the highest
        /// priority that is triggered runs, so a lower-priority trigger on the same input does not
        /// answer again in a later pass; a non-zero group also runs only its first trigger.
        /// </summary>
        internal static List<RTrigger> GetActiveTriggers(RTrigger[] triggers, string inputString, RPriority priority)
        {
            List<RTrigger> triggered = triggers.Where(t => t.IsTriggered(inputString)).ToList();
            List<RTrigger> active = new List<RTrigger>();
            foreach (RTrigger trigger in triggered)
            {
                if (trigger.priority != priority)
                    continue;
                if (triggered.Any(o => o.group == trigger.group && o.priority > trigger.priority))
                    continue;
                if (trigger.group != 0 && active.Any(o => o.group == trigger.group))
                    continue;
                active.Add(trigger);
            }
            return active;
        }

        /// <summary>
        /// The async replies get the room this reaction was given at query time, not the whole list.
        /// </summary>
        private void StartReplyAsync(string inputString, RTrigger trigger, int room)
        {
            ulong timestamp = Thyme.Instance.QueriesTimestamp;
            Task task = null;
            task = new Task(() =>
            {
                SmartList<RReply> asyncReplies = new SmartList<RReply>(room);
                try
                {
                    ReplyAsync(inputString, ref asyncReplies, trigger);
                }
                catch (Exception e)
                {
                    Log.ToFile("Reaction " + InternalName + " failed to reply: " + e);
                }
                lock (CurrentAsyncReplyTasks)
                {
                    CurrentAsyncReplyTasks.Remove(task);
                }
                // A newer query, or a focus list, has replaced the one this answers; only the
                // spinner is refreshed.
                if (timestamp == Thyme.Instance.QueriesTimestamp && !(Thyme.Queries.ScheduledQuery?.IsAFocusQuery ?? false))
                {
                    ReplyAsyncCompleted?.Invoke(this, asyncReplies);
                }
                else
                {
                    Thyme.UI?.UpdateLoadingImageVisibility();
                }
            });
            lock (CurrentAsyncReplyTasks)
            {
                CurrentAsyncReplyTasks.Add(task);
            }
            task.Start();
        }
    }
}
