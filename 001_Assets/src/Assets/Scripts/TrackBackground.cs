/*
 * Shows one textured quad as a track backdrop. The constructor takes the texture from the
 * AssetBundleManager singleton and wraps it in an unlit material on a new quad. The size property
 * then maps straight onto the quad's scale until cleanup destroys the quad and its material.
 */
using UnityEngine;

public class TrackBackground
{

	private GameObject m_sprite_obj = null;

	public TrackBackground(string track_name, Vector2 size, bool force_low_res = false)
	{
		Texture2D res = eltero.MonoSingleton<AssetBundleManager>.Instance.track_background;

		setup_object( res, size );
	}

	#region Properties

	public Vector2 size
	{
		get
		{
			return new Vector2( m_sprite_obj.transform.localScale.x, m_sprite_obj.transform.localScale.y );
		}
		set{ m_sprite_obj.transform.localScale = new Vector3( value.x, value.y, 1 ); }
	}

	#endregion

	public void update(Camera cam)
	{
		return;
	}

	public void cleanup()
	{
		// The material was created with new Material, so it must be destroyed explicitly;
		// destroying the quad alone would not release it.
		Object.Destroy( m_sprite_obj.renderer.sharedMaterial );
		Object.Destroy( m_sprite_obj );
		m_sprite_obj = null;
	}

	private void setup_object (Texture2D texture, Vector2 size)
	{
		Material m = new Material	 ( Shader.Find( "Unlit/Texture" ) );
		m.mainTexture = texture;

		m_sprite_obj						= GameObject.CreatePrimitive( PrimitiveType.Quad );
		m_sprite_obj.renderer.material		= m;
		m_sprite_obj.transform.position		= new Vector3( 0, 0, 50 );
		m_sprite_obj.transform.localScale	= new Vector3( size.x, size.y, 1 );
	}
}
