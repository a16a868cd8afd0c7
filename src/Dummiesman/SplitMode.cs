/*
 * Selects whether something is split not at all, by object, or by material.
 */
using UnityEngine;
using System;
using TELVOZO.Image.BMP;

namespace Dummiesman
{
    public enum SplitMode
    {
        None,
        Object,
        Material
    }
}
