/*
 * Shows one track's title, star rating and sprite, refreshing them every frame and also in the
 * editor. Clicking the pod reveals solo and ghost buttons, which configure the track for that mode
 * and load it.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TrackPodCtrl : MonoBehaviour
{
  public string      trackID;
  public string      trackTitle;

  public Sprite      trackSprite;
  public TextMesh    trackTitleTextMesh;

  public GameObject  SoloButton;
  public GameObject  GhostButton;

  public StarCtrl[]  stars = new StarCtrl[3];

  public  int        numStars = 2;

  void OnEnable()
  {
    // The mode buttons stay hidden until the pod itself is clicked.
    SoloButton.SetActive(false);
    GhostButton.SetActive(false);
  }

  void Update()
  {
    SpriteRenderer spriteRenderer      = (SpriteRenderer)renderer;

    trackTitleTextMesh.text            = trackTitle;

    // With three stars and numStars of 2, stars 0 and 1 are filled and star 2 is empty.
    for (int i=0;i < stars.Length; i++)
    {
      if (i < numStars)
      {
        stars[i].FillStar();
      }
      else
      {
        stars[i].EmptyStar();
      }
    }

    spriteRenderer.sprite              = trackSprite;
  }

  // OBROZO
  private void ButtonClick( string buttonName )
  {
    switch( buttonName )
    {
      case "TrackPodButton":
        SoloButton.SetActive(true);
        GhostButton.SetActive(true);
        break;
      case "TrackGhostModeButton":
        track.Config.set_for_ghost( trackID );
        Loader.load_track();
        break;
      case "TrackSoloModeButton":
        track.Config.set_for_competition( trackID );
        Loader.load_track();
        break;
    }
  }
}
