/*
 * Creates a random password when the input starts with "pwgen", optionally followed by a length.
 * Reply clamps a typed length to the range 4 to 2048 and asks Utils.GeneratePassword for a
 * password using the character classes switched on in ReactionPasswordGeneratorPrefs. It adds one
 * reply carrying the password as payload. Selecting that reply either pastes the password or
 * copies it to the clipboard, as PasteAutomatically says. The read-only properties at the top
 * forward to the prefs object, so each read reflects its current values.
 */
namespace ThymeApp {
	public class ReactionPasswordGenerator : ReactionBase {

    public int DefaultPasswordLength {
      get { return ((ReactionPasswordGeneratorPrefs)Prefs).DefaultPasswordLength; }
    }

    public bool UseUpperCase {
      get { return ((ReactionPasswordGeneratorPrefs)Prefs).UseUpperCase; }
    }

    public bool UseNumbers {
      get { return ((ReactionPasswordGeneratorPrefs)Prefs).UseNumbers; }
    }

    public bool UseSymbols {
      get { return ((ReactionPasswordGeneratorPrefs)Prefs).UseSymbols; }
    }

    public bool PasteAutomatically {
      get { return ((ReactionPasswordGeneratorPrefs)Prefs).PasteAutomatically; }
    }

		public override void Init() {
			DisplayName = "Password Generator";
			DisplayDescription = "Generates secure custom passwords on the fly";
			InternalName = "pwgen";
		}

		public override void UpdateTriggers() {
			SetTriggers(new[] {

				new RTrigger("pwgen", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.High)

			});
		}


		protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger) {

			int passLength = DefaultPasswordLength;
			string alternateDisplayString = "";

			var getPassLength = Utils.TrimInitialWord(inputString, activeTrigger.key);

			if (!string.IsNullOrEmpty(getPassLength) && !string.IsNullOrWhiteSpace(getPassLength)) {

				// A failed parse leaves passLength at 0, so text such as "pwgen abc" lands in the
				// invalid branch below and gets the default.
				int.TryParse(getPassLength, out passLength);

				if (passLength == -1 || passLength == 0) {
					passLength = DefaultPasswordLength;
					alternateDisplayString = "Invalid length for password, using default";
				}

				// This check runs after the default substitution, so a default below 4 is raised
				// too. For example, "pwgen 2" gives 4 and "pwgen 5000" gives 2048.
				if (passLength < 4) {
					passLength = 4;
					alternateDisplayString = "Proposed length is too small, using min value of 4";
				}

				if (passLength > 2048) {
					passLength = 2048;
					alternateDisplayString = "Proposed length is too big, using max value of 2048";
				}
			}

			string generatedPwd = GeneratePassword(passLength);

			// When no warning was set, the subtext shows the password itself.
			if(string.IsNullOrEmpty(alternateDisplayString)) {
				alternateDisplayString = generatedPwd;
			}

			// The payload always holds the real password, even when the subtext shows a warning
			// instead.
			targetList.Add(new RReply("Generate Password", alternateDisplayString, ReactionIcon, activeTrigger.priority, generatedPwd, this, RAction.Select));

		}

		public override bool Select(RReply reply) {

      if (PasteAutomatically) {
        Utils.SimulatePaste(reply.payload as string);
      }
      else {
			  Utils.CopyToClipboard(reply.payload as string);
      }

			return true;
		}


		public string GeneratePassword(int passLength) {
			return Utils.GeneratePassword(UseUpperCase, UseNumbers, UseSymbols, passLength);
		}

    protected override IRControlPanel CreateControlPanel() {
      return new ReactionPasswordGeneratorCP(this);
    }

    public override void OnPrefChanged(string propertyName) {
    }

    protected override RPrefsBase CreatePrefs() {
      return new ReactionPasswordGeneratorPrefs();
    }

  }
}
