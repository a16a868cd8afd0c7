/*
 * A serializable layout record: an array of toy entries, each storing a model file path, position,
 * rotation and scale data, and flags for colliders, map layer and physics.
 */
using RuntimeGizmos;
using UnityEngine;
using UnityEngine.UI;
using ParadoxNotion;
using NodeCanvas.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ToyBox
{
    [System.Serializable]
    public struct ToyLayout
    {
        public SerializedToyBuilding[] toys;
    }
    [System.Serializable]
    public struct SerializedToyBuilding
    {
        public string objFilePath;
        public Vector3Data position;
        public QuaternionData rotation;
        public Vector3Data scale;
        public bool enableColliders;
        public bool isMapLayer;
        public bool enablePhysics;
    }
}
