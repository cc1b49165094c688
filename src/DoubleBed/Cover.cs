/*
 * A plain value record of five floats and one integer side, with no methods of its own.
 */
using UnityEngine;

namespace EvleNo.DoubleBed {
    internal struct Cover {
        public float CentreX, TopZ, FootZ;

        public int TuckSide;
        public float TuckX;
        public float Lift;
    }
}
