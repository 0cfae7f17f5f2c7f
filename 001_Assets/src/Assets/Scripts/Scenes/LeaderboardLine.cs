/*
 * Fills one leaderboard row with the rank plus a dot, the player name and a formatted time.
 */
using UnityEngine;
using eltero;

public class LeaderboardLine : MonoBehaviour {
  public GameObject rankText;
  public GameObject playerText;
  public GameObject timeText;

  public void SetData(int rank, string playerName, float time) {
    rankText.GetComponent<UILabel>().text = Language.FormatInteger(rank) + ".";
    playerText.GetComponent<UILabel>().text = playerName;
    timeText.GetComponent<UILabel>().text = GetTimeTextForTime(time);
  }

  /// <summary>
  /// Formats seconds as minutes, seconds and hundredths. For 75.456, 7545 % 100 gives 45, so the
  /// text is 01:15:45.
  /// </summary>
  private string GetTimeTextForTime(float updatedTime) {
    int time = (int)updatedTime;
    int minutes = time / 60;
    int seconds = time % 60;
    int milliseconds = (int)(updatedTime * 100);
    milliseconds %= 100;
    return string.Format("{0:00}:{1:00}:{2:00}", minutes, seconds, milliseconds);
  }
}
