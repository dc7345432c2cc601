/*
 * Result codes in the FMOOD namespace; OK is the only one.
 */
namespace FMOOD {
    public enum Result {
        OK
    }
}
