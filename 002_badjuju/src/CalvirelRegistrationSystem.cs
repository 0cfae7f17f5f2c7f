/*
 * Registers, logs in and logs out users against a remote account service from a Unity scene, with
 * every call reaching the network through one coroutine-driven JSON POST path. Public static
 * methods build a Hashtable body, pass it to Request, and decode the returned Hashtable in a
 * callback. RequestCR turns any returned error code into an Errors value. A lazily created
 * singleton component holds the config values, the client token and the logged-in user, and copies
 * of the user name and consumer id are written to PlayerPrefs. Only one request may be in flight
 * at a time, so callers check IsBusy or chain requests from inside callbacks, as
 * GetRegistrationOptions does after fetching the client token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using eltero;

/// <summary>
/// Used only through its static members; the component instance is created on demand by Instance
/// and is never meant to be added by hand.
/// </summary>
public class CalvirelRegistrationSystem : MonoBehaviour
{
    #region Const

    /// <summary>
    /// Every callback reports one of these; the network and decode values come from this class, and
    /// the rest come from flags or error codes in the server reply.
    /// </summary>
    public enum Errors
    {
        Success,
        /// <summary>
        /// Alias with the same underlying value as Success, so comparisons against either name
        /// behave the same.
        /// </summary>
        NoError = Success,

        // Errors returned from this class
        Busy,
        Unknown,
        BadToken,
        NetworkError,
        DecodeError,

        // Janrain errors we want to not ignore
        JanrainUser,

        // Calvirel Errors that we care about
        CalvirelError,
        InvalidUsernameAndPassword,
        InvalidUserAndResetPasswordFound,
        UseMattelsRegisteredUsername,
        UsernameTaken,
    }

    /// <summary>
    /// Everything Register needs; the user name is carried as three indices into
    /// RegistrationOptions lists rather than as text.
    /// </summary>
    public struct RegistrationInfo
    {
        public string JanrainUserName;
        public UserNameSelection UserNameSelection;
        public DateTime DateOfBirth;
        public string Password;
        public long SecretQuestionId;
        public string SecretAnswer;
    }

    /// <summary>
    /// Each field is an index into the matching UserNameFieldNOptions array, not a literal value.
    /// </summary>
    public struct UserNameSelection
    {
        public int Field1;
        public int Field2;
        public int Field3;
    }

    /// <summary>
    /// Filled by GetRegistrationOptions; the third list is generated locally rather than taken from
    /// the reply.
    /// </summary>
    public struct RegistrationOptions
    {
        public string[] UserNameField1Options;
        public string[] UserNameField2Options;
        public string[] UserNameField3Options;
        public Dictionary<long, string> SecretQuestions;
    }

    /// <summary>
    /// Resolves a UserNameSelection into its strings and the combined user name that is sent to the
    /// server.
    /// </summary>
    private struct UserNameInfo
    {
        public string Field1;
        public string Field2;
        public string Field3;
        public string UserName;

        /// <summary>
        /// Each index must lie inside its options array or an IndexOutOfRangeException is thrown;
        /// callers pass indices chosen from these same arrays.
        /// </summary>
        public UserNameInfo(UserNameSelection selection, RegistrationOptions options)
        {
            this.Field1 = options.UserNameField1Options[selection.Field1];
            this.Field2 = options.UserNameField2Options[selection.Field2];
            this.Field3 = options.UserNameField3Options[selection.Field3];
            // Plain concatenation with no separator, so options "Blue", "Fox" and "42" give
            // "BlueFox42".
            this.UserName = (this.Field1 + this.Field2 + this.Field3);
        }
    }

    private enum HttpMethods
    {
        GET,
        POST,
    }

    #endregion

    #region Static

    /// <summary>
    /// True only while RequestCR is waiting on the HTTP send; any new request started in that
    /// window fails at once with Errors.Busy.
    /// </summary>
    public static bool IsBusy
    {
        get { return Instance.isBusy; }
    }

    public static string UserName
    {
        get { return Instance.userName; }
    }

    public static string ConsumerId
    {
        get { return Instance.consumerId; }
    }

    /// <summary>
    /// Empty after Logout or on a fresh install, because Setup loads the stored name from
    /// PlayerPrefs and an absent key reads back as empty.
    /// </summary>
    public static bool UserHasLoggedIn
    {
        get { return (!string.IsNullOrEmpty(Instance.userName)); }
    }

    /// <summary>
    /// Sets the name locally without any server call, and persists it with whatever consumer id is
    /// already held.
    /// </summary>
    public static void ForceSetUserName(string username)
    {
        Instance.userName = username;
        PlayerPrefs.SetString(USER_NAME_KEY, Instance.userName);
        PlayerPrefs.SetString(CONSUMER_ID_KEY, Instance.consumerId.ToString());
        PlayerPrefs.Save();
    }

    /// <summary>
    /// When noJanrainUsers is true, a reply flagged isValidJanrainUser is rejected with
    /// Errors.JanrainUser and nothing is stored.
    /// </summary>
    public static void Login(string username, string password, bool noJanrainUsers, Action<Errors> response)
    {
        Hashtable body = new Hashtable
        {
            { "clientId", Instance.clientId },
            { "clientSecret", Instance.clientSecret },
            { "userName", username },
            { "password", password },
        };
        Request(HttpMethods.POST, "token/usertoken", body, null, (error, result) =>
        {
            if (error == Errors.Success)
            {
                // Successful response message
                try {
                    // A missing flag counts as false; a present flag that is not a bool throws and
                    // ends in DecodeError.
                    bool isJanrainUser = result.ContainsKey("isValidJanrainUser") && (bool)result["isValidJanrainUser"];
                    if (isJanrainUser && noJanrainUsers)
                    {
                        // The user name is valid, but a janrain login. Not useful
                        response(Errors.JanrainUser);
                    }
                    else
                    {
                        // Valid username and password. Record user info
                        Instance.userName = (string)result["userName"];
                        // The JSON number is unboxed as double and truncated to long before
                        // formatting, so 12345.0 is stored as "12345".
                        Instance.consumerId = ((long)(double)result["consumerId"]).ToString();
                        PlayerPrefs.SetString(USER_NAME_KEY, Instance.userName);
                        PlayerPrefs.SetString(CONSUMER_ID_KEY, Instance.consumerId);
                        PlayerPrefs.Save();

                        // Success
                        response(Errors.Success);
                    }
                } catch (Exception e) {
                    Debug.LogWarning("MRS login result error: " + e.ToString());
                    response(Errors.DecodeError);
                }
            }
            else
            {
                // Not good
                response(error);
            }
        });
    }

    /// <summary>
    /// Clears the in-memory fields and the stored keys, so UserHasLoggedIn becomes false and the
    /// next Setup also starts logged out.
    /// </summary>
    public static void Logout()
    {
        // Local, stop storing it. No API calls.
        Instance.userName = string.Empty;
        Instance.consumerId = string.Empty;
        PlayerPrefs.DeleteKey(USER_NAME_KEY);
        PlayerPrefs.DeleteKey(CONSUMER_ID_KEY);
        PlayerPrefs.Save();
    }

    // Response on failure will have success=false, and a null array for the possible names
    public static void UsernameAvailability(UserNameSelection userNameSelection, RegistrationOptions options, int numSuggestions, Action<Errors, bool, UserNameSelection[]> response)
    {
        // Built first so a bad index throws before any random candidates are generated.
        UserNameInfo requestedUserInfo = new UserNameInfo(userNameSelection, options);

        // Build a list of suggestions
        StringBuilder sbSuggestions = new StringBuilder();
        Dictionary<string, UserNameSelection> suggestionsMap = new Dictionary<string, UserNameSelection>();
        // Although named first, this flag is false until one name has been appended, so commas go
        // only between names.
        bool first = false;
        // At least 10 candidates are generated even when fewer suggestions are asked for, giving
        // the server more names to pick from. Each keeps the caller's first two fields and varies
        // only the number.
        foreach (UserNameSelection selection in RandomUserNameSelections(userNameSelection, options, Mathf.Max(10, numSuggestions)))
        {
            if (first)
            {
                sbSuggestions.Append(',');
            } else {
                first = true;
            }

            UserNameInfo info = new UserNameInfo(selection, options);
            string userName = info.UserName;
            sbSuggestions.Append(userName);
            // Lets names returned by the server be mapped back to index selections; the numbers
            // from RandomNumbers are distinct, so each key is added once.
            suggestionsMap.Add(userName, selection);
        }

        Hashtable body = new Hashtable
        {
            { "SuggestionList", sbSuggestions.ToString() },
            { "UserName", requestedUserInfo.UserName },
            { "DisplaySuggestionCount", numSuggestions },
        };
        // The server receives the requested name, the comma-joined candidate list and the display
        // count, and replies with availability plus a chosen subset of names.
        Request(HttpMethods.POST, "registration/randomusernames", body, null, (error, result) =>
        {
            if (error == Errors.Success)
            {
                // Successful response message
                try {
                    List<UserNameSelection> list = new List<UserNameSelection>();
                    foreach (string userName in ArrayListToStringArray((ArrayList)result["userNameList"]))
                    {
                        // A returned name that was not among the candidates throws
                        // KeyNotFoundException, which the catch turns into DecodeError.
                        list.Add(suggestionsMap[userName]);
                    }

                    response(Errors.Success, (bool)result["isAvailable"], list.ToArray());
                } catch (Exception e) {
                    Debug.LogWarning("MRS randomusernames result error: " + e.ToString());
                    response(Errors.DecodeError, false, null);
                }
            }
            else
            {
                // Not good
                response(error, false, null);
            }
        });
    }

    /// <summary>
    /// Needs the same options object that produced info.UserNameSelection, since the indices are
    /// resolved against it here.
    /// </summary>
    public static void Register(RegistrationInfo info, RegistrationOptions options, Action<Errors> response)
    {
        UserNameInfo userInfo = new UserNameInfo(info.UserNameSelection, options);

        // DateOfBirth is formatted with literal T and Z, so 5 March 2010 at midnight becomes
        // "2010-03-05T00:00:00.000Z". A null JanrainUserName is sent as an empty string.
        Hashtable body = new Hashtable
        {
            { "JanrainUsername", string.IsNullOrEmpty(info.JanrainUserName) ? string.Empty : info.JanrainUserName },
            { "ClientId", Instance.clientId },
            { "ClientSecret", Instance.clientSecret },
            { "UserName", userInfo.UserName },
            { "UserNameField1", userInfo.Field1 },
            { "UserNameField2", userInfo.Field2 },
            { "UserNameField3", userInfo.Field3 },
            { "Password", info.Password },
            { "SecretQuestionId", info.SecretQuestionId },
            { "SecretAnswer", info.SecretAnswer },
            { "DateOfBirth", info.DateOfBirth.ToString("yyyy-MM-ddTHH:mm:ss.000Z") },
            { "IsActive", true },

            { "Device", DeviceType },
            { "Locale", Locale },
            { "SourceId", Instance.sourceId },
            { "BrandName", Instance.brandName },
        };
        // The Janrain server has the wrong case, and will always fail if we sent it
        if (!string.IsNullOrEmpty(info.JanrainUserName))
        {
            body["JanrainUsername"] = info.JanrainUserName;
        }
        // On success the server's user name, which may differ from the one sent, becomes the
        // logged-in user and is persisted just as in Login.
        Request(HttpMethods.POST, "registration/registerchildren", body, null, (error, result) =>
        {
            if (error == Errors.Success)
            {
                // Successful response message
                try {
                    Instance.userName = (string)result["userName"];

                    Hashtable userToken = (Hashtable)result["userToken"];
                    // Unlike the login reply, the consumer id here sits inside a nested userToken
                    // object.
                    Instance.consumerId = ((long)(double)userToken["consumerId"]).ToString();

                    PlayerPrefs.SetString(USER_NAME_KEY, Instance.userName);
                    PlayerPrefs.SetString(CONSUMER_ID_KEY, Instance.consumerId);
                    PlayerPrefs.Save();

                    response(Errors.Success);
                } catch (Exception e) {
                    Debug.LogWarning("MRS registration result error: " + e.ToString());
                    response(Errors.DecodeError);
                }
            }
            else
            {
                // Not good
                response(error);
            }
        });
    }

    /// <summary>
    /// Two requests run in order: the client token is fetched first and stored for the
    /// Authorization header, then the options request is sent from inside the token callback.
    /// </summary>
    public static void GetRegistrationOptions(Action<Errors, RegistrationOptions> response)
    {
        // Chaining from the callback works because RequestCR clears isBusy before invoking it.
        UpdateClientToken((tokenError) =>
        {
            if (tokenError == Errors.Success)
            {
                Hashtable body = new Hashtable
                {
                    { "brandName", Instance.brandName },
                    { "locale", Locale },
                    { "moduleName", "ChildRegistration" },
                };
                Request(HttpMethods.POST, "registration/registerchildmodel", body, null, (error, result) =>
                {
                    if (error == Errors.Success)
                    {
                        // Successful response message
                        try {
                            Dictionary<long, string> secretQuestions = new Dictionary<long, string>();
                            // Inactive questions are skipped, and if an id appears twice the first
                            // active entry is the one kept.
                            foreach(Hashtable entry in ((ArrayList)result["secretQuestionList"]))
                            {
                                if ((bool)entry["isActive"])
                                {
                                    long id = (long)(double)entry["secretQuestionId"];
                                    string dispText = (string)entry["secretQuestion"];
                                    if (!secretQuestions.ContainsKey(id))
                                    {
                                        secretQuestions.Add(id, dispText);
                                    }
                                }
                            }

                            // Field 3 options are the locally built "1" to "999" list, so a Field3
                            // index of 41 means "42".
                            response(Errors.Success, new RegistrationOptions()
                                {
                                    UserNameField1Options = ArrayListToStringArray((ArrayList)result["prefixList"]),
                                    UserNameField2Options = ArrayListToStringArray((ArrayList)result["mainList"]),
                                    UserNameField3Options = LoginNumbers,	// Why does this come as a string?
                                    SecretQuestions = secretQuestions,
                                }
                            );
                        } catch (Exception e) {
                            Debug.LogWarning("MRS registerchildmodel result error: " + e.ToString());
                            // On any failure the options are default, with null arrays and a null
                            // dictionary, so callers must check the error before using them.
                            response(Errors.DecodeError, default(RegistrationOptions));
                        }
                    }
                    else
                    {
                        // Not good
                        response(error, default(RegistrationOptions));
                    }
                });
            }
            else
            {
                response(tokenError, default(RegistrationOptions));
            }
        });
    }

    #endregion

    #region Data

    /// <summary>
    /// PlayerPrefs keys shared by Setup, Login, Register, ForceSetUserName and Logout.
    /// </summary>
    private const string USER_NAME_KEY = "calvirel.mrs.username";
    private const string CONSUMER_ID_KEY = "calvirel.mrs.consumerId";

    /// <summary>
    /// Set and cleared only in RequestCR around the HTTP send.
    /// </summary>
    private bool isBusy;
    private string baseUrl;
    private string clientId;
    private string clientSecret;
    private string brandName;
    private string sourceId;
    /// <summary>
    /// Empty until UpdateClientToken succeeds; it is kept in memory only, never persisted.
    /// </summary>
    private string clientToken;

    /// <summary>
    /// Start as empty strings, so the name and id properties never return null before Setup
    /// overwrites them.
    /// </summary>
    private string userName = string.Empty;
    private string consumerId = string.Empty;

    #endregion

    #region Singleton === no creation in the .ctor

    private static CalvirelRegistrationSystem _instance;
    /// <summary>
    /// Lazily creates a GameObject carrying this component and runs Setup once. Unity's overloaded
    /// null check also makes a destroyed instance count as null, so it would be rebuilt.
    /// </summary>
    private static CalvirelRegistrationSystem Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("Calvirel Registration System", typeof(CalvirelRegistrationSystem));
                _instance = go.GetComponent<CalvirelRegistrationSystem>();
                _instance.Setup();
            }
            return _instance;
        }
    }

    #endregion

    #region Requests === GET, POST === Coroutine, etc

    /// <summary>
    /// Coroutines need a live MonoBehaviour, so every request runs on the singleton's coroutine.
    /// </summary>
    private static void Request(HttpMethods method, string route, Hashtable body, Dictionary<string, string> parameters, Action<Errors, Hashtable> response)
    {
        Instance.StartCoroutine(Instance.RequestCR(method, route, body, parameters, response));
    }

    /// <summary>
    /// Reads the url, client id, client secret, brand and source values from the account
    /// sub-config, then restores the stored login.
    /// </summary>
    private void Setup()
    {
        eltero.Config calvirelConfig = eltero.Config.GetRootConfig("calvirel").GetSubConfig("account");
        this.baseUrl = calvirelConfig.GetString("url");
        this.clientId = calvirelConfig.GetString("clientId");
        this.clientSecret = calvirelConfig.GetString("clientSecret");
        this.brandName = calvirelConfig.GetString("brandName");
        this.sourceId = calvirelConfig.GetString("sourceId");

        // Set up local data
        userName = PlayerPrefs.GetString(USER_NAME_KEY);
        consumerId = PlayerPrefs.GetString(CONSUMER_ID_KEY);
    }

    /// <summary>
    /// Stores the token on the instance for the Authorization header; it does not itself call back
    /// into any other request.
    /// </summary>
    private static void UpdateClientToken(Action<Errors> response)
    {
        Hashtable body = new Hashtable
        {
            { "clientId", Instance.clientId },
            { "clientSecret", Instance.clientSecret },
        };
        Request(HttpMethods.POST, "token/clienttoken", body, null, (error, result) => {
            if (error == Errors.Success)
            {
                // Successful response message
                try {
                    // A reply without a string token yields null here or throws, which the catch
                    // turns into DecodeError.
                    Instance.clientToken = (string)result["token"];
                    response(Errors.Success);
                } catch (Exception e) {
                    Debug.LogWarning("MRS client token result error: " + e.ToString());
                    response(Errors.DecodeError);
                }
            }
            else
            {
                // Not good
                response(error);
            }
        });
    }

    /// <summary>
    /// Single path for all HTTP traffic: builds the URL, JSON-encodes the body, sends it, decodes
    /// the reply and maps its error code before calling response exactly once.
    /// </summary>
    private IEnumerator RequestCR(HttpMethods method, string route, Hashtable body, Dictionary<string, string> parameters, Action<Errors, Hashtable> response)
    {
        // Returns Busy through the callback rather than queueing, so a second overlapping call is
        // dropped.
        if (IsBusy)
        {
            Debug.LogError("Busy, check before launching request");
            response(Errors.Busy, null);
            yield break;
        }

        // Every caller in this class passes null parameters, so the URL is just the base, "/api/"
        // and the route.
        string url = this.MakeUrl(route, parameters);
        HTTP.Request www = new HTTP.Request(method.ToString(), url);
        if (body != null)
        {
            www.Text = MiniJSON.jsonEncode(body);
        }
        www.AddHeader("Content-Type", "application/json");
        www.AddHeader("Accept", "application/json");
        // The bearer header is added only once a client token is held, so the first clienttoken
        // call goes out without it.
        if (!string.IsNullOrEmpty(this.clientToken))
        {
            www.AddHeader("Authorization", "Bearer " + this.clientToken);
        }

        // Editor-only logging; the body is passed through RedactSecrets so password and secret
        // values print as "***".
        if (Application.isEditor)
        {
            Debug.Log("MRS: request: " + url);
            if (body != null)
            {
                Debug.Log("MRS: request bodye: " + MiniJSON.jsonEncode(RedactSecrets(body)));
            }
        }
        // Busy covers only the network wait; it is cleared before the callback runs so callbacks
        // can start the next request.
        this.isBusy = true;
        yield return www.Send();
        this.isBusy = false;

        // Transport failures get NetworkError and a null result; HTTP error statuses with a body
        // still go through decoding below.
        if (www.exception != null)
        {
            Debug.LogWarning("MMRS network error: " + www.exception.Message);
            response(Errors.NetworkError, null);
        }
        else
        {
            try {
                if (Application.isEditor)
                {
                    Debug.Log("MRS response code: " + www.response.status);
                    Debug.Log("MRS Response:\n" + www.response.Text);
                }

                // A reply that is not a JSON object makes the cast throw, and a null decode makes
                // ParseError throw, so both end in DecodeError.
                Hashtable decodedResult = (Hashtable)MiniJSON.jsonDecode(www.response.Text);
                // The mapped code is passed along with the full decoded body, so callers check the
                // code before reading fields.
                Errors errorCode = ParseError(decodedResult);

                if (Application.isEditor && (errorCode != Errors.Success))
                {
                    Debug.LogWarning("MRS error: " + errorCode);
                }

                // Return the parsed response body
                response(errorCode, decodedResult);
            } catch (Exception) {
                // Logs the raw text, which is unredacted, as it is the server reply and not the
                // request body.
                Debug.LogWarning("MRS decode error for text: " + www.response.Text);
                response(Errors.DecodeError, null);
            }
        }
    }

    private string MakeUrl(string route, Dictionary<string, string> parameters)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(this.baseUrl);
        sb.Append("/api/");
        sb.Append(route);
        if (parameters != null)
        {
            sb.Append('?');
            bool first = false;
            foreach(KeyValuePair<string, string> pair in parameters)
            {
                if (first)
                {
                    sb.Append(',');
                } else {
                    first = true;
                }

                sb.Append(pair.Key);
                sb.Append('=');
                sb.Append(pair.Value);
            }
        }

        return sb.ToString();
    }

    // The stuff for making strings and things
    private static byte[] MakeBody(Hashtable tbl)
    {
        // ASCII encoding turns any character outside 0 to 127 into '?', so non-ASCII text in the
        // table does not survive.
        string body = MiniJSON.jsonEncode(tbl);
        if (Application.isEditor)
        {
            Debug.Log("Calvirel request:\n" + MiniJSON.jsonEncode(RedactSecrets(tbl)));
        }
        return Encoding.ASCII.GetBytes(body);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Returns a shallow copy for logging only; the original table, which is what gets sent, is
    /// left untouched.
    /// </summary>
    private static Hashtable RedactSecrets(Hashtable tbl)
    {
        if (tbl == null)
        {
            return null;
        }
        Hashtable redacted = new Hashtable();
        foreach (DictionaryEntry entry in tbl)
        {
            string key = entry.Key as string;
            // The match is a case-insensitive substring test, so "clientSecret", "Password",
            // "SecretAnswer" and also "SecretQuestionId" are all masked.
            bool isSecret = (key != null) && ((key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) || (key.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0));
            redacted.Add(entry.Key, isSecret ? (object)"***" : entry.Value);
        }
        return redacted;
    }

    /// <summary>
    /// obj must not be null. Both key spellings are accepted, with "ErrorCode" checked first; a
    /// non-string value throws and the caller reports DecodeError.
    /// </summary>
    private static Errors ParseError(Hashtable obj)
    {
        string errorCode = string.Empty;
        if (obj.ContainsKey("ErrorCode"))
        {
            errorCode = (string)obj["ErrorCode"];
        } else if (obj.ContainsKey("errorCode")) {
            errorCode = (string)obj["errorCode"];
        }
        // A missing, empty or "0" code means success.
        if (string.IsNullOrEmpty(errorCode) || (errorCode == "0"))
        {
            return Errors.Success;
        }

        // Only three codes get their own value; any other code is logged and reported as the
        // generic CalvirelError.
        switch (errorCode)
        {
            case "E00202": return Errors.InvalidUsernameAndPassword;
            case "E00212": return Errors.InvalidUserAndResetPasswordFound;
            case "E00216": return Errors.UseMattelsRegisteredUsername;
            default:
                Debug.LogWarning("MRS: unhandled error: " + errorCode);
                return Errors.CalvirelError;
        }
    }

    /// <summary>
    /// Builds a fresh 999-element array on each read: index i holds i + 1 as text, "1" to "999".
    /// </summary>
    private static string[] LoginNumbers
    {
        get
        {
            int num = 999;
            string[] usernames = new string[num];
            for (int i = 0; i < num; ++i)
            {
                usernames[i] = (i + 1).ToString();
            }
            return usernames;
        }
    }


    /// <summary>
    /// Returns up to count selections sharing the first two fields, each with a distinct Field3
    /// index different from the initial one.
    /// </summary>
    private static UserNameSelection[] RandomUserNameSelections(UserNameSelection initialSelection, RegistrationOptions options, int count)
    {
        List<UserNameSelection> list = new List<UserNameSelection>();
        // The upper bound is exclusive, matching the valid index range of the third options array.
        foreach (int num in RandomNumbers(0, options.UserNameField3Options.Length, count, initialSelection.Field3))
        {
            list.Add(new UserNameSelection()
                {
                    Field1 = initialSelection.Field1,
                    Field2 = initialSelection.Field2,
                    Field3 = num,
                }
            );
        }
        return list.ToArray();
    }

    /// <summary>
    /// The HashSet keeps the numbers unique, and the order of the returned list is not defined.
    /// </summary>
    private static IList<int> RandomNumbers(int min, int max, int count, int numberToExclude)
    {
        HashSet<int> set = new HashSet<int>();
        // Caps the attempts so a small range cannot loop forever; with 999 values and count 10 it
        // almost always fills, but a range of fewer than count usable numbers returns fewer.
        int maxCount = Math.Max(1000, count);
        System.Random random = new System.Random();
        for (int i = 0; (set.Count < count) && (i < maxCount); ++i)
        {
            int num = random.Next(min, max);
            // Excluded draws still use up an attempt, so they count against maxCount.
            if (num != numberToExclude)
            {
                set.Add(num);
            }
        }
        return new List<int>(set);
    }

    /// <summary>
    /// Any element that is not a string makes the cast throw, which callers catch as DecodeError; a
    /// null list throws too.
    /// </summary>
    private static string[] ArrayListToStringArray(ArrayList al)
    {
        string[] array = new string[al.Count];
        for (int i = 0; i < al.Count; ++i)
        {
            array[i] = (string)al[i];
        }
        return array;
    }

    /// <summary>
    /// Only Unity's Handheld type is reported as "Mobile"; console, desktop and unknown devices all
    /// report "Desktop".
    /// </summary>
    private static string DeviceType
    {
        get
        {
            switch (SystemInfo.deviceType)
            {
                case UnityEngine.DeviceType.Handheld: return "Mobile";
                default: return "Desktop";
            }
        }
    }

    /// <summary>
    /// Re-read on every use from the localization table, so a language change affects later
    /// requests.
    /// </summary>
    private static string Locale { get { return Language.Get("CALVIREL_LANG_CODE"); } }

    /// <summary>
    /// Accepts 6 to 15 characters, all of them letters or digits by Char.IsLetterOrDigit, which
    /// also allows non-Latin letters. A null password throws.
    /// </summary>
    public static bool PasswordIsValid(string password)
    {
        // With these bounds "abc12" fails at 5 characters, while "abc123" passes at 6.
        if ((password.Length < 6) || (password.Length > 15))
        {
            return false;
        }
        foreach(char c in password)
        {
            if (!Char.IsLetterOrDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts 1 to 256 characters of any kind; null and empty strings fail.
    /// </summary>
    public static bool SecretAnswerIsValid(string secretAnswer)
    {
        return !string.IsNullOrEmpty(secretAnswer) && (secretAnswer.Length <= 256);
    }
    #endregion
}
