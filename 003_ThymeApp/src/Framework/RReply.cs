using System;
using System.Windows;
using System.Windows.Media;

namespace ThymeApp
{
    /// <summary>
    /// One row of results. Equality and the hash are value based (title, subtext and owner), so
    /// replies built again by a later query match the earlier ones.
    /// </summary>
    public class RReply : IComparable<RReply>
    {
        /// <summary>
        /// Without forced actions a reply can only be selected; focus functions are offered where
        /// a reaction forces Focus.
        /// </summary>
        public const RAction DefaultActions = RAction.Select;

        public string title;
        public string subText;
        public RPriority priority;
        public object payload;
        public ReactionBase Owner;
        public bool isCached;
        public bool blocksFallbacks;
        public bool regulateWithUsagePriorities = true;
        public object Tag;
        protected RAction actions;

        /// <summary>
        /// Raised when the icon is set after the reply was built, possibly from a background thread.
        /// </summary>
        public Action<RReply> IconChanged;

        private ImageSource _icon;
        public ImageSource icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                IconChanged?.Invoke(this);
            }
        }

        public RReply(string title, string subText, ImageSource icon, RPriority priority, object payload, ReactionBase owner, RAction forceActions = DefaultActions)
        {
            this.title = title;
            this.subText = subText;
            this._icon = icon;
            this.priority = priority;
            this.payload = payload;
            this.Owner = owner;
            this.actions = forceActions;
        }

        public RReply(string title, string subText, ImageSource icon, RPriority priority, ReactionBase owner, RAction forceActions)
            : this(title, subText, icon, priority, null, owner, forceActions)
        {
        }

        /// <summary>
        /// Function and Custom replies carry their own Select and Focus.
        /// </summary>
        public virtual bool IsValidAction(RAction action)
        {
            if ((actions & (RAction.Function | RAction.Custom)) != 0 && (action == RAction.Select || action == RAction.Focus))
            {
                return true;
            }
            return action != RAction.None && (actions & action) == action;
        }

        /// <summary>
        /// Higher priority sorts first.
        /// </summary>
        public int CompareTo(RReply other)
        {
            return (int)other.priority - (int)priority;
        }

        public override bool Equals(object obj)
        {
            RReply other = obj as RReply;
            return other != null
                && string.Equals(title, other.title)
                && string.Equals(subText, other.subText)
                && (object)Owner == (object)other.Owner;
        }

        /// <summary>
        /// Never 0: the UI reads a hash of 0 as "no cursor request".
        /// </summary>
        public override int GetHashCode()
        {
            int hash = HashCode.Combine(title ?? "", subText ?? "", Owner?.GetType().FullName ?? "");
            return hash == 0 ? 1 : hash;
        }
    }

    /// <summary>
    /// A focus function shown as a reply; its payload is the function.
    /// </summary>
    public class RFocusReply : RReply
    {
        public RFocusReply(RFocusFunction function, ReactionBase owner)
            : base(function.name, null, owner?.ReactionIcon, RPriority.Normal, function, owner, RAction.Select | RAction.Focus | RAction.NavigateLeft)
        {
            regulateWithUsagePriorities = false;
        }
    }

    public class RFocusFunction
    {
        public string name;
        public EventDelegate action;

        public RFocusFunction(string name, EventDelegate action)
        {
            this.name = name;
            this.action = action;
        }
    }

    /// <summary>
    /// What a reply gives to a drag; a null dataObject means no drag.
    /// </summary>
    public class RDragInfo
    {
        public DataObject dataObject;
        public DragDropEffects effect;

        public RDragInfo(DataObject dataObject, DragDropEffects effect)
        {
            this.dataObject = dataObject;
            this.effect = effect;
        }
    }
}
