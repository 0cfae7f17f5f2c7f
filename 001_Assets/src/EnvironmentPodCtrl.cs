/*
 * Builds a row of track pods for one environment the first time it slides out, and its button
 * toggles between an expanded and a collapsed layout. Pods are created per difficulty, given their
 * track id and title, and handed to the container's layout. Sliding out or in then stacks or
 * collapses both the container and this object's own layout and sends resize events.
 */
using UnityEngine;
using System.Collections.Generic;

public class EnvironmentPodCtrl : MonoBehaviour
{
  public TextMesh                           tracksUnlocked;
  public Vector2                            statsPanelOffset = new Vector2(2, 0);
  public float                              statsPanelSlideTime = 0.8f;
  public TrackResourceManager.Environment   environment;

  public GameObject                         tracksContainer;

  public GameObject                         statsPanel;
  public bool                               showStatsPanel;

  public GameObject                         trackPodPrefab;

  private List<GameObject>                  tracks = new List<GameObject>();
  private List<TrackPodCtrl>                trackCtrls = new List<TrackPodCtrl>();

  private void UpdateTracks()
  {
    OBROZOLayout layout = tracksContainer.GetComponent<OBROZOLayout>();

    // Pods are built only once. If the environment yields no track ids, the list stays empty and
    // this block runs again on each slide-out, showing "0/10".
    if ( tracks.Count == 0 )
    {
      // For each difficulty level.
      foreach( TrackResourceManager.Difficulty diff in System.Enum.GetValues( typeof(TrackResourceManager.Difficulty) ) )
      {
        // Get the track ids for this difficulty.
        string[] trackIDs = TrackResourceManager.track_ids( environment, diff );

        // For each track id.
        foreach( string id in trackIDs )
        {
          TrackResourceManager.Properties p = TrackResourceManager.properties( id );
          GameObject podRoot = Instantiate( trackPodPrefab, Vector3.zero, transform.rotation ) as GameObject;
          podRoot.transform.parent      = tracksContainer.transform;
          podRoot.transform.localScale  = new Vector3( 1, 1, 1 );

          TrackPodCtrl podCtrl = podRoot.GetComponent<TrackPodCtrl>();
          podCtrl.trackID     = id;
          podCtrl.trackTitle  = p.name;

          tracks.Add( podRoot );
          trackCtrls.Add( podCtrl );
        }
      }

      // Add all tracks to layout component
      if ( tracks.Count > 0 )
      {
        // The layout receives a fresh array holding the same pods in the same order as tracks.
        layout.components = new GameObject[ tracks.Count ];
        for ( int i=0; i < tracks.Count; i++ )
        {
          layout.components[ i ] = tracks[ i ];
        }
      }

      // Set tracks total.
      tracksUnlocked.text = tracks.Count + "/10";

      // New pods start collapsed without animation, so the stack that SlideOut performs next
      // expands them.
      layout.Collapse(false);
    }
  }

  private void SlideOut( bool animate=true)
  {
    UpdateTracks();

    tracksContainer.GetComponent<OBROZOLayout>().HorizontalStack( animate );

    gameObject.GetComponent<OBROZOLayout>().HorizontalStack( animate );
    gameObject.GetComponent<OBROZOLayout>().SendResizeEvent();
    gameObject.GetComponent<OBROZOLayout>().SendLeftAlignEvent();
  }

  private void SlideIn( bool animate=true)
  {
    tracksContainer.GetComponent<OBROZOLayout>().Collapse( animate );

    gameObject.GetComponent<OBROZOLayout>().Collapse( animate );
    gameObject.GetComponent<OBROZOLayout>().SendResizeEvent();
  }

  private void SlideToggle()
  {
    OBROZOLayout layout = tracksContainer.GetComponent<OBROZOLayout>();
    // The container's collapsed flag decides the direction: if it is collapsed the pod slides out,
    // otherwise it slides in.
    if( layout.collapsed )
    {
      SlideOut();
    }
    else
    {
      SlideIn();
    }
  }

  private void ButtonClick( string buttonName )
  {
    switch( buttonName )
    {
      case "EnvironmentPodButton":
        SlideToggle();
        break;
    }
  }
}
