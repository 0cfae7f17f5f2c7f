using UnityEngine;
using System.Collections.Generic;

namespace track {
    /// Tire tracks left by skidding or oily tires: each wheel of a car marking the track in consecutive frames
    /// lays a segment; segments fade out and vanish. One mesh per tire-track material holds the segments as quads.
    public class CarTireTracksManager
    {
        private struct Mark {
            public Vector3 from;
            public Vector3 to;
            public float age;
        }

        const int WHEELS = 4;
        const float FADE_TIME = 4.0f;   // seconds for a mark to fade out
        const float MARK_WIDTH = 0.4f;
        const int MAX_MARKS = 2000;     // per material, the oldest go first
        const float Z_OFFSET = 14.0f;   // just behind the obstacles

        List<Mark>[] m_marks;
        Mesh[] m_meshes;
        Vector3[,] m_last_wheels;       // [car, wheel]: where the wheel marked last frame
        int[] m_last_material;          // per car: material of the last frame's marks, -1 if none
        bool[] m_marked;                // per car: marked since the last update

        public CarTireTracksManager(Material[] materials, int car_count) {
            m_marks = new List<Mark>[materials.Length];
            m_meshes = new Mesh[materials.Length];
            for (int i = 0; i < materials.Length; ++i) {
                m_marks[i] = new List<Mark>();
                GameObject obj = new GameObject("tire_tracks_" + i);
                m_meshes[i] = obj.AddComponent<MeshFilter>().mesh;
                obj.AddComponent<MeshRenderer>().material = materials[i];
            }
            m_last_wheels = new Vector3[car_count, WHEELS];
            m_last_material = new int[car_count];
            m_marked = new bool[car_count];
            for (int i = 0; i < car_count; ++i) {
                m_last_material[i] = -1;
            }
        }

        /// Marks the track under the four wheels of a car with the given material (0 skid, 1 oil) for this frame.
        public void car_tire_tracks(int car_ind, int material_ind, Vector3 front_right, Vector3 front_left, Vector3 rear_right, Vector3 rear_left) {
            Vector3[] wheels = { front_right, front_left, rear_right, rear_left };
            for (int w = 0; w < WHEELS; ++w) {
                if (m_last_material[car_ind] == material_ind) {
                    if (wheels[w] == m_last_wheels[car_ind, w]) {
                        continue;
                    }
                    Mark mark = new Mark();
                    mark.from = m_last_wheels[car_ind, w];
                    mark.to = wheels[w];
                    m_marks[material_ind].Add(mark);
                }
                m_last_wheels[car_ind, w] = wheels[w];
            }
            if (m_marks[material_ind].Count > MAX_MARKS) {
                m_marks[material_ind].RemoveRange(0, m_marks[material_ind].Count - MAX_MARKS);
            }
            m_last_material[car_ind] = material_ind;
            m_marked[car_ind] = true;
        }

        /// Ages and fades the marks, ends the tracks of cars that did not mark this frame, and rebuilds the meshes.
        public void update(float delta_time) {
            for (int car = 0; car < m_marked.Length; ++car) {
                if (!m_marked[car]) {
                    m_last_material[car] = -1;
                }
                m_marked[car] = false;
            }

            for (int i = 0; i < m_marks.Length; ++i) {
                List<Mark> marks = m_marks[i];
                for (int m = 0; m < marks.Count; ++m) {
                    Mark mark = marks[m];
                    mark.age += delta_time;
                    marks[m] = mark;
                }
                marks.RemoveAll(mark => mark.age >= FADE_TIME);
                build_mesh(m_meshes[i], marks);
            }
        }

        private void build_mesh(Mesh mesh, List<Mark> marks) {
            Vector3[] vertices = new Vector3[marks.Count * 4];
            Color[] colors = new Color[marks.Count * 4];
            int[] triangles = new int[marks.Count * 6];
            for (int m = 0; m < marks.Count; ++m) {
                Mark mark = marks[m];
                Vector3 dir = (mark.to - mark.from).normalized;
                Vector3 side = new Vector3(dir.y, -dir.x, 0.0f) * (MARK_WIDTH * 0.5f);
                Vector3 z = new Vector3(0.0f, 0.0f, Z_OFFSET);
                vertices[m * 4 + 0] = mark.from - side + z;
                vertices[m * 4 + 1] = mark.from + side + z;
                vertices[m * 4 + 2] = mark.to - side + z;
                vertices[m * 4 + 3] = mark.to + side + z;
                Color color = new Color(1.0f, 1.0f, 1.0f, 1.0f - mark.age / FADE_TIME);
                for (int v = 0; v < 4; ++v) {
                    colors[m * 4 + v] = color;
                }
                triangles[m * 6 + 0] = m * 4 + 0;
                triangles[m * 6 + 1] = m * 4 + 2;
                triangles[m * 6 + 2] = m * 4 + 1;
                triangles[m * 6 + 3] = m * 4 + 2;
                triangles[m * 6 + 4] = m * 4 + 3;
                triangles[m * 6 + 5] = m * 4 + 1;
            }
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
        }
    }
}
