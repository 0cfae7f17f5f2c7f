using UnityEngine;
using System.Collections;
using eltero;

// Keeps the signed-in player's car collection in step with their Calvirel account: sends the ids of the cars the
// player has scanned and unlocks, as scanned, every car the account holds (cars scanned on other devices).
//   POST <calvirel url>/api/collection/synccars  {consumerId, userName, brandName, carIdList} -> {carIdList}
// with the client token (token/clienttoken) as bearer. Each sync is reported to Goop as a collectors_api event.
public class CalvirelCollector
{
    public delegate void SyncDoneDelegate();

    private static bool m_synced = false;   // an unforced sync runs once per session

    public static IEnumerator SyncCars(MonoBehaviour owner, bool force, SyncDoneDelegate sync_done_delegate)
    {
        if (CalvirelRegistrationSystem.UserHasLoggedIn && (force || !m_synced))
        {
            yield return owner.StartCoroutine(sync());
        }

        if (sync_done_delegate != null)
        {
            sync_done_delegate();
        }
    }

    private static IEnumerator sync()
    {
        Config account = Config.GetRootConfig("calvirel").GetSubConfig("account");
        string api_url = account.GetString("url") + "/api/";

        Hashtable token_body = new Hashtable
        {
            { "clientId", account.GetString("clientId") },
            { "clientSecret", account.GetString("clientSecret") },
        };
        HTTP.Request token_request = make_request(api_url + "token/clienttoken", token_body, null);
        yield return token_request.Send();
        string error;
        Hashtable token_result = read_result(token_request, out error);
        if (token_result == null)
        {
            GoopManager.instance.send_collector_api_event("sync_cars", error);
            yield break;
        }

        ArrayList scanned = new ArrayList();
        foreach (string car_id in CarResourceManager.car_ids)
        {
            if (Progress.car_state(car_id).scanned)
            {
                scanned.Add(car_id);
            }
        }
        Hashtable body = new Hashtable
        {
            { "consumerId", CalvirelRegistrationSystem.ConsumerId },
            { "userName", CalvirelRegistrationSystem.UserName },
            { "brandName", account.GetString("brandName") },
            { "carIdList", scanned },
        };
        HTTP.Request request = make_request(api_url + "collection/synccars", body, (string)token_result["token"]);
        yield return request.Send();
        Hashtable result = read_result(request, out error);
        if (result != null)
        {
            foreach (string car_id in (ArrayList)result["carIdList"])
            {
                if (!CarResourceManager.has_car(car_id))
                {
                    continue;
                }
                Progress.CarState state = Progress.car_state(car_id);
                if (!state.scanned)
                {
                    state.unlocked = true;
                    state.scanned = true;
                    Progress.set_car_state(car_id, state);
                    Slog.Log("CalvirelCollector: car from the account: " + car_id);
                }
            }
            m_synced = true;
        }
        GoopManager.instance.send_collector_api_event("sync_cars", error);
    }

    private static HTTP.Request make_request(string url, Hashtable body, string token)
    {
        HTTP.Request request = new HTTP.Request("POST", url);
        request.Text = MiniJSON.jsonEncode(body);
        request.AddHeader("Content-Type", "application/json");
        request.AddHeader("Accept", "application/json");
        if (!string.IsNullOrEmpty(token))
        {
            request.AddHeader("Authorization", "Bearer " + token);
        }
        return request;
    }

    // The decoded answer, or null with the error (a network error, an unreadable answer or the server's errorCode).
    private static Hashtable read_result(HTTP.Request request, out string error)
    {
        error = null;
        if (request.exception != null)
        {
            error = request.exception.Message;
            return null;
        }
        Hashtable result = null;
        try
        {
            result = MiniJSON.jsonDecode(request.response.Text) as Hashtable;
        }
        catch (System.Exception)
        {
        }
        if (result == null)
        {
            error = "bad response";
            return null;
        }
        string code = result.ContainsKey("errorCode") ? (string)result["errorCode"] : null;
        if (!string.IsNullOrEmpty(code) && code != "0")
        {
            error = code;
            return null;
        }
        return result;
    }
}
