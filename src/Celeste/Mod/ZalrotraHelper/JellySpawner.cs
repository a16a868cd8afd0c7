/*
 * Keeps a jellyfish (Glider) available at a fixed spot: once active, it spawns a new Glider beside
 * itself whenever the one it tracks in mark is no longer in the level. Carrying a Glider into its
 * 30x30 player box, or a Glider overlapping its 24x24 hitbox, activates it. Non-temporary spawners
 * record activation in a session flag keyed by entity ID and room; alwaysEnabled ones are active
 * from the start. Render picks the disabled, enabled or temporary image.
 */
using System;
using Monocle;
using MonoMod;
using Celeste;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste.Mod;
using Celeste.Pico8;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("ZalrotraHelper/JellySpawner")]
    public class JellySpawner : Entity
    {
        public bool bubble = false;
        public bool alwaysEnabled = false;
        public int ID = 0;
        public Image enabledImage;
        public Image disabledImage;
        public Image enabledTemporaryImage;
        public bool temporary = false;

        /// <summary>
        /// The Glider this spawner watches; when it disappears from the level, an active spawner
        /// replaces it.
        /// </summary>
        public Glider mark = null;

        public JellySpawner(EntityData data, Vector2 offset) : base(offset)
        {
            this.Position += data.Position;
            enabledImage = new Image(GFX.Game[data.Attr("enabledImagePath", "objects/jellySpawner/base")]);
            disabledImage = new Image(GFX.Game[data.Attr("disabledImagePath", "objects/jellySpawner/baseDisabled")]);
            enabledTemporaryImage = new Image(GFX.Game[data.Attr("enabledTemporaryImagePath", "objects/jellySpawner/temporary")]);
            bubble = data.Bool("bubble");
            alwaysEnabled = data.Bool("alwaysEnabled");
            ID = data.ID;
            Depth = 1000;
            temporary = data.Bool("temporary");
            base.Collider = new Hitbox(24f, 24f, -12f, -12f);
            base.Add(new PlayerCollider(this.OnPlayer, null, new Hitbox(30f, 30f, -15f, -15f)));
        }

        private void OnPlayer(Player player)
        {
            Level level = ZalrotraHelper.getLevelFromPlayer(player);
            // The exact-type check excludes Glider subclasses; a temporary spawner never sets its
            // flag, so each contact re-marks the held Glider.
            if (player.Holding != null && player.Holding.Entity.GetType() == typeof(Glider) && !getFlag(level))
            {
                if (!temporary)
                {
                    setFlag(level);
                }
                mark = player.Holding.Entity as Glider;
            }
        }

        public void setFlag(Level level)
        {
            // The key combines ID and room, so ID 5 in room "a-01" uses "jellySpawner_5_a-01".
            level.Session.SetFlag("jellySpawner_" + this.ID.ToString() + "_" + level.Session.Level, true);
        }

        public bool getFlag(Level level)
        {
            return level.Session.GetFlag("jellySpawner_" + this.ID.ToString() + "_" + level.Session.Level);
        }

        public bool isActive(Level level)
        {
            if (temporary)
            {
                // Nothing in this class clears mark, so a temporary spawner stays active once any
                // Glider has been marked.
                return this.mark != null;
            } else
            {
                return alwaysEnabled || getFlag(level);
            }
        }

        public override void Update()
        {
            base.Update();
            Level level = base.SceneAs<Level>();
            if (!isActive(level))
            {
                var gliders = ZalrotraHelper.entitiesOfType<Glider>(level).FindAll(x => x.CollideCheck(this));
                if (gliders.Count > 0)
                {
                    if (!temporary)
                    {
                        setFlag(level);
                    }
                    mark = gliders[0];
                }
            }
            var level_gliders = ZalrotraHelper.entitiesOfType<Glider>(level);
            // An alwaysEnabled spawner starts with mark null, which is not in the list, so it
            // spawns on its first Update.
            if (isActive(level) && !level_gliders.Contains(mark))
            {
                // Subtracting (0,-4) places the new Glider 4 px below the spawner's position.
                mark = new Glider(this.Position - new Vector2(0, -4), bubble, false);
                level.Add(mark);
                Audio.Play("event:/zalrotras_toy_box/jellyspawner_spawn", this.Position);
            }
        }
        public override void Render()
        {
            base.Render();
            var im = isActive(base.SceneAs<Level>()) ? (temporary ? enabledTemporaryImage : enabledImage) : disabledImage;
            im.Position = Position;
            im.CenterOrigin();
            im.Render();
        }
    }
}
