/*
 * Shows the best times for the track picked by environment, difficulty and sequence. Each
 * selection rebuilds the track id and reloads only when it differs from the one shown. Loads are
 * asynchronous, and a request counter drops replies from older requests.
 */
using UnityEngine;
using eltero;

public class LeaderboardCtrl : MonoBehaviour {

  private TrackResourceManager.Environment currentEnvironment = TrackResourceManager.Environment.City;
  private TrackResourceManager.Difficulty currentDifficulty;
  private int currentSequence = 1;

  private string currentTrackId = string.Empty;

  public GameObject leaderboardLineContainer;
  public GameObject leaderboardLinePrefab;

  public GameObject spinner;

  public GameObject colliderOverlay;

  /// <summary>
  /// A false value is ignored, so only a selection changes the environment.
  /// </summary>
  public void SetEnvironment(TrackResourceManager.Environment env, bool value) {
    if (value) {
      currentEnvironment = env;
      CheckLeaderboard();
    }
  }

  public void SetTrack(TrackResourceManager.Difficulty dif, int seq, bool value) {
    if (value) {
      currentDifficulty = dif;
      currentSequence = seq;
      CheckLeaderboard();
    }
  }

  public void Close() {
    gameObject.SetActive(false);
  }

  void OnEnable() {
    colliderOverlay.SetActive(true);
    spinner.SetActive(false);
    ClearLeaderboard();
    // Forgetting the id makes CheckLeaderboard load even when the track is unchanged since it was
    // last shown.
    currentTrackId = string.Empty;
    CheckLeaderboard();
  }

  void OnDisable() {
    colliderOverlay.SetActive(false);
    spinner.SetActive(false);
    ClearLeaderboard();
  }

  private void CheckLeaderboard() {
    string trackID = TrackResourceManager.make_track_id(currentEnvironment, currentDifficulty, currentSequence);
    if (currentTrackId != trackID) {
      LoadLeaderboard(trackID);
    }
  }

  private int currentRequestId = 0;

  private void LoadLeaderboard(string track_id) {
    ClearLeaderboard();
    // The id is stored before the session check, so without a session the track counts as loaded
    // and the list stays empty until the track changes.
    currentTrackId = track_id;
    if (GoopManager.instance.has_session) {
      // Each load takes a new id that the callback captures. If requests 3 and 4 are both sent,
      // reply 3 arriving after 4 fails the match and is logged and ignored.
      currentRequestId++;
      int requestId = currentRequestId;

      spinner.SetActive(true);

      GoopManager.instance.get_best_track_times((GoopManager.LeaderboardEntry[] entries) => {
          if (requestId != currentRequestId) {
            eltero.Slog.Log("Stale Request: id=" + requestId + " curId=" + currentRequestId);
            return;
          }

          ClearLeaderboard();
          spinner.SetActive(false);
          // The spinner is hidden even if the panel was closed meanwhile, but lines are built only
          // while it is active.
          if (gameObject.activeSelf) {
            int curRank = 0;
            foreach (GoopManager.LeaderboardEntry entry in entries) {
              GameObject line = NGUITools.AddChild(leaderboardLineContainer, leaderboardLinePrefab);

              string playerName = string.IsNullOrEmpty(entry.player_name) ? Language.Get("UNKNOWN_SCORE_PLAYER_NAME") : entry.player_name;
              line.GetComponent<LeaderboardLine>().SetData(curRank + 1, playerName, entry.track_time);
              ++curRank;
            }
            leaderboardLineContainer.GetComponent<UIGrid>().repositionNow = true;
          }
        },
        track_id, 0, 20, false);
    }
  }

  private void ClearLeaderboard() {
    UIGrid grid = leaderboardLineContainer.GetComponent<UIGrid>();
    foreach (Transform child in grid.GetChildList()) {
      if (child != null && child.gameObject != null) {
        Destroy(child.gameObject);
      }
    }
  }
}
