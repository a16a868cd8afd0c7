/*
 * Component for a placed model that keeps a static registry of live instances and gives every mesh
 * below it a MeshCollider. Three linked toggles control it: physics adds a kinematic Rigidbody,
 * colliders switch between solid and trigger, and map layer moves the colliders to layer 9.
 * Setters call each other to keep the toggles consistent; enabling physics forces colliders on and
 * map layer off, disabling colliders turns the other two off, and enabling map layer turns physics
 * off. As a game state listener it lets physics bodies fall in battle and snaps them back to their
 * pre-battle pose when placement resumes.
 */
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ToyBox
{
    public sealed class ToyBuilding : GameStateListener
    {
        /// <summary>
        /// Each instance adds itself in Awake and removes itself in OnDestroy.
        /// </summary>
        public static List<ToyBuilding> Buildings { get; private set; } = new List<ToyBuilding>();
        private MeshCollider[] _colliders;

        public string path;
        public Rigidbody rig;

        /// <summary>
        /// Pose captured when battle starts and restored when placement resumes.
        /// </summary>
        private Quaternion ogRotation;
        private Vector3 ogPosition;

        public MeshCollider[] Colliders
        {
            get
            {
                // Colliders are built on first access, so a setter may trigger them before Start
                // runs.
                if (_colliders == null)
                    GenColliders();
                return _colliders;
            }
        }
        /// <summary>
        /// These backing fields are public; writing them directly skips the setters' side effects
        /// on colliders, layers and the Rigidbody.
        /// </summary>
        public bool _physicsEnabled;
        public bool PhysicsEnabled
        {
            get
            {
                return _physicsEnabled;
            }
            set
            {
                EnablePhysics(value);
            }
        }
        public bool _collidersEnabled;
        public bool CollidersEnabled
        {
            get
            {
                return _collidersEnabled;
            }
            set
            {
                EnableColliders(value);
            }
        }
        public bool _isMapLayer;
        public bool IsMapLayer
        {
            get
            {
                return _isMapLayer;
            }
            set
            {
                SetMapLayer(value);
            }
        }
        protected override void Awake()
        {
            base.Awake();
            Buildings.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Buildings.Remove(this);
        }

        private void Start()
        {
            // Start rebuilds the array, picking up meshes added under the object since any earlier
            // access.
            GenColliders();
        }

        private void GenColliders()
        {
            List<GameObject> meshes = new List<GameObject>();
            List<MeshCollider> colliders = new List<MeshCollider>();
            // GetComponentsInChildren includes this object itself but skips inactive children.
            foreach (Transform transform in GetComponentsInChildren<Transform>())
            {
                if (transform.TryGetComponent(out MeshFilter filter) 
                    && !meshes.Contains(filter.gameObject))
                {
                    meshes.Add(filter.gameObject);
                    colliders.Add(filter.gameObject.FetchComponent<MeshCollider>());
                }
            }
            // The array replaces any previous one, so repeated builds do not accumulate entries.
            _colliders = colliders.ToArray();
        }

        public Bounds GetBounds()
        {
            Bounds bounds;
            if (Colliders == null)
                return new Bounds();
            else
            {
                bounds = new Bounds();
                Array.ForEach(Colliders, c =>
                {
                    // The first collider's bounds replace the empty default instead of being
                    // encapsulated, so the world origin is not pulled into the result.
                    if (bounds.Equals(new Bounds()))
                    {
                         bounds = c.bounds;
                    }
                    else
                        bounds.Encapsulate(c.bounds);
                });
                return bounds;
            }
        }
        private void SetMapLayer(bool enable)
        {
            if (Colliders == null)
                return;
            foreach (MeshCollider col in Colliders)
            {
                col.gameObject.layer = enable ? 9 : 0;
            }
            // Map layer means static, solid geometry, so physics is turned off and colliders on.
            if (enable)
            {
                PhysicsEnabled = false;
                CollidersEnabled = true;
            }
            _isMapLayer = enable;
        }
        private void EnableColliders(bool enable)
        {
            if (Colliders == null)
                return;
            // The cascades end here: the setters called in this branch have no side effects of
            // their own when given false.
            if (!enable)
            {
                IsMapLayer = false;
                PhysicsEnabled = false;
            }
            // Walks every MeshCollider below the object, not just the cached array.
            foreach (MeshCollider collider in GetComponentsInChildren<MeshCollider>())
            {
                if (enable)
                {
                    collider.isTrigger = false;
                    // Unity rejects a non-convex trigger, so isTrigger is cleared before convex is
                    // dropped, and convex is set before isTrigger when disabling.
                    collider.convex = false;
                }
                else
                {
                    collider.convex = true;
                    collider.isTrigger = true;
                }
            }
            _collidersEnabled = enable;
        }
        private void EnablePhysics(bool enable)
        {
            if (Colliders == null)
                return;

            if (enable)
            {
                CollidersEnabled = true;
                IsMapLayer = false;
                foreach (MeshCollider collider in GetComponentsInChildren<MeshCollider>())
                {
                    // A MeshCollider on a moving Rigidbody must be convex.
                    collider.convex = true;
                }
                rig = gameObject.FetchComponent<Rigidbody>();
                rig.interpolation = RigidbodyInterpolation.Interpolate;
                // Kept kinematic so the model stays put during placement; battle state releases
                // it.
                rig.isKinematic = true;
            }
            else
            {
                // This local shadows the field, which keeps pointing at the destroyed body;
                // Unity's truth test reads that as false, so the state handlers skip it.
                if (TryGetComponent(out Rigidbody rig))
                {
                    // Removes the body at once rather than at the end of the frame.
                    DestroyImmediate(rig);
                }
            }
            _physicsEnabled = enable;
        }

        public override void OnEnterPlacementState()
        {
            if (PhysicsEnabled && rig)
            {
                // Made kinematic before the pose is restored so the body does not keep moving.
                rig.isKinematic = true;
                foreach (MeshCollider collider in GetComponentsInChildren<MeshCollider>())
                {
                    // Back to exact mesh shape while static, since convex is only needed while the
                    // body moves.
                    collider.convex = false;
                }
                transform.position = ogPosition;
                transform.rotation = ogRotation;
            }
        }
        public override void OnEnterBattleState()
        {
            if (PhysicsEnabled && rig)
            {
                foreach (MeshCollider collider in GetComponentsInChildren<MeshCollider>())
                {
                    collider.convex = true;
                }
                // The pose is saved before the body turns dynamic, giving placement a spot to
                // return to.
                ogPosition = transform.position;
                ogRotation = transform.rotation;
                rig.isKinematic = false;
            }
        }
    }
}
