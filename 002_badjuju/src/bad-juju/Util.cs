namespace eltero
{
    using System;
    using System.IO;

    using UnityEngine;

    /// <summary>
    /// small helpers: time, device info, streaming assets, rect maths
    /// </summary>
    public static class Util
    {
        public enum RectEdge
        {
            TOP,
            BOTTOM,
            LEFT,
            RIGHT,
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC. The long is cast to uint unchecked, so values past
        /// uint.MaxValue wrap.
        /// </summary>
        public static uint unix_timestamp()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// name of the platform this build runs on; also the name of the platform sections in the config
        /// </summary>
        public static string GetPlatform()
        {
            return HWConfig.webplayer ? "web" : "standalone";
        }

        public static string GetDeviceType()
        {
            return SystemInfo.deviceModel;
        }

        public static string GetResolution()
        {
            // In pixels, e.g. "1024x768".
            return Screen.width + "x" + Screen.height;
        }

        public static string GetOSVersion()
        {
            return SystemInfo.operatingSystem;
        }

        public static string GetBuildVersion()
        {
            return Config.GetRootConfig("goop").GetSubConfig("init").GetString("app_version");
        }

        /// <summary>
        /// opens a file under Application.streamingAssetsPath, path relative to it
        /// </summary>
        public static BinaryReader streaming_resource_assets_binary_reader(string path)
        {
            // The caller owns the reader and must dispose it, which closes the file. A missing
            // file throws.
            return new BinaryReader(File.OpenRead(Path.Combine(Application.streamingAssetsPath, path)));
        }

        public static Texture2D load_streaming_resource_assets_texture(string path)
        {
            // The 2x2 size is only a start: LoadImage replaces it with the image's own size.
            Texture2D tex = new Texture2D(2, 2);
            tex.LoadImage(File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, path)));
            return tex;
        }

        /// <summary>
        /// which edge of a rect (centre, up direction, width across, height along up) is nearest to point;
        /// TOP is the edge behind up (met first moving along up, as a car meets a ramp turned to the track), BOTTOM the edge ahead
        /// </summary>
        public static RectEdge rect_edge_of_point(Vector2 center, Vector2 up, float width, float height, Vector2 point)
        {
            Vector2 d = point - center;
            // up turned a quarter turn clockwise: up (0,1) gives right (1,0).
            Vector2 right = new Vector2(up.y, -up.x);
            // Dividing by the half extents puts the edges at ±1, so the larger of |x| and |y|
            // picks the nearer pair of edges. Scaling up scales x and y alike, so up need not be
            // unit length. A zero width or height divides by zero.
            float x = Vector2.Dot(d, right) / (width * 0.5f);
            float y = Vector2.Dot(d, up) / (height * 0.5f);
            // Ties, the centre included, go to TOP or BOTTOM. With centre (0,0), up (0,1), width
            // 4, height 2 and point (1, 0.8): x = 0.5 and y = 0.8, so the result is BOTTOM.
            if (Mathf.Abs(y) >= Mathf.Abs(x))
            {
                return y >= 0.0f ? RectEdge.BOTTOM : RectEdge.TOP;
            }
            return x >= 0.0f ? RectEdge.RIGHT : RectEdge.LEFT;
        }

        /// <summary>
        /// rect spanning point + (x_min..x_max, y_min..y_max)
        /// </summary>
        public static Rect rect_from_point(Vector2 point, float x_min, float x_max, float y_min, float y_max)
        {
            // Point (10, 5) with x -2..3 and y -1..1 gives Rect(8, 4, 5, 2). An x_max below x_min
            // gives a negative width.
            return new Rect(point.x + x_min, point.y + y_min, x_max - x_min, y_max - y_min);
        }
    }
}
