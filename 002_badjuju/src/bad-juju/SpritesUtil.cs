namespace eltero
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    using UnityEngine;

    /// <summary>
    /// builds the atlas information Sprites draws from.
    /// An .atlas file is UTF-8 text, one entry a line, numbers in pixels of the atlas image (y up from its bottom):
    ///   size &lt;width&gt; &lt;height&gt;             (first line: the image's size)
    ///   &lt;sprite name&gt; &lt;x&gt; &lt;y&gt; &lt;w&gt; &lt;h&gt;    (one frame; a sprite's frames are its consecutive lines, in order)
    /// </summary>
    public static class SpritesUtil
    {
        public static void stream_atlas_info_in(out Sprites.AtlasFrame[] atlas_frames, out Dictionary<string, Sprites.AtlasSprite> atlas_sprites, BinaryReader br)
        {
            string[] lines = new StreamReader(br.BaseStream).ReadToEnd().Split('\n');
            List<Sprites.AtlasFrame> frames = new List<Sprites.AtlasFrame>();
            atlas_sprites = new Dictionary<string, Sprites.AtlasSprite>();
            float tex_w = 1.0f;
            float tex_h = 1.0f;
            foreach (string line in lines)
            {
                string[] f = line.Trim().Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                {
                    continue;
                }
                if (f[0] == "size")
                {
                    tex_w = num(f[1]);
                    tex_h = num(f[2]);
                    continue;
                }
                Sprites.AtlasFrame af = new Sprites.AtlasFrame();
                af.width = num(f[3]);
                af.height = num(f[4]);
                af.tcoords = new Rect(num(f[1]) / tex_w, num(f[2]) / tex_h, af.width / tex_w, af.height / tex_h);
                Sprites.AtlasSprite sprite;
                if (!atlas_sprites.TryGetValue(f[0], out sprite))
                {
                    sprite.atlas_frame_beg = frames.Count;
                    sprite.atlas_frame_count = 0;
                }
                sprite.atlas_frame_count++;
                atlas_sprites[f[0]] = sprite;
                frames.Add(af);
            }
            atlas_frames = frames.ToArray();
        }

        /// <summary>
        /// packs textures into one atlas texture (at most max_size square); one frame per texture, pivot = its center
        /// </summary>
        public static Sprites.AtlasFrame[] create_atlas(out Texture2D atlas_texture, Texture2D[] textures, Vector2[] centers, int max_size, bool make_no_longer_readable)
        {
            atlas_texture = new Texture2D(max_size, max_size);
            Rect[] rects = atlas_texture.PackTextures(textures, 0, max_size, make_no_longer_readable);
            Sprites.AtlasFrame[] frames = new Sprites.AtlasFrame[textures.Length];
            for (int i = 0; i < textures.Length; ++i)
            {
                frames[i].tcoords = rects[i];
                frames[i].pivot = centers[i];
                frames[i].width = textures[i].width;
                frames[i].height = textures[i].height;
            }
            return frames;
        }

        static float num(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
