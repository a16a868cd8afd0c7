/*
 * Implements a lever that switches the level to the parallel universe numbered by its element.
 * Touching it with the player, or having a Solid overlap it, calls DoSwitch. DoSwitch acts only
 * when the cooldown is over and the session's universe_id differs from element. It then restarts a
 * one-second cooldown and, if a ParallelUniverseManager exists, asks it to change universe and
 * plays a cold or hot switch sound. Render shows the active or inactive pair of sprites based on
 * the same check and tints them with the manager's color for this element.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using static Celeste.Spikes;

namespace Celeste.Mod.ZalrotraHelper
{
    ///<summary> Simple switch to change "dimensions" in toybox 2 </summary>
    [CustomEntity("Zalrotra/LiminalSwitch")]
    [Tracked(false)]
    public class LiminalSwitch : Entity
    {
        public static Color[] element_colors = new Color[4]{new Color(1f, 1f, 1f), new Color(0f, 0.1f, 0.9f), new Color(0.9f, 0f, 0f), new Color(0.4f, 0.4f, 0.4f) };
        private static char[] element_fg_tiles = new char[4] { 'C', 'C', 'L', 'w' };
        private static char[] element_bg_tiles = new char[4] { 'e', 'e', 'd', '8' };
        /// <summary>
        /// The enum's values 0–3 are the numbers held in element; PlaySwitchSound compares against
        /// them.
        /// </summary>
        public enum Element
        {
            None,
            Water,
            Fire,
            Dark
        }

        /// <summary>
        /// Universe index read from the map attribute "element" (default 0). It is compared with
        /// universe_id and used to index switch_colors.
        /// </summary>
        public int element;

        public const char devorange_char = 'K';

        public Sprite active_image = new Sprite(GFX.Game, "objects/elementalToggle/active");
        public Sprite inactive_image = new Sprite(GFX.Game, "objects/elementalToggle/inactive");
        public Sprite bottom_lever_image = new Sprite(GFX.Game, "objects/elementalToggle/bottom_lever");
        public Sprite top_lever_image = new Sprite(GFX.Game, "objects/elementalToggle/top_lever");

        /// <summary>
        /// Seconds left before the switch can fire again.
        /// </summary>
        public float cooldown_timer = 0f;

        public LiminalSwitch(Vector2 position, int element) : base(position)
        {
            // 16x24 hitbox centered on the position.
            base.Collider = new Hitbox(16f, 24f, -8f, -12f);
            Add(new PlayerCollider(OnPlayer));

            base.Depth = 2000;
            this.element = element;
            this.cooldown_timer = 0f;

            // All four sprites start hidden; Render picks which two show each frame.
            foreach (Sprite image in new Sprite[] { active_image, inactive_image, bottom_lever_image, top_lever_image })
            {
                image.Visible = false;
                image.AddLoop("idle", "", 0.1f);
                image.Play("idle", restart: false, randomizeFrame: false);
                image.CenterOrigin();
                Add(image);
            }
        }

        public LiminalSwitch(EntityData data, Vector2 offset)
            : this(data.Position + offset, data.Int("element", 0))
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
        }

        public bool Activatable()
        {
            //   Inactive when on cooldown, or when already in the universe
            return (cooldown_timer <= 0f) && (ZalrotraHelper.Session.universe_id != element);
        }

        /// <summary>
        /// Water and Dark use the cold sound; None, Fire and any other number use the hot one.
        /// </summary>
        private void PlaySwitchSound(int element)
        {
            if (element == (int)Element.Water || element == (int)Element.Dark)
            {
                Audio.Play("event:/game/09_core/switch_to_cold", Position);
            }
            else
            {
                Audio.Play("event:/game/09_core/switch_to_hot", Position);
            }
        }

        private void OnPlayer(Player player)
        {
            DoSwitch();
        }

        /// <summary>
        /// Because the cooldown restarts before the manager lookup, a touch with no manager still
        /// starts the one-second lockout. The sound plays only when a manager was found.
        /// </summary>
        public void DoSwitch()
        {
            if (!Activatable()) return;
            //  start cooldown timer again and then change universes
            cooldown_timer = 1.0f;
            Level level = SceneAs<Level>();
            // Looked up in the entity list, taking the first match.
            ParallelUniverseManager manager = level.Entities.FindFirst<ParallelUniverseManager>();
            if (manager != null)
            {
                manager.ChangeUniverse(level, element);
                PlaySwitchSound(element);
            }
        }

        public Color GetColor()
        {
            // The tracked ParallelUniverseManager's switch_colors entry for element, or white when
            // there is no manager or no entry; this is called on every render.
            ParallelUniverseManager manager = SceneAs<Level>().Tracker.GetEntity<ParallelUniverseManager>();
            return manager != null && element < manager.switch_colors.Count ? manager.switch_colors[element] : Color.White;
        }

       
        //   Overrides
        
        public override void Update()
        {
            base.Update();
            //  update timer if needed
            if (cooldown_timer > 0f)
                cooldown_timer -= Engine.DeltaTime;

            //  collide with solid blocks
            if (CollideCheck<Solid>())
            {
                // A Solid overlapping the switch fires it exactly as the player does, under the
                // same cooldown and universe check.
                DoSwitch();
            }
        }
        
        public override void Render()
        {
            // Active sprite with the top lever when switchable; inactive sprite with the bottom
            // lever otherwise.
            bool activatable = Activatable();
            active_image.Visible = activatable;
            inactive_image.Visible = !activatable;
            top_lever_image.Visible = activatable;
            bottom_lever_image.Visible = !activatable;
            foreach (Sprite image in new Sprite[] { active_image, inactive_image, bottom_lever_image, top_lever_image })
            {
                // GetColor runs once per sprite, four times per render.
                image.Color = GetColor();
            }
            base.Render();
        }
    }
}
