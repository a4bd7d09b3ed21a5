/*
 * Offers app-level commands (quit, open the control panel, check for updates) as replies to exact
 * phrases. Each trigger stores a ThymeCommandsReactionType value in its group. Reply reads that
 * value back to choose which replies to add, and each reply carries the command it stands for as
 * its payload. Select reads the payload to run the matching Thyme.Instance action.
 */
namespace ThymeApp {
    class ReactionThymeCommands : ReactionBase {

        /// <summary>
        /// The values are cast to int to serve as trigger groups and stored unconverted as reply
        /// payloads, so these two uses must stay in step.
        /// </summary>
        private enum ThymeCommandsReactionType {
            Quit,
            ControlPanel,
            Update,
            Thyme
        }

        public override void Init() {
            DisplayName = "Thyme Commands";
            DisplayDescription = "Execute Thyme-related commands";
            InternalName = "thymeCommands";
        }

        public override void UpdateTriggers() {
            // Several phrases share one group; for example "Settings", "Control panel" and "Tweak"
            // all lead to the ControlPanel reply.
            var ts = new RTrigger[] {
                new RTrigger("Quit", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.Quit),
                new RTrigger("Settings", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.ControlPanel),
                new RTrigger("Control panel", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.ControlPanel),
                new RTrigger("Tweak", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.ControlPanel),
                new RTrigger("Update", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.Update),
                new RTrigger("Check for updates", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.Update),
                new RTrigger("Thyme", RTrigger.KeyType.InputMatchesKey, RPriority.High, (int) ThymeCommandsReactionType.Thyme)
            };
            SetTriggers(ts);
        }

        protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger) {

            var type = (ThymeCommandsReactionType) activeTrigger.group;
            bool matchesThyme = type == ThymeCommandsReactionType.Thyme;

            // The bare word "Thyme" passes every check below and so lists all three commands,
            // while the other phrases each add only their own reply.
            if (type == ThymeCommandsReactionType.Thyme || type == ThymeCommandsReactionType.ControlPanel) {
                targetList.Add(new RReply("Thyme Control Panel", "Explore functionalities and tweak settings.",
                    ReactionIcon, activeTrigger.priority, ThymeCommandsReactionType.ControlPanel, this, RAction.Select));
            }

            if (matchesThyme || type == ThymeCommandsReactionType.Quit) {
                targetList.Add(new RReply("Quit Thyme", "But why on earth would you do it?",
                    Thyme.Images.GetLocalImage("default"), activeTrigger.priority, ThymeCommandsReactionType.Quit, this, RAction.Select));
            }

            if (matchesThyme || type == ThymeCommandsReactionType.Update) {
                targetList.Add(new RReply("Check for updates", "Unlock new features of Thyme.",
                    Thyme.Images.GetLocalImage("default"), activeTrigger.priority, ThymeCommandsReactionType.Update, this, RAction.Select));
            }
        }

        public override bool Select(RReply reply) {
            // Only Quit, ControlPanel and Update are handled; the Thyme value is used only as a
            // trigger group and is never set as a payload, so it needs no case.
            switch ((ThymeCommandsReactionType) reply.payload) {
                case ThymeCommandsReactionType.Quit:
                    Thyme.Instance.QuitThyme();
                    break;
                case ThymeCommandsReactionType.ControlPanel:
                    Thyme.Instance.OpenControlPanel();
                    break;
                case ThymeCommandsReactionType.Update:
                    Thyme.Instance.CheckAndUpdate(false, false);
                    break;
            }

            // True is returned for every payload, including any that match no case.
            return true;
        }

        protected override IRControlPanel CreateControlPanel() {
            return new ReactionThymeCommandsCP();
        }

        public override void OnPrefChanged(string propertyName) {}
        protected override RPrefsBase CreatePrefs() { return null; }
    }
}
