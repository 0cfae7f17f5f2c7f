/*
 * Plays a starburst. On enable, the particles start and three sprites grow from zero to their
 * authored scales; while the starburst object is active, the sprites spin at different rates. On
 * disable, everything stops and shrinks back to zero.
 */
using UnityEngine;

public class StarburstEffect : MonoBehaviour
{
  public GameObject    sprite1;
  public GameObject    sprite2;
  public GameObject    sprite3;
  public ParticleSystem  particles;
  public GameObject    starburstObject;

  Vector3  scale_s1;
  Vector3  scale_s2;
  Vector3  scale_s3;
  Vector3  scale_intro  = new Vector3(0, 0, 0);

  float speedInterval = 0.1f;
  void Awake()
  {
    // Awake runs before the first OnEnable, so the authored scales are saved before reset shrinks
    // the sprites.
    scale_s1    = sprite1.transform.localScale;
    scale_s2    = sprite2.transform.localScale;
    scale_s3    = sprite3.transform.localScale;

    particles.GetComponent<Renderer>().sortingLayerName  = "Particles";

    reset();
  }

  void Update()
  {
    if (starburstObject.activeSelf)
    {
      // Each frame, sprite1 turns 0.1, sprite2 0.2 and sprite3 0.4 degrees about negative z, so
      // the spin speed depends on the frame rate.
      Vector3 rotation1 = new Vector3();
      rotation1.z      = -speedInterval;

      Vector3 rotation2 = new Vector3();
      rotation2.z      =  -speedInterval*2.0f;

      Vector3 rotation3 = new Vector3();
      rotation3.z      =  -speedInterval*4.0f;

      sprite1.transform.Rotate(rotation1);
      sprite2.transform.Rotate(rotation2);
      sprite3.transform.Rotate(rotation3);
    }
  }

  void OnEnable()
  {
    reveal();
  }
  void OnDisable()
  {
    reset();
  }

  // sets the effect in motion
  void reveal()
  {
    particles.Play();

    LeanTween.scale(sprite1, scale_s1, 1.1f).setEase(LeanTweenType.easeInOutQuart);
    LeanTween.scale(sprite2, scale_s2, 1.3f).setEase(LeanTweenType.easeInOutQuart);
    LeanTween.scale(sprite3, scale_s3, 1.3f).setEase(LeanTweenType.easeInOutQuart);
  }

  // resets effect
  void reset()
  {
    particles.Stop();

    sprite1.transform.localScale  = sprite2.transform.localScale  = sprite3.transform.localScale  = scale_intro;
  }
}
