/*
 * Keeps a map from integer ids to decal texture names, filled once from the "decals" attribute. It
 * shows at most one Decal for that map in the scene. Each OnUniverseChange call removes the decal
 * shown before. It then adds a new Decal at this entity's position and depth, but only if the
 * given id has a name; an id without an entry leaves nothing shown.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Linq;
using System.Collections.Generic;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ZalrotraHelper
{
    [CustomEntity("Zalrotra/PUDecal"), Tracked(false)]
    public class PUDecal : Entity
    {
        public Dictionary<int, string> decal_dict;
        public bool is_grounded;
        public Decal current_decal;
        public PUDecal(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            decode_decals(data.Attr("decals"));
        }

        /// <summary>
        /// Expects entries like "0|foo,3|bar", which map 0 to "foo" and 3 to "bar". An empty string
        /// gives an empty map. A repeated id makes Dictionary.Add throw. A non-integer id makes
        /// int.Parse throw, and an entry without '|' fails when it reads sliced[1].
        /// </summary>
        public void decode_decals(string input_data)
        {
            decal_dict = new Dictionary<int, string>();
            if (input_data == "")
                return;
            List<string> payload = input_data.Split(',').ToList();
            foreach (var decal in payload)
            {
                string[] sliced = decal.Split('|');
                int universeId = int.Parse(sliced[0]);
                string decalName = sliced[1];

                decal_dict.Add(universeId, decalName);
            }
        }

        public string decal_name_from_element(int element)
        {
            bool has_key = decal_dict.ContainsKey(element);
            if (!has_key)
            {
                return null;
            }
            return decal_dict[element];
        }

        public void OnUniverseChange(int element)
        {
            if (current_decal != null)
            {
                current_decal.RemoveSelf();
            }
            string name = decal_name_from_element(element);
            if (name == null)
            {
                current_decal = null;
            }
            else
            {
                Scene.Add(current_decal = new Decal(name, Position, Vector2.One, Depth));
            }
        }
    }
}
