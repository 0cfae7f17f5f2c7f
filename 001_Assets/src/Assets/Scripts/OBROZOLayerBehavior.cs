/*
 * Copies the inspector sorting values onto the Renderer every frame, in edit mode as well, so
 * changes show without entering play mode.
 */
using UnityEngine;

[ExecuteInEditMode()]
public class OBROZOLayerBehavior : MonoBehaviour
{
    public int sortingOrder = 0;
    public int sortingLayerID = 0;
    public string sortingLayerName = "Default";

    void Update(){
        Renderer renderer = GetComponent<Renderer>();
        renderer.sortingOrder = sortingOrder;
        renderer.sortingLayerID = sortingLayerID;
        renderer.sortingLayerName = sortingLayerName;
    }
}
