/*
 * Holds a serializable pair of float bounds used as a blend window, and prints them as
 * "(from,to)", for example "(0.2,0.6)".
 */
using System;
using System.Linq;
using UnityEngine;

namespace FMOOD {
    namespace Internal {
        [Serializable]
        internal struct Range {
            public float from;
            public float to;

            public Range(float from, float to) {
                this.from = from;
                this.to = to;
            }

            public override string ToString() {
                return "(" + from + "," + to + ")";
            }
        }
    }
}
