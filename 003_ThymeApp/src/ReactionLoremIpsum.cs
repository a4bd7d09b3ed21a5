/*
 * Produces pseudo-Latin filler text on demand. When the input starts with "Lorem" or "Lipsum",
 * Reply reads an optional number after the keyword and caps it at the preference maximum. It then
 * builds one reply whose payload is the generated text. Selecting that reply copies the text to
 * the clipboard, and focusing it offers paste and copy actions. The word counts come from
 * ReactionLoremIpsumPrefs, which the control panel created here can edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace ThymeApp {

  public class ReactionLoremIpsum : ReactionBase {

    public override void Init() {
      DisplayName = "Lorem Ipsum";
      DisplayDescription = "Generate placeholder text content";
      InternalName = "loremIpsum";
    }

    public override void UpdateTriggers() {
      SetTriggers(new[] {
        new RTrigger("Lorem", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.High)
        , new RTrigger("Lipsum", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.High)
      });
    }

    // Common Lorem ipsum words for generating text
    private static readonly string[] LOREM_WORDS = new[] {
      "lorem", "ipsum", "dolor", "sit", "amet", "consectetur", "adipiscing", 
      "elit", "sed", "do", "eiusmod", "tempor", "incididunt", "ut", "labore", 
      "et", "dolore", "magna", "aliqua", "enim", "ad", "minim", "veniam", 
      "quis", "nostrud", "exercitation", "ullamco", "laboris", "nisi", 
      "aliquip", "ex", "ea", "commodo", "consequat"
    };

    /// <summary>
    /// Example: "Lorem 20" parses 20 and yields twenty words. "Lorem abc" or a bare "Lorem" falls
    /// back to DefaultWordCount (50 by default). "Lorem 5000" is cut to MaxWordCount (1000 by
    /// default).
    /// </summary>
    protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger) {
      string restOfInput = Utils.TrimInitialWord(inputString, activeTrigger.key);
      
      // Get word count from preferences
      var prefs = (ReactionLoremIpsumPrefs)Prefs;
      int wordCount = prefs.DefaultWordCount;
      
      // Parse user input for word count
      if (!string.IsNullOrWhiteSpace(restOfInput) && int.TryParse(restOfInput, out int inputWordCount)) {
        wordCount = inputWordCount;
      }

      // Ensure word count doesn't exceed maximum from preferences
      wordCount = Math.Min(wordCount, prefs.MaxWordCount);

      // Generate lorem ipsum text
      string loremText = GenerateLoremIpsum(wordCount);

      // Create display/reply for user selection
      string displayTitle = $"{wordCount} words | Select to copy to clipboard (Max: {prefs.MaxWordCount} words)";
      
      var reply = new RReply(loremText, displayTitle, ReactionIcon, activeTrigger.priority, loremText, this, RAction.Select);
      targetList.Add(reply);
    }

    /// <summary>
    /// The text always opens with "Lorem ipsum", and each further word is drawn at random from
    /// LOREM_WORDS, so words can repeat. For a count of 2 or less the loop body never runs, and the
    /// result is just the two opening words.
    /// </summary>
    private string GenerateLoremIpsum(int wordCount) {
      var result = new StringBuilder();
      var random = new Random();

      // Start with "Lorem ipsum" 
      result.Append("Lorem ipsum");
      wordCount -= 2; // Account for the two words we just added

      // Add remaining random words
      for (int i = 0; i < wordCount; i++) {
        result.Append(" ");
        result.Append(LOREM_WORDS[random.Next(LOREM_WORDS.Length)]);
      }

      return result.ToString();
    }

    public override bool Select(RReply reply) {
      // The payload is the text Reply generated, so the clipboard gets exactly what the reply
      // showed.
      Utils.CopyToClipboard(reply.payload as string);
      return true;
    }

    public override List<RFocusFunction> Focus(RReply reply) {

      string payload = reply.payload as string;
      List<RFocusFunction> funcs = new List<RFocusFunction>();

      // Both actions are bound to Utils methods by name, with the generated text as their only
      // argument.
      funcs.Add(new RFocusFunction("Paste", new EventDelegate("SimulatePaste", typeof(Utils), new object[] { payload })));
      funcs.Add(new RFocusFunction("Copy to Clipboard", new EventDelegate("CopyToClipboard", typeof(Utils), new object[] { payload })));

      return funcs;
    }

    protected override IRControlPanel CreateControlPanel() {
      return new ReactionLoremIpsumCP(this);
    }

    protected override RPrefsBase CreatePrefs() {
      return new ReactionLoremIpsumPrefs();
    }

    public override void OnPrefChanged(string propertyName) {
    }

  }

}
