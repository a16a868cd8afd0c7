using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.ZalrotraHelper
{
    class RenderDisplacementHook : Entity
    {
        object renderDisplacement; //avoid referencing the class to avoid missing dependency crashes

        public RenderDisplacementHook(object renderDisplacement)
        {
            this.renderDisplacement = renderDisplacement;
        }
    }
}
