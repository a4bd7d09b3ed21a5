/*
 * Answers inputs starting with "Define" or "Spell" by sending the rest of the text to Wikipedia's
 * opensearch API. Each match becomes a reply whose payload is the article URL. Selecting a reply
 * opens that URL. Focusing a reply offers copy, paste and open actions built from its title and
 * description. Network or parse errors are logged and produce no replies, and the reaction keeps
 * no preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ThymeApp
{
    class ReactionThesaurus : ReactionBase
    {
        #region Main Functions
        public override void Init()
        {
            DisplayName = "Thesaurus";
            DisplayDescription = "Search quick definition of words on Wikipedia.";
            InternalName = "thesaurus";
            // Marked slow because every reply needs a web request.
            IsTimeConsuming = true;
        }

        public override void UpdateTriggers()
        {
            // Either keyword fires the reaction only when the input begins with it, at Override
            // priority.
            SetTriggers(new RTrigger("Define", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Override, 0, true),
                new RTrigger("Spell", RTrigger.KeyType.InputStartsWithKeyWord, RPriority.Override, 0, true));
        }

        protected override void ReplyAsync(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger)
        {
            // Drops the matched keyword so only the search terms are sent.
            string userText = Utils.TrimInitialWord(inputString, activeTrigger.key);
            // Blank search text or no connection adds no replies.
            if (!string.IsNullOrWhiteSpace(userText) && Utils.IsInternetAvailable())
            {
                Newtonsoft.Json.Linq.JArray test;
                try
                {
                    // Escaping keeps spaces and symbols valid in the query, e.g. "ice cream"
                    // becomes "ice%20cream".
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(@"https://en.wikipedia.org/w/api.php?action=opensearch&search=" + Uri.EscapeDataString(userText) + "&format=json");
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        using (var sr = new StreamReader(resp.GetResponseStream()))
                        {
                            test = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(sr.ReadToEnd());
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.Exception(e, "Error in thesaurus search");
                    // Leaving here on any failure means test is only read after a successful
                    // parse.
                    return;
                }
                // Opensearch returns four parallel arrays after the query echo: titles,
                // descriptions and URLs, all read with the same index i.
                if (test.Count >= 4) //title, results, desc, url
                {
                    var results = (Newtonsoft.Json.Linq.JArray)test[1];
                    var descriptions = (Newtonsoft.Json.Linq.JArray)test[2];
                    var urls = (Newtonsoft.Json.Linq.JArray)test[3];
                    // Stops early once the target list reports it is full, so extra results are
                    // dropped.
                    for (int i = 0; i < results.Count && !targetList.IsFull; i++)
                    {
                        string title = results[i].Value<string>();
                        string description = descriptions[i].Value<string>();
                        string url = urls[i].Value<string>();

                        // The URL rides along as payload; Select and Focus read it back as a
                        // string.
                        RReply reply = new RReply(title, description, ReactionIcon, RPriority.Override, url, this, RAction.Function);
                        targetList.Add(reply);
                    }
                }
            }
        }

        public override bool Select(RReply reply)
        {
            OpenLink(reply.payload as string);
            // Returning true reports the selection as handled once the link is launched.
            return true;
        }

        public override System.Collections.Generic.List<RFocusFunction> Focus(RReply reply)
        {
            // Title and description joined by a newline form the text that is copied or pasted.
            string content = reply.title + "\n" + reply.subText;
            List<RFocusFunction> focusItems = new List<RFocusFunction>();
            focusItems.Add(new RFocusFunction("Copy definition", new EventDelegate(nameof(Utils.CopyToClipboard), typeof(Utils), content)));
            focusItems.Add(new RFocusFunction("Paste", new EventDelegate(nameof(Utils.SimulatePaste), typeof(Utils), content)));
            // OpenLink is bound by name through nameof, so renaming it keeps the binding valid.
            focusItems.Add(new RFocusFunction("Open on Wikipedia", new EventDelegate(this, nameof(OpenLink), reply.payload as string)));
            return focusItems;
        }

        public override string Magnify(RReply reply)
        {
            return reply.title + "\n" + reply.subText;
        }
        #endregion

        #region Others
        public void OpenLink(string url)
        {
            Utils.StartProcess(url);
        }
        #endregion

        #region Control Panel
        protected override IRControlPanel CreateControlPanel()
        {
            return new ReactionThesaurusCP();
        }

        public override void OnPrefChanged(string propertyName)
        {
        }

        protected override RPrefsBase CreatePrefs()
        {
            // Null means this reaction has no preferences object.
            return null;
        }
        #endregion
    }
}
