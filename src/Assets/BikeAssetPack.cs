using HGUnityUtils;
using RoR2;
using UnityEngine;

namespace OppressorMk2.Assets
{
    /// <summary>
    /// One bone of the bike skeleton.
    /// </summary>
    public sealed class BikeBoneDef
    {
        /// <summary>
        /// Fields are public and unchecked; ParentIndex and BindPose are stored exactly as given,
        /// with no validation here.
        /// </summary>
        public string Name;
        public int ParentIndex;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;
        public Matrix4x4 BindPose;
    }

    /// <summary>One mesh part carrying its material tag.</summary>
    public sealed class BikeMeshPart
    {
        public string MaterialTag;
        public Mesh  Mesh;
    }
}
