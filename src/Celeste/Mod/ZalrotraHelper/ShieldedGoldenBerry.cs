using Celeste.Mod.ZalrotraHelper;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.ZalrotraHelper {
    [CustomEntity("ZalrotraHelper/ShieldedGoldenBerry")]
    [RegisterStrawberry(false, true)]
    public class ShieldedGoldenBerry:  Strawberry {//adding a shield mechanic to the golden berry that you gain when you touch it
        private List<String> rooms_seen;
        private int shieldLevel;
        private int maxShieldLevel;
        private int lowestShieldLevel;
        private Boolean recharging;
        private static Color BronzeColor = new Color(205, 127, 50);

        private VirtualRenderTarget shieldVisual;


        public ShieldedGoldenBerry(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid) {
            //since golden berries have a secret sound effect that only plays when you do the proper dashes, we need to mock to golden berry check
            new DynData<Strawberry>(this)["Golden"] = true;
            new DynData<Strawberry>(this)["Depth"] = 2000;//for an unknown reason this needs to be custom overriden

            // maxShields defaults to 1.
            maxShieldLevel = data.Int("maxShields", 1);
            recharging = false;


            // The target is twice the collider size and the radius uses the larger side. With
            // 12x10 the target is 24x20 and rad is 12.
            int width = (int)Math.Abs(Collider.Width);
            int height = (int)Math.Abs(Collider.Height);
            int rad = (width > height) ? width : height;
            shieldVisual = VirtualContent.CreateRenderTarget("Black Hole", width * 2, height * 2);
            //drawing the color      
            Engine.Graphics.GraphicsDevice.SetRenderTarget(shieldVisual);
            Engine.Graphics.GraphicsDevice.Clear(Color.Transparent);

            Draw.SpriteBatch.Begin();
            // shieldLevel is still 0 here, so the cached circle is 0.7 × rad, for example 8.4 for
            // rad 12, whatever the shield count.
            ZalrotraHelper.DrawFilledCircle(shieldVisual.Bounds.Center.ToVector2(), rad * (0.7f + 0.05f * shieldLevel), new Color(135, 206, 250, 255));
            Draw.SpriteBatch.End();
        }

        /// <summary>
        /// Spawns the berry 16 px above the player with a random ID in the current room.
        /// </summary>
        [Command("give_sbronze", "gives you a shielded golden strawb")]
        public static void CmdGiveSbronze(int maxShields) {
            Level level = Engine.Scene as Level;
            if (level != null) {
                Player player = level.Tracker.GetEntity<Player>();
                if (player != null) {
                    EntityData data = new EntityData();
                    data.Position = player.Position + new Vector2(0.0f, -16f);
                    data.ID = Calc.Random.Next();
                    data.Name = "ZalrotraHelper/ShieldedGoldenBerry";
                    data.Values = new Dictionary<string, object>();
                    data.Values["maxShields"] = maxShields;
                    level.Add(new ShieldedGoldenBerry(data, Vector2.Zero, new EntityID(level.Session.Level, data.ID)));
                }
            }
        }
        //copy of the player's death routine, used when the shield absorbs a death
        private static PlayerDeadBody ShieldBerryProtectedDie(Level level, Player player, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
            Session session = level.Session;
            bool invincible = !evenIfInvincible && SaveData.Instance.Assists.Invincible;
            // Returns null when the player is already dead, when the invincibility assist applies
            // and evenIfInvincible is false, or in the reflection fall state.
            if (!player.Dead && !invincible && player.StateMachine.State != Player.StReflectionFall) {
                player.Stop((SoundSource)ZalrotraHelper.getFieldValue(player, "wallSlideSfx"));
                if (registerDeathInStats) {
                    ++session.Deaths;
                    ++session.DeathsInCurrentLevel;
                    SaveData.Instance.AddDeath(session.Area);
                }
                ZalrotraHelper.setObjectField(player, "Dead", true);
                player.Depth = -1000000;
                player.Speed = Vector2.Zero;
                player.StateMachine.Locked = true;
                player.Collidable = false;
                player.Drop();
                if (player.LastBooster != null)
                    player.LastBooster.PlayerDied();
                // Followers are stored before the player is removed so that the death action can
                // hand them, this berry included, to the player created by the reload.
                Leader.StoreStrawberries(player.Leader);
                level.InCutscene = false;
                level.Shake(0.3f);
                Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
                PlayerDeadBody body = new PlayerDeadBody(player, direction);
                // The reload waits for the end of the frame. Strawberries are restored only after
                // it, onto the new player's leader.
                body.DeathAction = () =>
                    level.OnEndOfFrame += () => {
                        level.Reload();
                        Leader.RestoreStrawberries((Engine.Scene as Level).Tracker.GetEntity<Player>().Leader);
                    };
                level.Add(body);
                level.Remove(player);
                level.Tracker.GetEntity<Lookout>()?.StopInteracting();
                return body;
            }
            else return null;
        }
        /// <summary>
        /// Runs only for a berry that no one carries yet. Holding Grab at pickup keeps the shields
        /// and turns on recharging. Otherwise every level is zeroed and it acts as a plain golden.
        /// orig runs in both cases.
        /// </summary>
        internal static void OnPlayer(On.Celeste.Strawberry.orig_OnPlayer orig, Strawberry self, Player player) {
            if (self.Follower.Leader != null)
                return;
            if (self.GetType() == typeof(ShieldedGoldenBerry)) {

                if (Input.Grab.Check) {//this is for the bronze effect as well
                    ((ShieldedGoldenBerry)self).recharging = true;
                    //the berry is not removed here since that would void its shields;
                    //recharging itself is handled in Update()
                }
                else {
                    //void the berry 
                    ((ShieldedGoldenBerry)self).maxShieldLevel = 0;
                    ((ShieldedGoldenBerry)self).shieldLevel = 0;
                    ((ShieldedGoldenBerry)self).lowestShieldLevel = 0;
                    ((ShieldedGoldenBerry)self).recharging = false;
                }
            }
            orig(self, player);
        }

        /// <summary>
        /// Player.Die hook: the first follower whose type is exactly ShieldedGoldenBerry is
        /// checked. While it has a shield, one shield is spent and the copied death runs in place
        /// of the real one.
        /// </summary>
        internal static PlayerDeadBody ShieldedBerryCheck(On.Celeste.Player.orig_Die orig, Player player, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats) {
            

            //self is our Player
            Follower berryFollower = player.Leader.Followers.Find(x => x.Entity.GetType() == typeof(ShieldedGoldenBerry));//we search for our golden berry among the followers (berries)
            if (berryFollower != null && ((ShieldedGoldenBerry)berryFollower.Entity).IsShielded() && (evenIfInvincible || !SaveData.Instance.Assists.Invincible)) {//if the berry shield is up, then...
                ShieldedGoldenBerry berry = (ShieldedGoldenBerry)berryFollower.Entity;//we cast it back to our object
                berry.RemoveShield();//we pop the shield, so it doesn't loop
                Level level = player.Scene as Level;
                berry.Position = level.DefaultSpawnPoint;//we move it back to the spawn, because our hookreload() copy may not account for that since it's a follower
                // The caller's direction and stats flag are dropped: the body always flies along
                // +X and the death is never counted.
                return ShieldBerryProtectedDie(level, player, Vector2.UnitX, evenIfInvincible, false);//we run our own copy of the death, which doesn't add to the death count
            }
            else {
                return orig(player, direction, evenIfInvincible, registerDeathInStats);
            }
        }
        /// <summary>
        /// Every time the berry is added to a scene, its shields are refilled to the maximum and
        /// the seen rooms are forgotten.
        /// </summary>
        public override void Added(Scene scene) {
            base.Added(scene);
            shieldLevel = maxShieldLevel;
            lowestShieldLevel = shieldLevel;
            rooms_seen = new List<String>();
        }


        public override void Removed(Scene scene) {
            base.Removed(scene);
            shieldVisual.Dispose();
        }

        public override void Update() {
            base.Update();
            Level level = Scene as Level;
            String room = level.Session.Level;//this is a string that holds the name of the room we are in
            
            // A room recharges only on its first visit since Added, adding one shield capped at
            // maxShieldLevel, and only after a Grab pickup.
            if (!rooms_seen.Contains(room)) {//meaning we are entering a different room 
                rooms_seen.Add(room);
                if (recharging && shieldLevel < maxShieldLevel) {
                    shieldLevel++;
                }
            }

            //In the Added() method, we are created twice, 1 for the live room, and the other for the collected berry follower
            //However, we only want our shield effect to work for the first time except after the room is reloaded,>
            //in which case our logic should work out
            //so in order to prevent duplicate strawberries from messing with our logic, we will delete it if we detect
            //another shielded golden berry in our follower list among the first

            Player player = (Scene as Level).Tracker.GetEntity<Player>();
            if (player != null) {
                Follower berryFollower = player.Leader.Followers.Find(x => x.Entity.GetType() == typeof(ShieldedGoldenBerry));


                // Only the berry the player carries survives. Any other instance removes itself
                // once a different one is found among the followers.
                if (berryFollower != null && berryFollower.Entity != this) {
                    RemoveSelf();//remove the duplicate entity
                }
            }

        }




        
        
        
        /// <summary>
        /// Does nothing at zero. lowestShieldLevel keeps the minimum reached.
        /// </summary>
        private void RemoveShield() {
            if (shieldLevel > 0) {
                shieldLevel--;
                if (shieldLevel < lowestShieldLevel) {
                    lowestShieldLevel = shieldLevel;
                }
            }
        }

        public Boolean IsBronze() {
            return recharging;
        }
        
        public override void Render() {
            new DynData<Strawberry>(this)["Depth"] = 2000;
            if (IsShielded()) {
                //need to draw the ball around us!
                if (shieldVisual != null && !shieldVisual.IsDisposed) {
                    Vector2 origin = new Vector2(shieldVisual.Width, shieldVisual.Height) / 2f;

                    // The origin is half the target size, so the circle is centred on the berry.
                    Draw.SpriteBatch.Draw(shieldVisual, this.Center, shieldVisual.Bounds, Color.White, 0f, origin, Vector2.One, SpriteEffects.None, 0f);
                }
                else {
                    //just draw a circle
                    ZalrotraHelper.DrawFilledCircle(Center, (Collider.Right - Collider.Left) * (0.7f + 0.05f * shieldLevel), new Color(135, 206, 250, 255));
                }
            }
            //change the color if bronze
            Color color = IsBronze() ? BronzeColor : Color.White;
            // The tint is set on the sprite every frame before the base render draws it.
            var sprite = new DynData<Strawberry>(this)["sprite"] as Monocle.Sprite;
            sprite.SetColor(color);
            base.Render();
        }

        private Boolean IsShielded() {
            return shieldLevel > 0;
        }
    }
}
