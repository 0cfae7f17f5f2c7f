/*
 * Fills a grid with one entry per achievement each time the object is enabled, and empties it
 * again when disabled. Each entry takes its label key from the achievement's display name and its
 * toggle state from whether progress shows that achievement unlocked.
 */
using System;
using UnityEngine;

public class AchievementsCtrl : MonoBehaviour 
{
  public GameObject grid;
  public GameObject achievementPrefab;


  void OnEnable()
  {
    ClearAchievements();
    
    GameObject achievementObject;
    foreach(string achievementId in eltero.AchievementsMgr.GetAchievementsList())
    {
      achievementObject = NGUITools.AddChild(grid,achievementPrefab);
      eltero.AchievementsMgr.AchievementInfo achievementInfo = eltero.AchievementsMgr.GetAchievementInfo(achievementId);

      achievementObject.GetComponentInChildren<UILocalize>().key = achievementInfo.displayName;

      achievementObject.GetComponentInChildren<UIToggle>().value = Progress.achievement_unlocked(achievementId);
    }

    // Flag the grid so it lays out the newly added children.
    grid.GetComponent<UIGrid>().repositionNow = true;
  }

  void OnDisable()
  {
    ClearAchievements();
  }


    private void ClearAchievements()
    {
        foreach ( Transform child in grid.GetComponent< UIGrid >().GetChildList() )
        {
        
            Destroy( child.gameObject );
        }
    }
}
