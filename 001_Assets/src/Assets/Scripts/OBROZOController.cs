/*
 * Base click receiver that only logs the name; subclasses override click.
 */
using UnityEngine;

public class OBROZOController : MonoBehaviour
{

    public virtual void click( string buttonName ) {
        Debug.Log( "Button clicked: " + buttonName );
    }
}
