using System;
using eltero;

// Players from before the Calvirel accounts, when accounts were Janrain's. Their progress sits on Goop under their
// old user name, in player records written without the "calvirel_mrs_marker" that every Calvirel player's record has.
// A legacy name waiting to be merged is kept in Progress; merging adds that record's progress to the player's own.
public class JanrainLegacy : MonoSingleton<JanrainLegacy>
{
    public delegate void IsOldUserDelegate(bool success, bool is_old_user);
    public delegate void MergeOldUserDelegate(bool success, string old_user);

    // where the Janrain-era game kept its signed-in user name
    private const string OLD_USERNAME_KEY = "janrain.username";

    public bool UserDataHasOldUsername
    {
        get { return !string.IsNullOrEmpty(UserDataOldUsername); }
    }

    public string UserDataOldUsername
    {
        get { return UserData.GetString(OLD_USERNAME_KEY); }
    }

    public string OldUserToMerge
    {
        get { return Progress.janrain_legacy_merge_username; }
        set { Progress.janrain_legacy_merge_username = value; }
    }

    public bool HasOldUserToMerge
    {
        get { return !string.IsNullOrEmpty(OldUserToMerge); }
    }

    public void ClearOldUserToMerge()
    {
        OldUserToMerge = string.Empty;
    }

    // Asks Goop whether the name has legacy progress: a record with save data and without the Calvirel marker.
    public void IsOldUser(string username, IsOldUserDelegate response)
    {
        if (!GoopManager.instance.has_session)
        {
            response(false, false);
            return;
        }

        GoopManager.instance.get_platform_agnostic_player_record_field(delegate(string[] markers)
        {
            if (Array.Exists(markers, marker => marker != null))
            {
                response(true, false);
                return;
            }
            GoopManager.instance.get_platform_agnostic_player_record_field(delegate(string[] save_datas)
            {
                response(true, Array.Exists(save_datas, data => !string.IsNullOrEmpty(data)));
            }, username, "player_save_data");
        }, username, "calvirel_mrs_marker");
    }

    // Merges the legacy name's saved progress into the player's; the merged progress then goes to the player's
    // own record with the next save. Once merged, the Janrain-era user name is forgotten.
    public void MergeOldUser(MergeOldUserDelegate response)
    {
        string old_user = OldUserToMerge;
        if (string.IsNullOrEmpty(old_user) || !GoopManager.instance.has_session)
        {
            response(false, old_user);
            return;
        }

        GoopManager.instance.get_platform_agnostic_player_record_field(delegate(string[] save_datas)
        {
            bool merged = false;
            foreach (string data in save_datas)
            {
                if (!string.IsNullOrEmpty(data))
                {
                    Progress.merge_state_from_json(data);
                    merged = true;
                }
            }
            if (merged)
            {
                Progress.dirty = true;
                if (UserDataOldUsername == old_user)
                {
                    UserData.SetString(OLD_USERNAME_KEY, string.Empty);
                }
            }
            response(merged, old_user);
        }, old_user, "player_save_data");
    }
}
