/*
 * Batches many textured quads ("sprites") into a single mesh. Each sprite is a State stored in a
 * list whose capacity is fixed at construction, and list index i owns vertex slots 4i to 4i+3 in
 * three parallel arrays. add, modify and remove rewrite the affected slots from the frame's size,
 * pivot and texture rectangle, then mark the data dirty. The methods under "methods used by
 * renderer" take a MeshFilter and set its material, build triangle indices for every slot, and
 * copy the vertex arrays only while dirty. Frames come from an atlas read from streaming assets,
 * from supplied arrays, or from one frame covering a whole texture.
 */
namespace eltero
{
    using System.Collections.Generic;

    using UnityEngine;

    /// <summary>
    /// class that manages rendering for many sprites
    /// </summary>
    public class Sprites
    {
        /// <summary>
        /// Indexed by State.atlas_frame; an out-of-range index throws when the sprite's vertices
        /// are built.
        /// </summary>
        AtlasFrame[] m_atlas_frames;
        /// <summary>
        /// Null when built by the Material and width/height constructor, so atlas_sprites then
        /// throws.
        /// </summary>
        Dictionary<string, AtlasSprite> m_atlas_sprites;
        /// <summary>
        /// Capacity equals max_sprites and add never grows it, so the vertex arrays always have
        /// room for every slot.
        /// </summary>
        List<State> m_sprite_info;
        /// <summary>
        /// Each of the three arrays has max_sprites * 4 entries, four per slot.
        /// </summary>
        Vector3[] m_vertex_positions;
        Vector2[] m_vertex_tcoords;
        Color[] m_vertex_colors;
        Material m_material;
        /// <summary>
        /// Set by every vertex change and cleared once update_mesh_vertices has copied the arrays
        /// to the mesh.
        /// </summary>
        bool m_dirty;

        // this is the rendering gameobject
        GameObject m_sprite_renderer;

        /// <summary>
        /// The arrays are kept by reference, not copied.
        /// </summary>
        public Sprites(Material mat, AtlasFrame[] atlas_frames, Dictionary<string, AtlasSprite> atlas_sprites, int max_sprites)
        {
            init(mat, max_sprites, atlas_frames, atlas_sprites);
        }

        public Sprites(Material mat, int width, int height, int max_sprites)
        {
            // Texture size divided by the requested size gives the UV extent: a 512-pixel texture
            // with width 256 gives u = 2, and width 512 gives 1, the whole texture.
            float u = (float)mat.mainTexture.width / width;
            float v = (float)mat.mainTexture.height / height;
            AtlasFrame af = new AtlasFrame();
            af.tcoords = new Rect(0,0,u,v);
            af.width = mat.mainTexture.width;
            af.height = mat.mainTexture.height;
            AtlasFrame[] atlas_frames = { af };
            init(mat, max_sprites, atlas_frames, null);
        }

        public Sprites(string atlas_path, int max_sprites, string shader="Unlit/Transparent")
        {
            Texture2D tex = Util.load_streaming_resource_assets_texture(atlas_path+".png");
            System.IO.BinaryReader br = Util.streaming_resource_assets_binary_reader(atlas_path + ".atlas");

            UnityEngine.Material mat = new Material(Shader.Find(shader));
            mat.mainTexture = tex;

            AtlasFrame[] atlas_frames;
            Dictionary<string, AtlasSprite> atlas_sprites;
            // Fills both frame tables from the .atlas stream, and the reader is closed only after
            // that.
            SpritesUtil.stream_atlas_info_in(out atlas_frames, out atlas_sprites, br);
            
            br.Close();
            init(mat, max_sprites, atlas_frames, atlas_sprites);
        }

        public AtlasSprite atlas_sprites(string sprite_name)
        {
            // Throws KeyNotFoundException for an unknown name.
            return m_atlas_sprites[sprite_name];
        }

        public AtlasFrame atlas_frames(int index)
        {
            return m_atlas_frames[index];
        }

        public bool visible
        {
            // Toggles the renderer on the GameObject created in init; hidden sprites stay hidden
            // either way.
            get { return m_sprite_renderer.renderer.enabled; }
            set { m_sprite_renderer.renderer.enabled = value; }
        }

        public int layer
        {
            get { return m_sprite_renderer.layer; }
            set { m_sprite_renderer.layer = value; }
        }

        public int num_sprites
        {
            get { return m_sprite_info.Count; }
        }

        /// <summary>
        /// Fixed at max_sprites, the largest number of sprites add will accept.
        /// </summary>
        public int capacity
        {
            get { return m_sprite_info.Capacity; }
        }

        public State states(int index)
        {
            return m_sprite_info[index];
        }

        /// <summary>
        /// returns index of added object
        /// </summary>
        public int add(State info)
        {
            // At capacity the sprite is refused with -1, because the vertex arrays cannot grow.
            if (m_sprite_info.Count == m_sprite_info.Capacity)
            {
                Debug.LogError("not enouch capcity for new sprite");
                return -1;
            }

            m_sprite_info.Add(info);
            int i = m_sprite_info.Count - 1;
            // The new sprite takes the next free slot, so its vertices are written at 4 * (Count -
            // 1).
            update_sprite_verts(i,info);

            return i;
        }

        public void modify(int index, State info)
        {
            // index must be below num_sprites, otherwise the list throws
            // ArgumentOutOfRangeException.
            m_sprite_info[index] = info;
            update_sprite_verts(index, info);
        }

        public void modify(int index, Vector3 position, Vector3 direction, float size)
        {
            // State is a struct, so the copy is edited and then written back through modify.
            State info = m_sprite_info[index];
            info.position = position;
            info.direction = direction;
            info.size = size;
            modify(index, info);
        }

        public void remove(int index)
        {
            // Later sprites shift down one place, so indices callers hold for them become stale.
            // For example, removing index 1 of 5 rewrites slots 1 to 3 from the former sprites 2
            // to 4 and clears slot 4.
            m_sprite_info.RemoveAt(index);
            for (int i = index; i < m_sprite_info.Count; ++i)
            {
                update_sprite_verts(i, m_sprite_info[i]);
            }
            // Count after removal is the old last slot, which is now unused.
            remove_sprite_verts(m_sprite_info.Count);
        }

        public static Sprites create_single_sprite(Material mat, float size, Vector3 position)
        {
            // Passing the texture's own size makes u = v = 1, so frame 0 covers the whole texture.
            Sprites s = new Sprites(mat, mat.mainTexture.width, mat.mainTexture.height, 1);
            State info = new State();
            info.atlas_frame = 0;
            info.size = size;
            info.position = position;
            info.color = Color.white;
            s.add(info);
            return s;
        }

        void init(Material mat, int max_sprites, AtlasFrame[] atlas_frames, Dictionary<string, AtlasSprite> atlas_sprites)
        {
            m_atlas_frames = atlas_frames;
            // Capacity is set to max_sprites and never changes afterwards.
            m_sprite_info = new List<State>(max_sprites);
            int vert_sz = max_sprites * 4;
            m_vertex_positions = new Vector3[vert_sz];
            m_vertex_tcoords = new Vector2[vert_sz];
            m_vertex_colors = new Color[vert_sz];
            // Unused slots stay at the origin, where their triangles have zero area.
            for (int i = 0; i < vert_sz; ++i)
            {
                m_vertex_positions[i] = Vector3.zero;
                m_vertex_tcoords[i] = Vector2.zero;
                m_vertex_colors[i] = Color.white;
            }
            m_atlas_sprites = atlas_sprites;
            m_material = mat;
            m_dirty = true;

            // Hands this instance to SpritesRenderer.create, whose returned GameObject is what
            // visible and layer act on.
            m_sprite_renderer = SpritesRenderer.create(this);
        }

        void update_sprite_verts(int index, State info)
        {
            int sprite_vert_beg = index * 4;

            // visible?
            if (!info.hidden)
            {
                // tmp variables to make lines shorter
                AtlasFrame af = m_atlas_frames[info.atlas_frame];
                // Half extents: a 32x16 frame at size 2 gives hw = 32 and hh = 16.
                float hw = af.width * info.size2.x * 0.5f;
                float hh = af.height * info.size2.y * 0.5f;
                Vector3 dir_forward = info.direction != Vector3.zero ? info.direction : Vector3.up;
                // Rotates forward by -90 degrees in the XY plane: up (0,1,0) gives side (1,0,0);
                // direction is not normalised, so its length also scales the quad.
                Vector3 dir_side = new Vector3(dir_forward.y, -dir_forward.x, 0);

                // calculate quad verts
                Vector3 center = info.position + dir_forward * -af.pivot.y + dir_side * -af.pivot.x;
                // The pivot offset above uses the unscaled directions, so it is not multiplied by
                // size.
                dir_forward *= hh;
                dir_side *= hw;
                // With center at the origin, up as forward and hw = 32, hh = 16, v00 = (-32,-16,0)
                // and v11 = (32,16,0); 0, 1, 2, 3 are the lower-left, lower-right, upper-left and
                // upper-right corners.
                Vector3 v00 = -dir_side + -dir_forward + center;
                Vector3 v10 = +dir_side + -dir_forward + center;
                Vector3 v01 = -dir_side + +dir_forward + center;
                Vector3 v11 = +dir_side + +dir_forward + center;

                // store calculated verts
                m_vertex_positions[sprite_vert_beg + 0] = v00;
                m_vertex_positions[sprite_vert_beg + 1] = v10;
                m_vertex_positions[sprite_vert_beg + 2] = v01;
                m_vertex_positions[sprite_vert_beg + 3] = v11;
                // UVs follow the same corner order, spanning the frame's rectangle from
                // tcoords.x,y to x+width, y+height.
                m_vertex_tcoords[sprite_vert_beg + 0] = new Vector2(af.tcoords.x, af.tcoords.y);
                m_vertex_tcoords[sprite_vert_beg + 1] = new Vector2(af.tcoords.x + af.tcoords.width, af.tcoords.y);
                m_vertex_tcoords[sprite_vert_beg + 2] = new Vector2(af.tcoords.x, af.tcoords.y + af.tcoords.height);
                m_vertex_tcoords[sprite_vert_beg + 3] = new Vector2(af.tcoords.x + af.tcoords.width, af.tcoords.y + af.tcoords.height);
                m_vertex_colors[sprite_vert_beg + 0] = info.color;
                m_vertex_colors[sprite_vert_beg + 1] = info.color;
                m_vertex_colors[sprite_vert_beg + 2] = info.color;
                m_vertex_colors[sprite_vert_beg + 3] = info.color;
            }
            else
            {
                // All four corners collapse to one distant point, so the triangles have zero area;
                // UVs and colours are left as they were.
                Vector3 ignore = new Vector3(9999999.0f, 9999999.0f, 9999999.0f);
                m_vertex_positions[sprite_vert_beg + 0] = ignore;
                m_vertex_positions[sprite_vert_beg + 1] = ignore;
                m_vertex_positions[sprite_vert_beg + 2] = ignore;
                m_vertex_positions[sprite_vert_beg + 3] = ignore;
            }

            m_dirty = true;
        }

        void remove_sprite_verts(int index)
        {
            // Resets the slot to the same zeroed state init gives unused slots.
            int sprite_vert_beg = index * 4;
            for (int i = 0; i < 4; ++i)
            {
                m_vertex_positions[sprite_vert_beg + i] = Vector3.zero;
                m_vertex_tcoords[sprite_vert_beg + i] = Vector2.zero;
                m_vertex_colors[sprite_vert_beg + i] = Color.white;
            }
            m_dirty = true;
        }

        #region methods used by renderer
        public void set_mesh_material(MeshFilter mesh_filter)
        {
            mesh_filter.renderer.material = m_material;
        }

        public void update_mesh_indexes(MeshFilter mesh_filter)
        {
            // Uses sharedMesh, so the indices are set on the mesh asset that the filter shares.
            Mesh m = mesh_filter.sharedMesh;
            int capacity = m_sprite_info.Capacity;
            // Indices are built for every slot up to capacity, not just the used ones, so they
            // need the full max_sprites * 4 vertex array already on the mesh.
            int[] triangles_tmp = new int[capacity * 6];

            for (int i = 0; i < capacity; ++i)
            {
                int tri_beg = i * 6;
                int sprite_vert_beg = i * 4;
                // Two triangles per quad, (0,2,3) and (0,3,1), both using the corner order from
                // update_sprite_verts.
                triangles_tmp[tri_beg + 0] = sprite_vert_beg + 0;
                triangles_tmp[tri_beg + 1] = sprite_vert_beg + 2;
                triangles_tmp[tri_beg + 2] = sprite_vert_beg + 3;
                triangles_tmp[tri_beg + 3] = sprite_vert_beg + 0;
                triangles_tmp[tri_beg + 4] = sprite_vert_beg + 3;
                triangles_tmp[tri_beg + 5] = sprite_vert_beg + 1;
            }

            m.triangles = triangles_tmp;
        }

        // throws a warning if called every frame whether or not there is anything to update
        // only update when m_dirty flag is flipped
        public void update_mesh_vertices(MeshFilter mesh_filter)
        {
            if (m_dirty)
            {
                Mesh m = mesh_filter.sharedMesh;
                // The whole arrays are copied each time, including unused slots; m_dirty starts
                // true, so the first call always uploads.
                m.vertices = m_vertex_positions;
                m.uv = m_vertex_tcoords;
                m.colors = m_vertex_colors;
                // Bounds are recomputed so that culling uses the current vertex positions.
                m.RecalculateBounds();
                m_dirty = false;
            }
        }
        #endregion // methods used by renderer


        /// <summary>
        /// identifies a frame containined inside a texture atlas
        /// </summary>
        public struct AtlasFrame
        {
            /// <summary>
            /// UV rectangle of the frame inside the atlas texture.
            /// </summary>
            public Rect tcoords;
            /// <summary>
            /// Offset subtracted from position along side (x) and forward (y), in world units that
            /// size does not scale.
            /// </summary>
            public Vector2 pivot;
            /// <summary>
            /// Frame size before scaling; multiplied by size2 to get the quad's extent.
            /// </summary>
            public float width;
            public float height;
        }

        /// <summary>
        /// identifies a range of AtlasFrames that make up a sprite animation
        /// </summary>
        public struct AtlasSprite
        {
            /// <summary>
            /// First index into the AtlasFrame array and the number of consecutive frames from
            /// there.
            /// </summary>
            public int atlas_frame_beg;
            public int atlas_frame_count;
        }

        /// <summary>
        /// sprite layout information
        /// </summary>
        public struct State
        {
            /// <summary>
            /// index into array of AtlasFrames
            /// </summary>
            public int atlas_frame;

            /// <summary>
            /// perpendicular to this will be the positive x axis if not UnitVector(0,0,0) else will be UnitVector(0,1,0)
            /// </summary>
            public Vector3 direction;

            public Vector3 position;

            public Color color;

            public bool hidden;

            /// <summary>
            /// size.x is scale of x-dimention, size.y is scale for y dimension
            /// </summary>
            public Vector2 size2;

            /// <summary>
            /// both x and y dimentions will scaled the same.
            /// </summary>
            public float size
            {
                // Reading gives the larger axis, so after a non-uniform size2 such as (2,3), size
                // reads 3; writing sets both axes.
                get { return Mathf.Max(size2.x,size2.y); }
                set { size2.x = value; size2.y = value; }
            }
        }
    }
}
