using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace eltero
{
	/// <summary>
	/// UpsightWebTracker makes non-SDK web requests to track basic usage stats.
	/// Note - Requests are made assuming you're sending mostly observer data, and not
	/// influencer data (influencer data requires unique user IDs).
	/// </summary>
	public class UpsightWeb : MonoSingleton<UpsightWeb>
	{				
		const string installPlayerPrefString = "eltero_upsight_apa2";
		const string appInstallEndpoint = "apa";
		
		string apiKey;
		string userId;
		string countryCode;
		bool testServer;
		
		
		/// <summary>
		/// Gets or sets a value indicating whether the Upsight web tracker should send debug information.
		/// </summary>		
		public bool DebugEnabled { get; set; }

		/// <summary>
		/// Is tracker initialized?
		/// </summary>
		public bool IsInitialized { get { return !String.IsNullOrEmpty(apiKey); } }
		
		/// <summary>
		/// Initialize the Upsight system.
		/// </summary>
		/// <param name="apiKey">
		/// The Upsight API key.
		/// NOTE - You're either initialized or not. And if not, you'll never see these errors.
		/// </param>
		/// <param name="testServer">
		/// If <c>true</c>, web requests will be sent to Upsight's sandbox servers. Always <c>false</c>
		/// in production releases.
		/// </param>
		public void Initialize(string apiKey, bool testServer, string countryCode ="") 
		{
			// Only supported on certain platforms.
			if(IsValidPlatform==false)
			{
				return;
			}
			
			// A second call keeps the first key and user id and starts no second ping loop.
			if(IsInitialized) 
			{
				Debug.LogError("Upsight: already intialized!");
				return;
			}
			
			this.apiKey = apiKey;
			this.testServer = testServer;
			userId = GenerateUpsightUserId();
			// An empty code leaves the field unset, so "lc" is never sent.
			if(!string.IsNullOrEmpty(countryCode)) this.countryCode = CleanCountryCode(countryCode);
			
			CheckForNewInstall();
			
			// Start user ping loop for internal Upsight stats.
			StartCoroutine(PingLoop());
			
			if(DebugEnabled) Debug.Log("Upsight initialized with: " + apiKey + ", test server: " + testServer);
		}
		
		/// <summary>
		/// Counts a countomEvent.
		/// </summary>
		/// <param name='name'>
		/// Event name
		/// </param>
		/// <param name='opts'>
		/// Event params.
		/// </param>
		public void CustomEvent(string name, Dictionary<string,string> opts) 
		{
			// Only supported on certain platforms.
			if(IsValidPlatform==false) 
			{
				return;
			}
			
			// Add event name param.
			Dictionary<string,string> allParams = new Dictionary<string,string>(){
				{"s", userId},
				{"n",name}
			};
			// Add remaining params.
			foreach(KeyValuePair<string, string> pair in opts) 
			{
				// Skipping these keys also keeps Add from throwing on a duplicate key. A null opts
				// throws here.
				if(pair.Key=="s" || pair.Key=="n") continue; // Not allowed.
				allParams.Add(pair.Key, pair.Value);
			}
			
			// Issue request.
			Request("evt", allParams);
		}
		
		bool IsValidPlatform 
		{	get 
			{	
				return false;
			} 
		}
		
		void Request(string endpoint, Dictionary<string, string> parameters) 
		{
			// Only the install request may set the install flag when it succeeds.
			StartCoroutine(RequestCR(MakeUrl(endpoint, parameters), endpoint==appInstallEndpoint));
		}
		
		void CheckForNewInstall() 
		{
			// The key is set only after an install request succeeds, so a failed one is sent again
			// on the next start, together with the "cpu" request.
			if(PlayerPrefs.HasKey(installPlayerPrefString) == false) 
			{
				Request(appInstallEndpoint, new Dictionary<string,string>() { {"s", userId} });
				
				// Send country code if available.
				Dictionary<string,string> parameters = new Dictionary<string,string>(){
					{"s", userId}
				};
				
				if(!string.IsNullOrEmpty(countryCode)) parameters.Add("lc", countryCode);
				Request("cpu", parameters);
			}
		}
		
		System.Collections.IEnumerator PingLoop() 
		{
			while(true) 
			{
				yield return new WaitForSeconds(30);
				// The timestamp makes each ping URL differ.
				Request("pgr", new Dictionary<string, string>(){
					{"s", userId},
					{"nocache",DateTime.Now.ToString()}
				});
			}
		}
		
		System.Collections.IEnumerator RequestCR(string url, bool isAppInstall) 
		{
			if(DebugEnabled) Debug.Log("Upsight: sending url: " + url);
			WWW www = new WWW(url);
			yield return www;
			if(string.IsNullOrEmpty(www.error)) 
			{
				// If this was an app install, make sure we no longer send these again.
				if(isAppInstall) PlayerPrefs.SetInt(installPlayerPrefString, 1);
				if(DebugEnabled) Debug.Log("Upsight result: " + www.text);
			}
			else 
			{
				Debug.LogWarning("Upsight request error: " + www.error);
			}
		}
		
		string MakeUrl(string endpoint, Dictionary<string, string> parameters) 
		{
			// http://api.geo.kontagent.net/api/v1/<YourAPIKey>/<Endpoint>?<var1>=<value1>,<var2>=<value2>,<var3>=<value3>
			StringBuilder builder = new StringBuilder();
			builder.Append(testServer ? "http://test-server.kontagent.com/api/v1/" : "http://api.geo.kontagent.net/api/v1/");
			builder.Append(apiKey);
			builder.Append("/");
			builder.Append(endpoint);
			bool isFirst = true;
			foreach(KeyValuePair<string, string> pair in parameters) 
			{
				// Pairs are joined with "," rather than "&", as in the format above. Only values
				// are escaped, so keys must already be URL-safe.
				builder.Append(isFirst ? "?" : ",");
				builder.Append(pair.Key);
				builder.Append("=");
				builder.Append(WWW.EscapeURL(pair.Value));
				isFirst = false;
			}
			return builder.ToString();
		}
		
		static string CleanCountryCode(string countryCode) 
		{
			// For example, "en_us" becomes "EN-US".
			return countryCode.ToUpper().Replace("_","-");	
		}
		static string GenerateUpsightUserId() 
		{
			using (MD5 md5 = MD5.Create()) 
			{
				string deviceId = SystemInfo.deviceUniqueIdentifier;
				byte[] hashed = md5.ComputeHash(Encoding.UTF8.GetBytes(deviceId));
				StringBuilder builder = new StringBuilder();
				foreach (var c in hashed) 
				{
					// "x2" gives two lowercase hex digits per byte, so the 16-byte hash becomes 32
					// characters.
					builder.Append(c.ToString("x2"));
				}
				string hash = builder.ToString();
				string subHash = hash.Substring(0,16);
				
				// The first 16 hex digits hold the first 8 hash bytes, which always fit a ulong,
				// so the id is sent as a decimal number; e.g. "00000000000000ff" gives "255".
				return ulong.Parse(subHash, System.Globalization.NumberStyles.AllowHexSpecifier).ToString();
			}
		}		
	}
}
