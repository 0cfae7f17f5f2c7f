/*
 * Keeps a closed loop of 2D control points and samples a smooth tension/bias Hermite curve through
 * them by distance travelled along the loop. Each segment i runs from node i to node i+1, and its
 * shape also depends on nodes i-1 and i+2 through get_node's wrap-around indexing. Every edit, and
 * every load, ends with update_node_distances, which refreshes the cached distances that length,
 * find_node_for_dist, sample and find_closest_dist read. The loop can be saved with save and read
 * back through the BinaryReader constructor, which accepts several layouts.
 */
using UnityEngine;
using System.IO;



public class SplineLoop {
    /// <summary>
    /// Node is a value type, so a copy taken from m_nodes must be written back into the array
    /// before a change takes effect.
    /// </summary>
    struct Node {
        public Vector3 position;
        public float tension, bias;
        public float width;
        public uint flags;
        
        /// <summary>
        /// Distance along the loop from node 0 to this node. It is filled in by
        /// update_node_distances.
        /// </summary>
        public float dist_at_node;
        /// <summary>
        /// Approximate arc length of the segment from this node to the next one, with the last
        /// node's segment wrapping back to node 0.
        /// </summary>
        public float dist_to_next_node;
        
        public Node(Vector3 pos) {
            position = pos;
            tension = 0.0f;
            bias = 0.0f;
            width = 0.0f;
            flags = 0;
            
            dist_at_node = 0.0f;
            dist_to_next_node = 0.0f;
        }
        
        /// <summary>
        /// Packs x, y and width so the same spline can interpolate width along with position. z is
        /// dropped and written as 0.
        /// </summary>
        public Vector4 position_and_width {
            get {
                return new Vector4(position.x, position.y, 0, width);
            }
        }
    }
    private const int VERSION = 2;
    
    public struct NodeProperties {
        public Vector3 position;
        public float tension;
        public float bias;
        public float width;
        public uint flags;
    }
    
    public struct Sample {
        public Vector3 position;
        public Vector3 forward;
        public Vector3 right;
        public float width;
        public uint flags;
    }
    
    private Node[] m_nodes;
    
    public SplineLoop() {
        
        // The default loop is a 100 by 100 square, which has the four-node minimum that
        // delete_point enforces.
        m_nodes = new Node[4] {
            new Node(new Vector3(-50.0f, 50.0f, 0.0f)),
            new Node(new Vector3(50.0f, 50.0f, 0.0f)),
            new Node(new Vector3(50.0f, -50.0f, 0.0f)),
            new Node(new Vector3(-50.0f, -50.0f, 0.0f))
        };
        
        update_node_distances();
    }
    
    public SplineLoop(BinaryReader reader) {
        int version = reader.ReadInt32();
        
        // A leading value of 4 or more is passed to load_version_0 as the node count, and that
        // layout has no separate count field. Values 1 and 2 choose their own layouts, and any
        // other value only logs an error.
        if (version >= 4) {
            load_version_0(reader, version);
        } else if (version == 1) {
            load_version_1(reader);
        } else if (version == 2) {
            load_version_2(reader);
        } else {
            Debug.LogError("bad version: " + version);
        }
        
        // Distances are recomputed from the positions, so whatever distance values were stored in
        // the stream are overwritten.
        update_node_distances();
    }
    
    public void save(BinaryWriter writer) {
        // The layout matches load_version_2: version, count, then per node x, y, tension, bias,
        // width, flags and both distances. z is not stored.
        writer.Write(VERSION);
        int num_nodes = m_nodes.Length;
        
        writer.Write(num_nodes);
        
        for (int i = 0; i < num_nodes; i++) {
            Node node = m_nodes[i];
            
            writer.Write(node.position.x);
            writer.Write(node.position.y);
            writer.Write(node.tension);
            writer.Write(node.bias);
            writer.Write(node.width);
            writer.Write(node.flags);
            writer.Write(node.dist_at_node);
            writer.Write(node.dist_to_next_node);
        }
    }
    
    public float length {
        get {
            // Index -1 wraps to the last node. Its start distance plus its closing segment gives
            // the full loop length.
            Node last = get_node(-1);
            return last.dist_at_node + last.dist_to_next_node;
        }
    }
    
    public void insert_point_after(int index) {
        if (index < 0 || index >= m_nodes.Length) {
            Debug.LogError("index out of range.");
            return;
        }
        
        // With index equal to the last node, after wraps to node 0, so the new node is appended at
        // the end of the array and closes the loop.
        Node before = get_node(index);
        Node after = get_node(index + 1);
        // The new node sits at the midpoint of the straight chord, not on the curve, and starts
        // with zero tension, bias, width and flags.
        Node new_node = new Node(Vector3.Lerp(before.position, after.position, 0.5f));
        
        Node[] new_nodes = new Node[m_nodes.Length + 1];
        
        for (int i = 0; i <= index; i++) {
            new_nodes[i] = m_nodes[i];
        }
        
        new_nodes[index + 1] = new_node;
        
        for (int i = index + 1; i < m_nodes.Length; i++) {
            new_nodes[i + 1] = m_nodes[i];
        }
        
        m_nodes = new_nodes;
        
        update_node_distances();
    }
    
    public void delete_point(int index) {
        // When the loop has four nodes or fewer, this only logs a message and leaves the nodes
        // unchanged.
        if (m_nodes.Length <= 4) {
            Debug.Log("Too few points to delete -- must have at least 4 points");
            return;
        }
        
        Node[] new_nodes = new Node[m_nodes.Length - 1];
        
        for (int i = 0; i < index; i++) {
            new_nodes[i] = m_nodes[i];
        }
        
        for (int i = index + 1; i < m_nodes.Length; i++) {
            new_nodes[i - 1] = m_nodes[i];
        }
        
        m_nodes = new_nodes;
        
        update_node_distances();
    }
    
    public void set_node_properties(int index, NodeProperties properties) {
        // z is forced to 0 because the loop lives in the XY plane.
        properties.position.z = 0.0f;
        Node node = get_node(index);
        node.position = properties.position;
        node.tension = properties.tension;
        node.bias = properties.bias;
        node.width = properties.width;
        node.flags = properties.flags;
        m_nodes[index] = node;
        
        // Moving one node changes the shape of the four segments that use it, so every distance is
        // recomputed.
        update_node_distances();
    }
    
    public NodeProperties node_properties(int index) {
        Node node = m_nodes[index];
        return new NodeProperties() {
            position = node.position,
            tension = node.tension,
            bias = node.bias,
            width = node.width,
            flags = node.flags
        };
    }
    
    public float dist_at_node(int index) {
        return m_nodes[index].dist_at_node;
    }
    
    public float dist_to_next_node(int index) {
        return m_nodes[index].dist_to_next_node;
    }
    
    public int node_count {
        get {
            return m_nodes.Length;
        }
    }
    
    public Sample sample(float dist) {
        int node_index = find_node_for_dist(dist);
        Node node = get_node(node_index);
        // C# % keeps the sign of dist, so a negative dist gives a negative value here.
        // find_node_for_dist logs an error in that case.
        double node_dist = (double)dist % (double)length;
        // Maps the distance to the segment parameter t as if t were proportional to arc length.
        // For example, at 5 into a segment that is 20 long, t is 0.25. Clamping keeps t in the 0
        // to 1 range.
        float t = Mathf.Clamp01((float)((node_dist - node.dist_at_node) / node.dist_to_next_node));
        Vector4 v00 = get_node(node_index - 1).position_and_width;
        Vector4 v0 = node.position_and_width;
        Vector4 v1 = get_node(node_index + 1).position_and_width;
        Vector4 v11 = get_node(node_index + 2).position_and_width;
        Vector4 v = lerp_cubic_spline(v00, v0, v1, v11, t, node.tension, node.bias);
        // The forward direction comes from a finite difference with the point 0.01 further along
        // in t.
        Vector4 v_1 = lerp_cubic_spline(v00, v0, v1, v11, t + 0.01f, node.tension, node.bias);
        Vector3 sample_position = v;
        Vector3 sample_position_1 = v_1;
        Vector3 forward = (sample_position_1 - sample_position).normalized;
        return new Sample() {
            position = sample_position,
            forward = forward,
            right = new Vector3(forward.y, -forward.x, 0.0f),
            width = v.w,
            flags = node.flags
        };
    }
    
    public float find_closest_dist(Vector3 pos) {
        // Points are first moved into this node's frame, and the segment lies in the XY plane.
        pos.z = 0.0f;
        
        int node_index = find_closest_node_segment(pos);
        
        Node node = get_node(node_index);
        
        Vector3 v00 = get_node(node_index - 1).position - node.position;
        Vector3 v0 = Vector3.zero;
        Vector3 v1 = get_node(node_index + 1).position - node.position;
        Vector3 v11 = get_node(node_index + 2).position - node.position;
        pos -= node.position;
        
        double lo = 0.0f;
        double hi = 1.0f;
        
        Vector3 lo_val = lerp_cubic_spline(v00, v0, v1, v11, 0, node.tension, node.bias);
        Vector3 hi_val = lerp_cubic_spline(v00, v0, v1, v11, 1, node.tension, node.bias);
        
        double lo_err = Vector3.Distance(pos, lo_val);
        double hi_err = Vector3.Distance(pos, hi_val);
        
        int iter = 32;
        
        // This is a 32-step bisection over t. Both sums share mid_err, so the test keeps whichever
        // half has the endpoint nearer to pos.
        for (int i = 0; i < iter; i++) {
            double mid = (lo + hi) / 2;
            
            Vector3 mid_val = lerp_cubic_spline(v00, v0, v1, v11, (float)mid, node.tension, node.bias);
            
            double mid_err = Vector3.Distance(pos, mid_val);
            
            double lo_guess_err = lo_err + mid_err;
            double hi_guess_err = hi_err + mid_err;
            
            if (lo_guess_err < hi_guess_err) {
                // left side is closer to target -- move it closer
                hi = mid;
                hi_val = mid_val;
                hi_err = mid_err;
            } else {
                lo = mid;
                lo_val = mid_val;
                lo_err = mid_err;
                // right side is closer to target -- move it closer
            }
        }
        
        double mid_pt = (lo + hi) / 2;
        
        // The final t is scaled linearly onto the segment's cached distance range, which uses the
        // same approximation as sample.
        return (float)(mid_pt * get_node(node_index).dist_to_next_node + get_node(node_index).dist_at_node);
    }
    
    public int find_node_for_dist(float dist) {
        // Node 0 always has distance 0, so the loop never returns -1 for a non-negative value. For
        // example, with nodes starting at 0, 10 and 25, a loop length of 40 and a dist of 52, the
        // value here is 12 and node 1 is returned.
        double local_dist = (double)dist % (double)length;
        
        if (local_dist < 0.0f) {
            Debug.LogError("find_node_for_dist: negative numbers not handled");
            return 0;
        }
        
        for (int i = 0; i < m_nodes.Length; i++) {
            if (m_nodes[i].dist_at_node > local_dist) {
                return i - 1;
            }
        }
        
        // Distances past the last node's start fall in the closing segment.
        return m_nodes.Length - 1;
    }
    
    /// <summary>
    /// This compares straight-line distance to the control points themselves, not to the curve.
    /// </summary>
    public int find_closest_node(Vector3 pos) {
        int closest_node_index = 0;
        float closest_node_dist = Vector3.Distance(get_node(0).position, pos);
        
        for (int i = 1; i < m_nodes.Length; i++) {
            float trial_closest_node_dist = Vector3.Distance(get_node(i).position, pos);
            
            if (trial_closest_node_dist < closest_node_dist) {
                closest_node_dist = trial_closest_node_dist;
                closest_node_index = i;
            }
        }
        
        return closest_node_index;
    }
    
    public int find_closest_node_segment(Vector3 pos) {
        pos.z = 0.0f;
        
        int closest_node_index = 0;
        float closest_node_dist = dist_from_segment(get_node(0).position, get_node(1).position, pos);
        
        // Segment i runs from node i to node i+1, and the last segment wraps to node 0. On a tie
        // the lower index wins.
        for (int i = 1; i < m_nodes.Length; i++) {
            float trial_closest_node_dist = dist_from_segment(get_node(i).position, get_node(i + 1).position, pos);
            
            if (trial_closest_node_dist < closest_node_dist) {
                closest_node_dist = trial_closest_node_dist;
                closest_node_index = i;
            }
        }
        
        return closest_node_index;
    }
    
    /// <summary>
    /// Each node here has one float after bias that is read and discarded, and flags and width stay
    /// 0.
    /// </summary>
    private void load_version_0(BinaryReader reader, int num_nodes) {
        m_nodes = new Node[num_nodes];
        
        for (int i = 0; i < num_nodes; i++) {
            Node node = new Node();
            // z is left at 0 because only x and y are stored.
            node.position = new Vector3();
            node.position.x = reader.ReadSingle();
            node.position.y = reader.ReadSingle();
            node.tension = reader.ReadSingle();
            node.bias = reader.ReadSingle();
            reader.ReadSingle();
            node.dist_at_node = reader.ReadSingle();
            node.dist_to_next_node = reader.ReadSingle();
            m_nodes[i] = node;
        }
    }
    
    /// <summary>
    /// This layout has flags but no width, so width stays 0.
    /// </summary>
    private void load_version_1(BinaryReader reader) {
        int num_nodes = reader.ReadInt32();
        m_nodes = new Node[num_nodes];
        
        for (int i = 0; i < num_nodes; i++) {
            Node node = new Node();
            node.position = new Vector3();
            node.position.x = reader.ReadSingle();
            node.position.y = reader.ReadSingle();
            node.tension = reader.ReadSingle();
            node.bias = reader.ReadSingle();
            node.flags = reader.ReadUInt32();
            node.dist_at_node = reader.ReadSingle();
            node.dist_to_next_node = reader.ReadSingle();
            m_nodes[i] = node;
        }
    }
    
    private void load_version_2(BinaryReader reader) {
        int num_nodes = reader.ReadInt32();
        m_nodes = new Node[num_nodes];
        
        for (int i = 0; i < num_nodes; i++) {
            Node node = new Node();
            node.position = new Vector3();
            node.position.x = reader.ReadSingle();
            node.position.y = reader.ReadSingle();
            node.tension = reader.ReadSingle();
            node.bias = reader.ReadSingle();
            node.width = reader.ReadSingle();
            node.flags = reader.ReadUInt32();
            node.dist_at_node = reader.ReadSingle();
            node.dist_to_next_node = reader.ReadSingle();
            m_nodes[i] = node;
        }
    }
    
    /// <summary>
    /// The index wraps around the loop, so -1 means the last node and n means node 0.
    /// </summary>
    private Node get_node(int index) {
        if (index >= 0) {
            return m_nodes[index % m_nodes.Length];
        } else if (index == -1) {
            return m_nodes[m_nodes.Length - 1];
        } else if (index == -2) {
            return m_nodes[m_nodes.Length - 2];
        } else if (index == -3) {
            return m_nodes[m_nodes.Length - 3];
        } else {
            int n = m_nodes.Length;
            return m_nodes[(n - (index % n)) % n];
        }
    }
    
    /// <summary>
    /// Each segment is measured as a 100-piece polyline, and the pieces are summed in double.
    /// Positions are taken relative to the node, which leaves lengths unchanged. dist_at_node
    /// accumulates the lengths of the earlier segments.
    /// </summary>
    private void update_node_distances() {
        double dist = 0;
        
        for (int i = 0; i < m_nodes.Length; i++) {
            Node node = get_node(i);
            
            Vector3 v00 = get_node(i - 1).position - node.position;
            Vector3 v0 = Vector3.zero;
            Vector3 v1 = get_node(i + 1).position - node.position;
            Vector3 v11 = get_node(i + 2).position - node.position;
            
            int num_steps = 100;
            
            Vector3 p0 = lerp_cubic_spline(v00, v0, v1, v11, 0, node.tension, node.bias);
            
            double this_length = 0;
            
            for (int j = 1; j <= num_steps; j++) {
                float t = (float)j / (float)num_steps;
                
                Vector3 p1 = lerp_cubic_spline(v00, v0, v1, v11, t, node.tension, node.bias);
                
                this_length += Vector3.Distance(p0, p1);
                
                p0 = p1;
            }
            
            node.dist_at_node = (float)dist;
            node.dist_to_next_node = (float)this_length;
            
            // The modified copy has to be stored back, because Node is a struct.
            m_nodes[i] = node;
            
            dist += this_length;
        }
    }
    
    /// <summary>
    /// Hermite interpolation from v1 (at t=0) to v2 (at t=1). The end tangents are built from the
    /// neighbouring points, scaled by tension and skewed by bias. With tension and bias both 0, m0
    /// reduces to (v2-v0)/2, which gives Catmull-Rom tangents.
    /// </summary>
    private static Vector4 lerp_cubic_spline(Vector4 v0, Vector4 v1, Vector4 v2, Vector4 v3, float t, float tension, float bias) {
        float t2 = t * t;
        float t3 = t * t * t;
        
        Vector4 m0 = (v1 - v0) * (1.0f + bias) * (1.0f - tension) / 2.0f +
                              (v2 - v1) * (1.0f - bias) * (1.0f - tension) / 2.0f;
                              
        Vector4 m1 = (v2 - v1) * (1.0f + bias) * (1.0f - tension) / 2.0f +
                              (v3 - v2) * (1.0f - bias) * (1.0f - tension) / 2.0f;
        
        // These are the four cubic Hermite basis weights. At t=0 only a0 is 1, and at t=1 only a3
        // is 1.
        float a0 = 2 * t3 - 3 * t2 + 1;
        float a1 = t3 - 2 * t2 + t;
        float a2 = t3 - t2;
        float a3 = -2 * t3 + 3 * t2;
        
        return a0*v1 + a1*m0 + a2*m1 + a3*v2;
    }
    
    /// <summary>
    /// Returns the distance from pt to the segment running from v0 to v1.
    /// </summary>
    public static float dist_from_segment(Vector3 v0, Vector3 v1, Vector3 pt) {
        Vector3 l = (v1 - v0).normalized;
        
        float proj_dist = Vector3.Dot(l, pt - v0);
        // Points behind v0 are measured to v0 itself.
        if (proj_dist < 0.0f) {
            return Vector3.Distance(pt, v0);
        } else if (proj_dist > Vector3.Distance(v0, v1)) {
            // Points beyond v1 return infinity, so this segment never wins for them in
            // find_closest_node_segment. The segment that starts at v1 handles such points
            // instead.
            return Mathf.Infinity;
        } else {
            // The perpendicular distance is measured between the point's offset from v0 and that
            // offset's projection onto the segment direction.
            return Vector3.Distance(pt - v0, l * proj_dist);
        }
    }
}
