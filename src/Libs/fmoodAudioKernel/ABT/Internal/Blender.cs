/*
 * Splits a position inside a range into two weights that sum to one, used to crossfade two
 * overlapping sounds. The linear mode scales across the range and clamps outside it, and the none
 * mode gives full weight to the second source.
 */
using UnityEngine;

namespace FMOOD {
    namespace Internal {
        internal class Blender {
            public enum BlendFunction {
                none, linear
            }
            /// <summary>
            /// Layer uses the default linear mode.
            /// </summary>
            public BlendFunction blendFunction = BlendFunction.linear;

            public void Blend(float position, Range range, out float sourceA, out float sourceB) {
                sourceA = sourceB = 0;

                switch (blendFunction) {
                    case BlendFunction.linear:
                        BlendLinear(position, range, out sourceA, out sourceB);
                        break;
                    // Without blending, all weight goes to sourceB.
                    case BlendFunction.none:
                    default:
                        sourceA = 0;
                        sourceB = 1f;
                        break;
                }
            }

            /// <summary>
            /// Example: range (0.2, 0.6) and position 0.3 give relative 0.1 and pos01 0.25, so
            /// sourceA = 0.75 and sourceB = 0.25. Positions below from clamp to (1, 0), and
            /// positions above to clamps to (0, 1).
            /// </summary>
            private static void BlendLinear(float position, Range range, out float sourceA, out float sourceB) {
                float relative_position = position - range.from;
                float pos01 = relative_position / (range.to - range.from);
                float factorToTarget = Mathf.Max(0, Mathf.Min(1, pos01));
                sourceA = 1 - factorToTarget;
                sourceB = factorToTarget;
            }
        }
    }
}
