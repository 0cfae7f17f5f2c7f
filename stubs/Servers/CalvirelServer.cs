// Stands in for the Calvirel account server: client and user tokens, child registration options, name suggestions, registration, car sync.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public partial class Server
    {
        public const string CalvirelClientId = "hwclient";
        public const string CalvirelClientSecret = "hwclientsecret";

        static readonly string[] NamePrefixes = { "Turbo", "Nitro", "Blazing", "Mega", "Super", "Rapid" };
        static readonly string[] NameMains = { "Racer", "Driver", "Wheels", "Speedster", "Champ", "Drifter" };
        static readonly string[] SecretQuestions = { "What is the name of your first pet?", "What is your favourite car?", "In which city were you born?" };

        class Account
        {
            public string UserName;
            public string Password;
            public long ConsumerId;
            public HashSet<string> Cars = new HashSet<string>();
        }

        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> client_tokens = new HashSet<string>();

        // answers as the client parses them: an absent errorCode is success
        JObject Calvirel(string route, string authorization, JObject body)
        {
            bool client_ok = (string)body["clientId"] == CalvirelClientId && (string)body["clientSecret"] == CalvirelClientSecret;
            switch (route)
            {
                case "token/clienttoken":
                    if (!client_ok)
                    {
                        return CalvirelError("E00101", "Invalid client");
                    }
                    string token = Guid.NewGuid().ToString("N");
                    client_tokens.Add(token);
                    return new JObject { ["token"] = token };
                case "token/usertoken":
                    Account account;
                    if (!client_ok)
                    {
                        return CalvirelError("E00101", "Invalid client");
                    }
                    if (!accounts.TryGetValue((string)body["userName"] ?? "", out account) || account.Password != (string)body["password"])
                    {
                        return CalvirelError("E00202", "Invalid username and password");
                    }
                    return new JObject { ["userName"] = account.UserName, ["consumerId"] = account.ConsumerId, ["isValidJanrainUser"] = false };
            }

            if (authorization == null || !client_tokens.Contains(authorization.Replace("Bearer ", "")))
            {
                return CalvirelError("E00401", "Invalid token");
            }
            switch (route)
            {
                case "registration/registerchildmodel":
                    return new JObject
                    {
                        ["secretQuestionList"] = new JArray(SecretQuestions.Select((q, i) => new JObject { ["secretQuestionId"] = i + 1, ["secretQuestion"] = q, ["isActive"] = true })),
                        ["prefixList"] = new JArray(NamePrefixes),
                        ["mainList"] = new JArray(NameMains),
                    };
                case "registration/randomusernames":
                    int shown = (int?)body["DisplaySuggestionCount"] ?? 4;
                    IEnumerable<string> free = ((string)body["SuggestionList"] ?? "").Split(',').Where(n => n != "" && !accounts.ContainsKey(n));
                    return new JObject
                    {
                        ["userNameList"] = new JArray(free.Take(shown)),
                        ["isAvailable"] = !accounts.ContainsKey((string)body["UserName"] ?? ""),
                    };
                case "registration/registerchildren":
                    string name = (string)body["UserName"];
                    if (string.IsNullOrEmpty(name) || accounts.ContainsKey(name))
                    {
                        return CalvirelError("E00205", "User name already taken");
                    }
                    var created = new Account { UserName = name, Password = (string)body["Password"], ConsumerId = 100001 + accounts.Count };
                    accounts[name] = created;
                    return new JObject { ["userName"] = name, ["userToken"] = new JObject { ["consumerId"] = created.ConsumerId } };
                case "collection/synccars":
                    Account owner;
                    if (!accounts.TryGetValue((string)body["userName"] ?? "", out owner))
                    {
                        return CalvirelError("E00202", "Unknown user");
                    }
                    owner.Cars.UnionWith(((JArray)body["carIdList"] ?? new JArray()).Select(c => (string)c));
                    return new JObject { ["carIdList"] = new JArray(owner.Cars) };
            }
            return CalvirelError("E00404", "Unknown route");
        }

        static JObject CalvirelError(string code, string message)
        {
            return new JObject { ["errorCode"] = code, ["errorMessage"] = message };
        }
    }
}
