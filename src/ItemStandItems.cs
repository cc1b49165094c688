/*
 * Defines three options, All, Compatible and Vanilla, as a plain enumeration.
 */
namespace EvleNo {
    internal enum ItemStandItems { All, Compatible, Vanilla }
}
