using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Newtonsoft.Json.Linq;

namespace ThymeApp
{
    /// <summary>
    /// Google sign-in shared by the contacts reaction and Google Drive, and the contacts download
    /// from the People API.
    /// </summary>
    public static class GoogleUtils
    {
        // The app's OAuth client is a setting, not part of the code: it is read from the
        // environment variables THYME_GOOGLE_CLIENT_ID and THYME_GOOGLE_CLIENT_SECRET.
        public static string clientId => Environment.GetEnvironmentVariable("THYME_GOOGLE_CLIENT_ID");
        public static string clientSecret => Environment.GetEnvironmentVariable("THYME_GOOGLE_CLIENT_SECRET");

        /// <summary>
        /// Root of the token stores: Drive keeps its tokens in GooglePath\Drive, the contacts in
        /// GooglePath\Contacts.
        /// </summary>
        public static string GooglePath => Path.Combine(Globals.DefaultDataPath, "Google");
        private static string ContactsPath => Path.Combine(GooglePath, "Contacts");

        private const string ContactsScope = "https://www.googleapis.com/auth/contacts.readonly";
        private const string ConnectionsUrl = "https://people.googleapis.com/v1/people/me/connections?personFields=names,emailAddresses,phoneNumbers&pageSize=1000";
        private const string RevokeUrl = "https://oauth2.googleapis.com/revoke";
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Deletes the contacts' token store (Drive's is left alone).
        /// </summary>
        public static void CleanGoogleFolder()
        {
            try
            {
                if (Directory.Exists(ContactsPath))
                    Directory.Delete(ContactsPath, true);
            }
            catch (Exception e)
            {
                Log.Exception(e, "Could not clean the Google contacts folder");
            }
        }

        /// <summary>
        /// Signs in as account (its stored token, or the browser the first time) and downloads all
        /// its contacts; success or failure is reported on the UI thread.
        /// </summary>
        public static void RequestAuthAndRetrieveContacts(string account, Action<List<Contact>, string> onSuccess, Action<string> onFailure)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                        throw new InvalidOperationException("No Google OAuth client is set (THYME_GOOGLE_CLIENT_ID, THYME_GOOGLE_CLIENT_SECRET).");
                    UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                        new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
                        new[] { ContactsScope }, account, CancellationToken.None, new FileDataStore(ContactsPath, true));
                    string accessToken = await credential.GetAccessTokenForRequestAsync();
                    List<Contact> contacts = await DownloadContacts(accessToken);
                    OnUIThread(() => onSuccess(contacts, account));
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Could not retrieve the contacts of " + account);
                    OnUIThread(() => onFailure(e.Message));
                }
            });
        }

        private static async Task<List<Contact>> DownloadContacts(string accessToken)
        {
            List<Contact> contacts = new List<Contact>();
            string pageToken = null;
            do
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ConnectionsUrl + (pageToken == null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken)));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (HttpResponseMessage response = await http.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    JObject page = JObject.Parse(await response.Content.ReadAsStringAsync());
                    contacts.AddRange(ParseConnections(page));
                    pageToken = (string)page["nextPageToken"];
                }
            }
            while (!string.IsNullOrEmpty(pageToken));
            return contacts;
        }

        /// <summary>
        /// The people of one page of connections; one without a name is named by its first address.
        /// </summary>
        public static List<Contact> ParseConnections(JObject page)
        {
            List<Contact> contacts = new List<Contact>();
            if (page["connections"] is JArray people)
            {
                foreach (JToken person in people)
                {
                    List<string> emails = Values(person["emailAddresses"]);
                    List<string> phones = Values(person["phoneNumbers"]);
                    string name = (string)person["names"]?.FirstOrDefault()?["displayName"] ?? emails.FirstOrDefault() ?? phones.FirstOrDefault();
                    if (name != null)
                        contacts.Add(new Contact { name = name, emails = emails, phones = phones });
                }
            }
            return contacts;
        }

        private static List<string> Values(JToken list)
        {
            return list is JArray items ? items.Select(i => (string)i["value"]).Where(v => !string.IsNullOrEmpty(v)).ToList() : new List<string>();
        }

        /// <summary>
        /// The account's token file is read and deleted before this returns, so a folder clean
        /// right after cannot race it; the token is then revoked at Google and the outcome
        /// reported on the UI thread.
        /// </summary>
        public static void RevokeCredential(string account, Action<string> onSuccess, Action<string> onFailure)
        {
            TokenResponse token;
            try
            {
                // FileDataStore does its file work before returning the task.
                FileDataStore store = new FileDataStore(ContactsPath, true);
                token = store.GetAsync<TokenResponse>(account).GetAwaiter().GetResult();
                store.DeleteAsync<TokenResponse>(account).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Could not remove the Google token of " + account);
                onFailure(e.Message);
                return;
            }
            if (token == null)
            {
                onSuccess(account);
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    var content = new FormUrlEncodedContent(new Dictionary<string, string> { { "token", token.RefreshToken ?? token.AccessToken } });
                    using (HttpResponseMessage response = await http.PostAsync(RevokeUrl, content))
                    {
                        // 400 means the token is no longer valid: nothing is left to revoke.
                        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.BadRequest)
                            throw new HttpRequestException("Revoking the Google token failed: " + response.StatusCode);
                    }
                    OnUIThread(() => onSuccess(account));
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Could not revoke the Google token of " + account);
                    OnUIThread(() => onFailure(e.Message));
                }
            });
        }

        private static void OnUIThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                action();
            else
                dispatcher.Invoke(action);
        }
    }
}
