/*
 * Holds triangle indices and a bounding box whose bounds start inverted at the float extremes, so
 * Size and Centre mean nothing until updated.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvleNo.DoubleBed
{
    internal sealed class Part
    {
        public readonly List<int> Triangles = new List<int>();
        public Vector3 Min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        public Vector3 Max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

        public Vector3 Size => Max - Min;
        public Vector3 Centre => (Min + Max) * 0.5f;
    }
}
