/*
 * Checks, registers and authenticates accounts by forwarding each request to GoopManager.instance,
 * but only while it reports a session. CheckRegister first validates the username and password
 * locally, then runs two asynchronous checks in turn, Mdwc.CheckWord and then CheckUsername. It
 * reports a single Hashtable holding registrationAllowed and, on failure, lastError. The questions
 * table maps secret-question keys to their English prompt text.
 */
using System.Collections.Generic;
using System;
using System.Collections;


public class Janrain {
    public bool registrationAllowed;
    public string lastError = "";
	
	public static Dictionary<string, string> questions = new Dictionary<string, string>{
        { "ACC_SECRET_Q_PET", "What's your pet's name?" },
        { "ACC_SECRET_Q_CITY", "What city were you born in?" },
        { "ACC_SECRET_Q_COLOR", "What's your favorite color?" },
        { "ACC_SECRET_Q_MOM", "What is your mom's first name?" },
        { "ACC_SECRET_Q_MOVIE", "What's your favorite movie?" },
        { "ACC_SECRET_Q_FOOD", "What's your favorite food?" },
        { "ACC_SECRET_Q_DAD", "What's your dad's middle name?" },
        { "ACC_SECRET_Q_BAND", "What's your favorite band?" }
    };

	/// <summary>
	/// Returns false when there is no session and then never calls response_delegate, so the caller
	/// must handle the false result itself.
	/// </summary>
	public bool Authenticate(string username, string password, eltero.Goop.ResponseDelegate response_delegate) {
		if(GoopManager.instance.has_session) {
			GoopManager.instance.janrain_authenticate(username, password, response_delegate);
			return true;
		} 
		return false;
	}
	
	/// <summary>
	/// Unlike Authenticate, this calls response_delegate with null when there is no session, which
	/// CheckRegister turns into its 002 error.
	/// </summary>
	public bool CheckUsername(string username, eltero.Goop.ResponseDelegate response_delegate) {
		if(GoopManager.instance.has_session) {
			GoopManager.instance.janrain_username(username, response_delegate);
			return true;
		}
		response_delegate(null);
		return false;
	}
	
	
	/// <summary>
	/// Counts the chars for which Char.IsDigit holds, so "ab12c3" gives 3.
	/// </summary>
	private int CountDigits(string s) {
		int result = 0;
		char[] chars = s.ToCharArray();
		foreach(char c in chars) {
			if(Char.IsDigit(c)) {
				result++;
			}
		}
		return result;
	}
	
	/// <summary>
	/// Returns true at the first char that is neither a letter nor a digit, and an empty string
	/// gives false.
	/// </summary>
	private bool hasNonLetterOrDigit(string s) {
		char[] chars = s.ToCharArray();
		foreach(char c in chars) {
			if(!Char.IsLetterOrDigit(c)) {
				return true;
			}
		}
		return false;
	}
	
	public void CheckRegister(string username, string password, eltero.Goop.ResponseDelegate response_delegate) {
        // registrationAllowed starts false and becomes true only at the end of the chain, while
        // lastError is added only on a failure.
        Hashtable response = new Hashtable(){{"registrationAllowed", false}};
		// username: 3-10 letters or digits, at most 4 digits
		if(username.Length < 3 || username.Length > 10 || CountDigits(username) > 4 || hasNonLetterOrDigit(username)) {
			response.Add("lastError", Language.Get("ACC_USERNAME_RULES"));
			response_delegate(response);
            return;
		} 
		// password: 6-15 letters or digits, at most 4 digits
		if(password.Length < 6 || password.Length > 15 || CountDigits(password) > 4 || hasNonLetterOrDigit(password)) {
			response.Add("lastError", Language.Get("ACC_PASS_RULES"));
			response_delegate(response);
            return;
        }

        Mdwc mdwc = new Mdwc();
        // The username lookup runs inside this callback, so it only starts after CheckWord answers
        // and the word is not flagged isDirty.
        mdwc.CheckWord(username, delegate(Hashtable responseObj) {
            if (responseObj == null) {
                response.Add("lastError", Language.Get("GENERIC_ERROR") + " (001)");
                response_delegate(response);
            }
            else {
                if ((bool)responseObj["isDirty"]) {
                    response.Add("lastError", Language.Get("ACC_USERNAME_RESTRICTED"));
                    response_delegate(response);
                }
                else {
                    // Each outcome either sets lastError or sets the flag, and response_delegate
                    // is then called once below.
                    CheckUsername(username, delegate(Hashtable nameResponseObj) {
                        if (nameResponseObj == null) {
                            response.Add("lastError", Language.Get("GENERIC_ERROR") + " (002)");
                        }
                        else {
                            if ((bool)nameResponseObj["found"]) {
                                response.Add("lastError", Language.Get("ACC_USERNAME_TAKEN"));
                            }
                            else {
                                response["registrationAllowed"] = true;
                            }
                        }
                        response_delegate(response);
                        return;
                    });
                }
            }
            return;
        });
	}
	
	/// <summary>
	/// As with Authenticate, false means there is no session, and no callback is made.
	/// </summary>
	public bool Register(string username, string password, string secretQ, string secretA, eltero.Goop.ResponseDelegate response_delegate) {
		if(GoopManager.instance.has_session) {
			GoopManager.instance.janrain_register(username, password, secretQ, secretA, response_delegate);
			return true;
		} 
		return false;
	}
}
