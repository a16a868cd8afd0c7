/*
 * Swaps the red and blue channels of a Color or Color32 while keeping green and alpha, so (1, 0.5,
 * 0, 1) becomes (0, 0.5, 1, 1).
 */
using UnityEngine;

namespace Dummiesman.Extensions
{
    public static class ColorExtensions
    {
        public static Color FlipRB(this Color color)
        {
            return new Color(color.b, color.g, color.r, color.a);
        }

        public static Color32 FlipRB(this Color32 color)
        {
            return new Color32(color.b, color.g, color.r, color.a);
        }
    }
}
