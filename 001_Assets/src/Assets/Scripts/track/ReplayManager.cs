/*
 * Records the player car's movement as a sample every tenth fixed tick and can play such a
 * recording back. A recorder is made with the parameterless constructor and fed through
 * fixed_update_for_recording; get_recording then writes the version, the Info block and the
 * samples into a base64 string. The other constructor decodes such a string, and each call to
 * fixed_update_for_playback returns a car state blended between neighbouring samples. Writing and
 * reading must keep the same field order, because the binary stream has no field tags.
 */
using UnityEngine;
using System.IO;
using System;

namespace track {
    public class ReplayManager {
        public struct Info {
            public string goop_platform_uid;
            public string goop_user_name;
            public string car_id;
            public string track_id;
            public float track_time;
            public int obstacle_rand_seed;
        }
        /// <summary>
        /// Recording is only another name for Record, so both compare equal.
        /// </summary>
        public enum Mode {
            Record,
            Recording = Record,
            Playback,
        }
        public enum Error {
            None,
            TooManySamples,
        }
        /// <summary>
        /// Stored as five floats and one uint, 24 bytes per sample in the recording.
        /// </summary>
        private struct Sample {
            public Vector2 position;
            public float rotation;
            public float jump_altitude;
            public float total_track_dist;
            public uint flags;
        }
        const int version = 5;
        /// <summary>
        /// Samples are taken on every tenth tick, so 64000 samples cover 640000 ticks.
        /// </summary>
        const int sample_rate = 10;
        const int max_samples = 64000;


        Info m_info;
        Sample[] m_samples;
        int m_cur_sample;
        int m_cur_tick;
        Error m_error;
        Mode m_mode;

        /// <summary>
        /// Construct recording.
        /// </summary>
        public ReplayManager() {
            // The buffer is allocated at full capacity at once, and m_cur_sample counts how much
            // of it is in use.
            m_samples = new Sample[max_samples];
            m_cur_sample = 0;
            m_cur_tick = 0;
            m_mode = Mode.Record;
        }

        /// <summary>
        /// Construct playback.
        /// </summary>
        /// <param name="b64_data">A base 64 string with data from a previous recording.</param>
        public ReplayManager(string b64_data) {
            // Throws FormatException for invalid base64; load_samples throws InvalidDataException
            // for a bad sample count.
            byte[] data = Convert.FromBase64String(b64_data);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data))) {
                read_recording(reader);
            }
            m_cur_tick = 0;
            m_mode = Mode.Playback;
        }

        public Mode mode {
            get { return m_mode; }
        }

        public Error error {
            get { return m_error; }
        }

        public Info info {
            get { return m_info; }
        }

        public void fixed_update_for_recording(Car.State player_car_state, float delta_time) {
            if (m_mode == Mode.Record) {
                // The post-increment means ticks 0, 10, 20… are sampled, including the very first
                // call.
                if (m_cur_tick++ % sample_rate == 0) {
                    if (m_cur_sample < max_samples) {
                        m_samples[m_cur_sample++] = state_to_sample(player_car_state);
                    }
                    else if (m_error == Error.None) {
                        // Setting the error makes the warning appear once; later samples are
                        // silently dropped.
                        m_error = Error.TooManySamples;
                        Debug.LogWarning("*** Too many samples for recording!");
                    }
                }
            }
            else {
                Debug.LogError("*** Not in record mode");
            }
        }

        public Car.State fixed_update_for_playback(float delta_time) {
            Car.State state = new Car.State();
            if (m_mode == Mode.Playback) {
                if (m_samples != null && m_samples.Length > 0) {
                    // Each sample covers ten ticks; tick 23 blends sample 2 into sample 3 at t =
                    // 0.3.
                    int sample_ind = m_cur_tick / sample_rate;
                    if (sample_ind < m_samples.Length-1) {
                        int lerp_frame = m_cur_tick % sample_rate;
                        Sample sample = lerp(m_samples[sample_ind], m_samples[sample_ind + 1], lerp_frame / (float)sample_rate);
                        state = sample_to_state(sample);
                    }
                    else {
                        // Last one can hang for a bit.
                        float t = Mathf.Clamp((m_cur_tick / (float)sample_rate) - (m_samples.Length-2), 1, 2);
                        Sample sample = lerp(m_samples[Mathf.Max(m_samples.Length - 2, 0)], m_samples[m_samples.Length - 1], t);
                        state = sample_to_state(sample);
                    }
                }
                // The tick only advances in playback mode; with no samples a default Car.State is
                // returned.
                m_cur_tick++;
            }
            else {
                Debug.LogError("*** Not in playback mode");
            }
            return state;
        }

        public string get_recording(Info info) {
            string recording = string.Empty;
            using (MemoryStream mem_out = new MemoryStream()) {
                BinaryWriter writer = new BinaryWriter(mem_out);
                writer.Write(version);
                serialize_info(writer, info);
                save_samples(writer, m_samples, m_cur_sample);
                writer.Flush();
                int buffer_size = (int)mem_out.Length;
                byte[] buffer = new byte[buffer_size];
                // GetBuffer returns the whole internal array, which can be larger than what was
                // written, so only Length bytes are copied.
                Array.Copy(mem_out.GetBuffer(), buffer, buffer_size);
                recording = Convert.ToBase64String(buffer);
                Debug.Log("TrackReplayManager: recording is " + buffer.Length + " bytes long with " + m_cur_sample + " samples.");
            }
            // The info passed in is also kept, so the info property reflects what was last saved.
            m_info = info;
            return recording;
        }

        /// <summary>
        /// Builds a key of the form "track_reply:" + track id + ":" + car id.
        /// </summary>
        static string player_prefs_name(string player_car_id, string track_id) {
            const string prefix = "track_reply:";
            return prefix + track_id + ":" + player_car_id;
        }

        void read_recording(BinaryReader reader) {
            // Written as an int and read as a uint; both are four bytes, so the stream stays
            // aligned.
            uint read_version = reader.ReadUInt32();
            m_info = deserialize_info(reader);
            m_samples = load_samples(reader);
        }

        static void save_samples(BinaryWriter writer, Sample[] samples, int num_samples) {
            writer.Write(num_samples);
            for (int i = 0; i < num_samples; ++i) {
                Sample sample = samples[i];
                writer.Write(sample.position.x);
                writer.Write(sample.position.y);
                writer.Write(sample.rotation);
                writer.Write(sample.jump_altitude);
                writer.Write(sample.total_track_dist);
                writer.Write(sample.flags);
            }
        }

        static Sample[] load_samples(BinaryReader reader) {
            int num_samples = reader.ReadInt32();
            // The count is checked before allocating, so a corrupt header cannot request a huge
            // array; a short stream instead makes BinaryReader throw EndOfStreamException.
            if (num_samples < 0 || num_samples > max_samples) {
                throw new InvalidDataException("Replay sample count out of range: " + num_samples);
            }
            Sample[] samples = new Sample[num_samples];
            for (int i = 0; i < num_samples; ++i) {
                Sample sample = new Sample();
                sample.position.x = reader.ReadSingle();
                sample.position.y = reader.ReadSingle();
                sample.rotation = reader.ReadSingle();
                sample.jump_altitude = reader.ReadSingle();
                sample.total_track_dist = reader.ReadSingle();
                sample.flags = reader.ReadUInt32();
                samples[i] = sample;
            }
            return samples;
        }

        static Car.State sample_to_state(Sample sample) {
            Car.State state = new Car.State();
            state.position = sample.position;
            // Reverses calc_angle: a stored −π/2 gives direction (sin π/2, cos π/2) = (1, 0).
            float angle = -sample.rotation;
            state.direction = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)).normalized;
            state.jump_altitude = sample.jump_altitude;
            state.total_track_dist = sample.total_track_dist;
            return state;
        }

        static Sample state_to_sample(Car.State state) {
            Sample sample = new Sample();
            sample.position = state.position;
            sample.rotation = calc_angle(state.direction);
            sample.jump_altitude = state.jump_altitude;
            sample.total_track_dist = state.total_track_dist;
            // Flags are written as 0 for every recorded sample.
            sample.flags = 0;
            return sample;
        }

        static Sample lerp(Sample sample0, Sample sample1, float t) {
            t = Mathf.Clamp01(t);
            Sample s = new Sample();
            // Flags survive only when t is 0; any blend toward the next sample yields 0.
            if (t <= 0.0f) {
                s.flags = sample0.flags;
            }
            s.position = Vector2.Lerp(sample0.position, sample1.position, t);
            // LerpAngle takes the shorter way round, so blending 170° toward −170° passes through
            // 180° rather than 0°.
            s.rotation = Mathf.Deg2Rad * Mathf.LerpAngle(sample0.rotation * Mathf.Rad2Deg, sample1.rotation * Mathf.Rad2Deg, t);
            s.jump_altitude = Mathf.Lerp(sample0.jump_altitude, sample1.jump_altitude, t);
            s.total_track_dist = Mathf.Lerp(sample0.total_track_dist, sample1.total_track_dist, t);
            return s;
        }

        static float calc_angle(Vector3 dir) {
            // Angle from up, negative when dir points right: (1, 0) gives −π/2, (0, 1) gives 0.
            float angle = Vector2.Angle(Vector2.up, dir) * Mathf.Deg2Rad;
            return angle * -Mathf.Sign(Vector2.Dot(Vector2.right, dir));
        }

        /// <summary>
        /// Fields are read in the same order serialize_info writes them.
        /// </summary>
        static Info deserialize_info(BinaryReader reader) {
            return new Info {
                goop_platform_uid = reader.ReadString (),
	            goop_user_name = reader.ReadString (),                              
                car_id = reader.ReadString(),
                track_id = reader.ReadString(),
                track_time = reader.ReadSingle(),
                obstacle_rand_seed = reader.ReadInt32 (),                
            };
        }

        static void serialize_info(BinaryWriter writer, Info info) {
            // Null ids are written as empty strings because BinaryWriter.Write(string) throws on
            // null; car_id and track_id get no such guard and must be set.
            writer.Write(info.goop_platform_uid != null ? info.goop_platform_uid : string.Empty);
            writer.Write(info.goop_user_name != null ? info.goop_user_name : string.Empty);
            writer.Write(info.car_id);
            writer.Write(info.track_id);
            writer.Write(info.track_time);
            writer.Write(info.obstacle_rand_seed);
        }
    }

}
