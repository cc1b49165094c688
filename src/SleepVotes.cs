/*
 * Defines the three options AnyEmote, SittingOnly and BedsOnly.
 */
namespace EvleNo {
    internal enum SleepVotes { AnyEmote, SittingOnly, BedsOnly }
}
