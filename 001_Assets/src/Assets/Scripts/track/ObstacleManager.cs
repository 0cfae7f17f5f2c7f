/*
 * Builds a track's obstacles and powerups from the track's obstacle list and keeps their sprites
 * in step with the game objects behind them. The constructor loads the sprite atlas and hands each
 * obstacle to place_obstacle, which picks a position and size and routes by type. Surface hazards
 * only paint a sprite and mark a layer of the track's surface map. Barrels become physics bodies
 * listed in m_sprite_objects, and powerups become triggers listed in m_powerup_objects. update
 * must run every frame so sprites follow their objects and powerup shrink, cooldown and pulsing
 * advance; on_powerup_callback gates trigger hits before they reach the caller's callback.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System;
using eltero;

namespace track {
    public class ObstacleManager
    {
        /// <summary>
        /// Values before Powerups_Start run from 0 to 11 and later ones from 1025, so the two
        /// groups never overlap; Obstacles_Start (0) also serves as the not-found result of
        /// get_obstacle_type.
        /// </summary>
        public enum ObstacleType {
            Obstacles_Start,
            Water,
            Oil,
            Ice,
            Mud,
            Gravel,
            SnowDrift,
            Barrel,
            OilBarrel,
            ToxicWasteBarrel,
            Cone,
            ChickenCrate,
            Powerups_Start = 1024,
            SpeedBoost,
            Ramp,
            Coin
        };

        /// <summary>
        /// Chooses the collider shape: Circle uses the radius directly, Square builds a box whose
        /// sides are twice the radius.
        /// </summary>
        private enum ColliderType {
            Circle,
            Square,
        }

        private struct OilBarrel {
            public GameObject barrel_obj;
            public int barrel_sprite_ind;
            public int oil_spill_sprite_ind;
            public Vector3 spill_velocity;
            public float size_velocity;
        };

        /// <summary>
        /// Links an obstacle type to its game object and to the index returned by m_sprites.add,
        /// which update uses to move the sprite.
        /// </summary>
        private struct SpriteObject {
            public ObstacleType type;
            public GameObject obj;
            public int sprite_ind;
        }

        /// <summary>
        /// A class rather than a struct, so update and on_powerup_callback can change time_inactive
        /// on the list entry itself while looping over it.
        /// </summary>
        private class PowerupObject {
            public SpriteObject sprite_object;
            /// <summary>
            /// Cooldown in seconds that starts after the player triggers the powerup; 0 means it
            /// never goes inactive.
            /// </summary>
            public float dissapear_time;
            /// <summary>
            /// Seconds left in the cooldown; while above zero the sprite shrinks and triggers from
            /// the player are ignored.
            /// </summary>
            public float time_inactive;
            /// <summary>
            /// Sprite size at rest, taken at placement, which update shrinks from, pulses around
            /// and restores.
            /// </summary>
            public float base_size;
            public bool oscillate;
        }

        public delegate void ColliderCallback(ObstacleType obstacle_type, GameObject obj, Collider2D collider);

        /// <summary>
        /// Every sprite and game object placed here uses this z, and update writes it back each
        /// frame.
        /// </summary>
        const float s_z_offset = 13;

        // Barrel defs
        const float BARREL_RADIUS = 1.0f;


        /// <summary>
        /// One sprite batch holds all obstacle sprites; each sprite_ind stored below is an index
        /// into it.
        /// </summary>
        Sprites m_sprites;
        ColliderCallback m_callback;
        Sprites.AtlasSprite m_water_sprite;
        Sprites.AtlasSprite m_oil_sprite;
        Sprites.AtlasSprite m_mud_sprite;
        Sprites.AtlasSprite m_gravel_sprite;
        Sprites.AtlasSprite m_barrel_sprite;
        Sprites.AtlasSprite m_speedboost_sprite;
        Sprites.AtlasSprite m_ramp_sprite;
        Sprites.AtlasSprite m_coin_sprite;
        List<SpriteObject> m_sprite_objects;
        List<PowerupObject> m_powerup_objects;

        /// <summary>
        /// Each listed obstacle is projected onto the spline to get a track distance, which
        /// place_obstacle uses to sample the track's position and orientation there.
        /// </summary>
        public ObstacleManager(Track track, float obstacle_start_dist, float obstacle_end_dist, ColliderCallback callback) {
            m_sprite_objects = new List<SpriteObject>();
            m_powerup_objects = new List<PowerupObject>();
            m_callback = callback;

            setup_sprites();

            for (int i = 0; i < track.obstacle_count; ++i) {
                Track.Obstacle obstacle = track.obstacle(i);
                float dist = track.spline.find_closest_dist(obstacle.position);
                place_obstacle(track, dist, obstacle.type, obstacle.position, obstacle.size);
            }
        }

        /// <summary>
        /// Copies only x and y from each object, so barrels pushed by physics carry their sprites
        /// with them.
        /// </summary>
        public void update(float delta_time) {
            foreach (SpriteObject so in m_sprite_objects) {
                Sprites.State state = m_sprites.states(so.sprite_ind);
                state.position = new Vector3(so.obj.transform.position.x, so.obj.transform.position.y, s_z_offset);
                m_sprites.modify(so.sprite_ind, state);
            }

            foreach (PowerupObject po in m_powerup_objects) {
                Sprites.State state = m_sprites.states(po.sprite_object.sprite_ind);
                // The shrink rate is 0.95 × base_size per second, clamped at 0; with a 5 s
                // cooldown the sprite is gone after about 1.05 s and comes back at full size when
                // the countdown ends.
                if (po.time_inactive > 0) {
                    po.time_inactive = Mathf.Max(0.0f, po.time_inactive - delta_time);
                    if (po.time_inactive > 0) {
                        state.size = Mathf.Max(0.0f, state.size - delta_time * 0.95f * po.base_size);
                    }
                    else
                        state.size = po.base_size;
                }
                else if (po.oscillate) {
                    // Pulses by ±25% of base size at 10 rad/s of game time; a base size of 0.4
                    // swings between 0.3 and 0.5.
                    state.size = po.base_size + Mathf.Sin(Time.time * 10) * (po.base_size * 0.25f);
                }
                state.position = new Vector3(po.sprite_object.obj.transform.position.x, po.sprite_object.obj.transform.position.y, s_z_offset);
                m_sprites.modify(po.sprite_object.sprite_ind, state);
            }
        }

        /// <summary>
        /// Linear search over both lists; returns Obstacles_Start when the object is not one this
        /// manager made.
        /// </summary>
        public ObstacleType get_obstacle_type(GameObject obj) {
            foreach (SpriteObject so in m_sprite_objects) {
                if (so.obj == obj)
                    return so.type;
            }
            foreach (PowerupObject po in m_powerup_objects) {
                if (po.sprite_object.obj == obj)
                    return po.sprite_object.type;
            }
            return ObstacleType.Obstacles_Start;
        }

        void setup_sprites() {
            // Sprites are found by name in the atlas; the speed boost uses the atlas entry named
            // "speedup".
            m_sprites = new Sprites(Path.Combine("obstacles", "obstacles"), 1024, "Unlit/Transparent");
            m_water_sprite = m_sprites.atlas_sprites("water");
            m_oil_sprite = m_sprites.atlas_sprites("oil");
            m_mud_sprite = m_sprites.atlas_sprites("mud");
            m_gravel_sprite = m_sprites.atlas_sprites("gravel");
            m_barrel_sprite = m_sprites.atlas_sprites("barrel");
            m_speedboost_sprite = m_sprites.atlas_sprites("speedup");
            m_ramp_sprite = m_sprites.atlas_sprites("ramp");
        }

        void place_obstacle(Track track, float track_dist, ObstacleType obstacle_type, Vector2 explicit_pos = new Vector2(), float explicit_size = 0) {
            // An obstacle counts as explicit if it has a non-zero position or a positive size, so
            // one at exactly (0,0) with size 0 falls back to the computed position and a random
            // size.
            bool explicit_obstacle = explicit_pos != Vector2.zero || explicit_size > 0;
            TrackSpline.Sample track_sample = track.spline.sample(track_dist);
            // Non-explicit obstacles get a random size between 4 and 5, used as the radius of
            // surface hazards.
            float size = explicit_obstacle ? explicit_size : (UnityEngine.Random.Range(4f, 5f));
            if (!explicit_obstacle) {
                explicit_pos = random_lat_position(track_sample, size);
            }
            // Types without a case here (for example Ice, Cone or Coin) place nothing.
            switch (obstacle_type) {
                case ObstacleType.Water:
                    place_track_surface_obstacle(track, (int)Track.SurfaceMap.Layer.WATER, explicit_pos, size, m_water_sprite);
                    break;
                case ObstacleType.Oil:
                    place_track_surface_obstacle(track, (int)Track.SurfaceMap.Layer.OIL, explicit_pos, size, m_oil_sprite);
                    break;
                case ObstacleType.Mud:
                    place_track_surface_obstacle(track, (int)Track.SurfaceMap.Layer.MUD, explicit_pos, size, m_mud_sprite);
                    break;
                case ObstacleType.Gravel:
                    place_track_surface_obstacle(track, (int)Track.SurfaceMap.Layer.GRAVEL, explicit_pos, size, m_gravel_sprite);
                    break;
                case ObstacleType.Barrel:
                    if (explicit_obstacle) {
                        place_barrel(explicit_pos);
                    }
                    else {
                        // Non-explicit barrels use a random pattern anchored at this track
                        // distance instead of a single barrel.
                        place_barrels(track, track_sample, track_dist);
                    }
                    break;
                case ObstacleType.SpeedBoost:
                    place_speedboost(track, track_sample, explicit_pos, track_dist);
                    break;
                case ObstacleType.Ramp:
                    place_ramp(track, track_sample, explicit_pos, track_dist);
                    break;
            }
        }

        void place_barrel(Vector3 position)
        {
            // Barrels are heavy (mass 100) with drag 1 on both motion and rotation, so a hit
            // pushes them and they then slow down.
            place_collidable_obstacle(ObstacleType.Barrel, position, ColliderType.Circle,
                BARREL_RADIUS, m_barrel_sprite, 100, 1);
        }

        void place_barrels(Track track, TrackSpline.Sample sample, float track_dist) {            
            float rValue = UnityEngine.Random.value;
            // Split of one random value: below 0.4 a column (40%), below 0.8 a wall (40%),
            // otherwise one barrel (20%).
            if (rValue < 0.4f) {
                // barrel column
                int count = 4;
                float lat_pos = random_lat_position_f(sample, 1);
                float dist = track_dist;
                for (int i = 0; i < count; ++i) {
                    TrackSpline.Sample bsample = track.spline.sample(dist);
                    place_barrel(bsample.position + sample.right*lat_pos);
                    // Column barrels are 3 units apart along the spline, each re-sampled so the
                    // column follows curves, but all use the first sample's right vector for the
                    // side offset.
                    dist += 3;
                }
            }
            else if (rValue < 0.8f) {
                // barrel wall
                float d = -track.spline.default_track_width + 2;
                // Barrels 4 units apart across the track, keeping 2 units from each edge; with
                // width 10, d takes -8, -4, 0 and 4 (8 is not below 8), so four barrels.
                for (float d_end = track.spline.default_track_width - 2; d < d_end; d += 4) {
                    place_barrel(sample.position + sample.right * d);
                }
            }
            else {
                // random barrel
                place_barrel(random_lat_position(sample, 1));                
            }
        }

        void place_speedboost(Track track, TrackSpline.Sample sample, Vector3 position, float track_dist) {
            // Speed boosts face up, pulse, and go inactive for 5 s after the player takes one.
            place_powerup_obstacle(position, Vector3.up, ObstacleType.SpeedBoost,
                ColliderType.Circle, 3, m_speedboost_sprite, 5, true);
        }

        void place_ramp(Track track, TrackSpline.Sample sample, Vector3 position, float track_dist) {
            // Ramps face along the track and use a disappear time of 0, so every pass by the
            // player fires the callback.
            place_powerup_obstacle(position, sample.forward, ObstacleType.Ramp,
                ColliderType.Square, 3, m_ramp_sprite, 0, false);
        }

        void place_coin(Track track, TrackSpline.Sample sample, Vector3 position, float track_dist) {
        }

        void place_track_surface_obstacle(Track track, int layer, Vector3 position, float radius, Sprites.AtlasSprite sprite) {
            // Picks one frame at random from the sprite's frame range, so repeated hazards of one
            // kind can look different.
            int frame = (sprite.atlas_frame_beg + (int)(UnityEngine.Random.value * sprite.atlas_frame_count));

            Sprites.State state = new Sprites.State();
            state.atlas_frame = frame;
            // Size is the diameter divided by the frame's width; radius 4.5 on a 128-wide frame
            // gives 9/128 ≈ 0.07.
            state.size = (radius * 2) / (m_sprites.atlas_frames(frame).width);
            state.position = new Vector3(position.x, position.y, s_z_offset);
            m_sprites.add(state);

            // The surface area is half a unit smaller in radius than the sprite, but never below
            // 0.5: radius 4.5 marks 4.0, radius 0.8 marks 0.5.
            float r = Mathf.Max(0.5f, radius - 0.5f);
            track.surface.modify(layer, position, r, true);
        }

        void place_collidable_obstacle(ObstacleType obstacle_type, Vector3 position, ColliderType collider_type, float radius, Sprites.AtlasSprite sprite, float mass, float drag) {
            // barrel
            Sprites.State state = new Sprites.State();
            state.atlas_frame = sprite.atlas_frame_beg;
            state.size = (radius * 2) / (m_sprites.atlas_frames(sprite.atlas_frame_beg).width);
            state.position = new Vector3(position.x, position.y, s_z_offset);
            int barrel_sprite_ind = m_sprites.add(state);
            // The object is renamed to the obstacle type at once, so the name passed here is only
            // temporary.
            GameObject barrel_obj = new GameObject("obstacle");
            barrel_obj.transform.position = new Vector3(position.x, position.y, s_z_offset);
            barrel_obj.name = obstacle_type.ToString();
            // One new material per obstacle, shared by whichever collider is added below.
            PhysicsMaterial2D pmat = new PhysicsMaterial2D();
            pmat.bounciness = 9;
            Rigidbody2D rb = barrel_obj.AddComponent<Rigidbody2D>();
            rb.mass = mass;
            rb.drag = drag;
            rb.angularDrag = drag;
            switch (collider_type) {
                case ColliderType.Circle: {
                        CircleCollider2D barrel_collider = barrel_obj.AddComponent<CircleCollider2D>();
                        barrel_collider.radius = radius;
                        barrel_collider.sharedMaterial = pmat;
                    }
                    break;
                case ColliderType.Square: {
                        BoxCollider2D box_collider = barrel_obj.AddComponent<BoxCollider2D>();
                        box_collider.size = new Vector2(radius * 2, radius * 2);
                        box_collider.sharedMaterial = pmat;
                    }
                    break;
            }
            
            // Tags the object with its type so code handling collisions can read it from the
            // object itself.
            TrackObstacleType tst = barrel_obj.AddComponent<TrackObstacleType>();
            tst.type = obstacle_type;
            SpriteObject spriteObj = new SpriteObject { type = obstacle_type, obj = barrel_obj, sprite_ind = barrel_sprite_ind };
            // Registering here is what makes update move the sprite with the physics body.
            m_sprite_objects.Add(spriteObj);
        }

        void place_powerup_obstacle(Vector3 position, Vector3 direction, ObstacleType obstacle_type, ColliderType collider_type, float radius, Sprites.AtlasSprite sprite, float disappear_time, bool oscillate) {
            Sprites.AtlasFrame frame = m_sprites.atlas_frames(sprite.atlas_frame_beg);
            Sprites.State state = new Sprites.State();
            state.atlas_frame = sprite.atlas_frame_beg;
            state.size = (radius * 2) / (frame.width);
            state.position = new Vector3(position.x, position.y, s_z_offset);
            // Direction is set on both the sprite and the object's up vector so the graphic and
            // the trigger are rotated alike.
            state.direction = direction;
            int sprite_ind = m_sprites.add(state);
            GameObject obj = new GameObject("obstacle trigger");
            obj.transform.position = new Vector3(position.x, position.y, s_z_offset);
            obj.transform.up = direction;
            switch (collider_type) {
                case ColliderType.Circle: {
                        CircleCollider2D collider = obj.AddComponent<CircleCollider2D>();
                        collider.radius = radius;
                        collider.isTrigger = true;
                    }
                    break;
                case ColliderType.Square: {
                        BoxCollider2D collider = obj.AddComponent<BoxCollider2D>();
                        // The box width is the diameter and its height is multiplied by
                        // frame.height / frame.width.
                        collider.size = new Vector2(radius * 2, radius * 2 * (frame.height / frame.width));
                        collider.isTrigger = true;
                    }
                    break;
            }

            TrackObstacleTriggerBehaviour trigger = obj.AddComponent<TrackObstacleTriggerBehaviour>();
            // Triggers go through on_powerup_callback first, which applies cooldown and player
            // checks before the outside callback.
            trigger.callback = on_powerup_callback;
            trigger.obstacle_type = obstacle_type;

            SpriteObject spriteObj = new SpriteObject { type = obstacle_type, obj = obj, sprite_ind = sprite_ind };
            PowerupObject pub_obj = new PowerupObject (); 
            pub_obj.sprite_object = spriteObj;
            pub_obj.base_size = state.size;
            pub_obj.dissapear_time = disappear_time;
            pub_obj.time_inactive = 0;
            pub_obj.oscillate = oscillate;
            m_powerup_objects.Add(pub_obj);
        }

        /// <summary>
        /// Only a Car at index 0 consumes the powerup and starts its cooldown. Other cars pass the
        /// ramp on to the callback but nothing else, and colliders without a Car are ignored.
        /// </summary>
        void on_powerup_callback(ObstacleType obstacle_type, GameObject obj, Collider2D collider) {
            foreach (PowerupObject po in m_powerup_objects) {
                if (po.sprite_object.obj == obj) {
                    Car player_car = collider.gameObject.GetComponent<Car>();
                    if (player_car == null || player_car.state.index != 0) {
                        if (obstacle_type == ObstacleType.Ramp && player_car != null && m_callback != null) {
                            m_callback(obstacle_type, obj, collider);
                        }
                        return;
                    }
                    if (po.time_inactive <= 0) {
                        if (po.dissapear_time > 0) {
                            po.time_inactive = po.dissapear_time;
                        }
                        if (m_callback != null) {
                            m_callback(obstacle_type, obj, collider);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 for any sample, so barrel columns line up on the spline.
        /// </summary>
        static float random_lat_position_f(TrackSpline.Sample sample, float item_radius) {
            return 0;
        }

        /// <summary>
        /// Returns the sample's position for any radius, so non-explicit obstacles sit on the
        /// spline.
        /// </summary>
        static Vector3 random_lat_position(TrackSpline.Sample sample, float item_radius) {
            return sample.position;
        }
    }
}
