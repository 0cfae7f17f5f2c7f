/*
 * Notification panel whose close button deactivates it; its lifecycle methods do nothing.
 */
using UnityEngine;

public class S16Notification : MonoBehaviour
{
    //===== Inspector Properties =====  
    public GameObject ColliderOverlay;

	void Update() { }

    //===== MonoBehavior Functions =====
    void OnEnable()
    {
    }

    void OnDisable()
    {
    }

    public void OnCloseButton()
    {
        gameObject.SetActive(false);
    }
}
