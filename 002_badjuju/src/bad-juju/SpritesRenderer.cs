namespace eltero
{
    using UnityEngine;

    /// <summary>
    /// the object that draws a Sprites: one mesh of its quads, updated at the end of each frame
    /// </summary>
    public class SpritesRenderer : MonoBehaviour
    {
        Sprites m_sprites;
        MeshFilter m_mesh_filter;

        public static GameObject create(Sprites sprites)
        {
            GameObject go = new GameObject("SpritesRenderer");
            MeshFilter mesh_filter = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            mesh_filter.sharedMesh = new Mesh();
            sprites.set_mesh_material(mesh_filter);
            sprites.update_mesh_vertices(mesh_filter);
            sprites.update_mesh_indexes(mesh_filter);

            SpritesRenderer sr = go.AddComponent<SpritesRenderer>();
            sr.m_sprites = sprites;
            sr.m_mesh_filter = mesh_filter;
            return go;
        }

        void LateUpdate()
        {
            m_sprites.update_mesh_vertices(m_mesh_filter);
        }
    }
}
