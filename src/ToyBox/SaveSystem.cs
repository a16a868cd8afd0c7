/*
 * Serializable float-only copies of Vector3 and rotation, with implicit conversions both ways so
 * save data can hold a transform's position and orientation.
 */
using System;

namespace ToyBox
{
    [Serializable]
    public struct Vector3Data
    {
        public float x;
        public float y;
        public float z;

        public static implicit operator Vector3Data(UnityEngine.Vector3 vector)
        {
            return new Vector3Data { x = vector.x, y = vector.y, z = vector.z };
        }

        public static implicit operator UnityEngine.Vector3(Vector3Data data)
        {
            return new UnityEngine.Vector3(data.x, data.y, data.z);
        }
    }

    [Serializable]
    public struct QuaternionData
    {
        public float x;
        public float y;
        public float z;

        /// <summary>
        /// Stores the rotation as three Euler angles in degrees instead of four quaternion
        /// components; Unity reports them in 0 to 360, so Euler(-90, 0, 0) is saved as (270, 0, 0).
        /// </summary>
        public static implicit operator QuaternionData(UnityEngine.Quaternion quaternion)
        {
            return new QuaternionData
            {
                x = quaternion.eulerAngles.x,
                y = quaternion.eulerAngles.y,
                z = quaternion.eulerAngles.z
            };
        }
        public static implicit operator UnityEngine.Quaternion(QuaternionData data)
        {
            // Rebuilding from the stored angles gives the same orientation, though not always the
            // same three numbers that were originally passed in.
            return UnityEngine.Quaternion.Euler(data.x, data.y, data.z);
        }
    }
}
