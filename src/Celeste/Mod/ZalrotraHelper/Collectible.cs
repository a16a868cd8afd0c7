/*
 * Places a collectible from map data that the player picks up by touching it, with an optional
 * bobbing and spinning animation. A touch goes through OnPlayer to Collect. Collect records the
 * identifier under its group in the mod's session dictionary and sets a per-item session flag.
 * Once the recorded count equals the number of distinct identifiers this entity type has for the
 * group across the map's rooms, it also sets a group flag. The sound plays only when Collect
 * reports a new pickup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.ZalrotraHelper {
    [CustomEntity("ZalrotraHelper/Collectible")]
    public class Collectible : Entity {
        // Constructor
        public Collectible(EntityData data, Vector2 offset) : this(data.Position + offset, data.Attr("groupName", ""), data.Attr("identifier", ""), data.Attr("sprite", ""), data.Attr("sfx", ""), data.Bool("bobspin", false), data.Name)
        {
        }
        // Attributes
        public string group_name;
        public string identifier;
        public SineWave sine = null;
        public string sfx;
        public float spinValue = 0f;
        public bool bobspin = false;
        public Sprite sprite;
        public bool collected = false;
        public string entityName;

        public Collectible(Vector2 pos, string group_name, string identifier, string spritePath, string sfx, bool bobspin, string entityName) : base(pos)
        {
            this.group_name = group_name;
            this.identifier = identifier;
            this.entityName = entityName;
            if (spritePath != null)
            {
                sprite = new Sprite(GFX.Game, spritePath);
                if (sprite != null)
                {
                    sprite.AddLoop("idle", "", 0.1f);
                    sprite.Play("idle");
                    sprite.CenterOrigin();
                    Add(sprite);
                    // Sizes the hitbox to the sprite and centres it on the entity's position, so a
                    // 16 by 12 sprite gives a box from -8,-6 to 8,6.
                    this.Collider = new Hitbox(sprite.Width, sprite.Height, -sprite.Width / 2f, -sprite.Height / 2f);
                }
            }

            this.sfx = sfx;
            this.bobspin = bobspin;
            if (this.bobspin)
            {
                // Frequency 2 with a randomized phase, so several collectibles in one room don't
                // bob in step.
                Add(sine = new SineWave(2f, 0f));
                sine.Randomize();
            }
            Add(new PlayerCollider(this.OnPlayer));
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
        }

        public virtual void PlaySFX()
        {
            if (sfx != null && sfx != "")
            {
                Audio.Play(sfx);
            }
        }

        public virtual void OnPlayer(Player player)
        {
            // The instance field blocks repeat touches, and Collect returns false when the
            // identifier is already stored in the session, so no sound plays for an item collected
            // earlier.
            if (!collected && Collect())
            {
                PlaySFX();
            }
        }

        /// <summary>
        /// Counts distinct identifiers, not entities: two entities of this name and group that
        /// share identifier "a" count once, matching the per-identifier list that Collect fills.
        /// </summary>
        private int CollectiblesOfThisInMap(Level level)
        {
            var roomnames = ZalrotraHelper.RoomNames(level);
            HashSet<string> uniquenames = new HashSet<string>();
            foreach (string roomname in roomnames)
            {
                foreach (EntityData data in level.Session.MapData.Get(roomname).Entities)
                {
                    if (data.Name == entityName && data.Attr("groupName") == group_name)
                    {
                        uniquenames.Add(data.Attr("identifier"));
                    }
                }
            }
            return uniquenames.Count;
        }

        public string SelfFlagString()
        {
            // For group "gems" and identifier "red" this gives "collectible_gems_red_collected".
            return "collectible_" + group_name + "_" + identifier + "_collected";
        }

        public string GroupFlagString()
        {
            return "collectible_" + group_name + "_group_collected";
        }

        public bool Collect()
        {
            var collectibles = ZalrotraHelper.Session.collectibles;
            List<string> collected;
            // Creates the group's list on its first pickup so later pickups in the group append to
            // the same list.
            var exists = collectibles.TryGetValue(group_name, out collected);
            if (!exists)
            {
                collected = new List<string>();
                collectibles.Add(group_name, collected);
            }
            if (collected.Contains(identifier))
            {
                return false;
            }
            collected.Add(identifier);
            this.collected = true;
            Level level = this.Scene as Level;
            level.Session.SetFlag(this.SelfFlagString(), true);
            // Exact equality: with three distinct identifiers in the map, the group flag is set on
            // the third new pickup.
            bool all_collected = collected.Count == CollectiblesOfThisInMap(level);
            if (all_collected)
            {
                level.Session.SetFlag(this.GroupFlagString(), true);
            }
            return true;
        }

        public virtual void UpdateBobspin()
        {
            // The vertical offset swings within two pixels either way while the horizontal scale
            // runs between -1 and 1, mirroring the sprite through zero width so it looks like a
            // spin.
            sprite.Y = sine.Value * 2.0f;
            sprite.Scale = new Vector2(sine.Value, 1f);
        }

        public override void Update()
        {
            base.Update();
            if (bobspin)
            {
                UpdateBobspin();
            }
        }

    }
}
