/*
 * The three outcomes of recording a hotkey chord: still recording, refused or done.
 */
namespace Celeste.Mod.CelesteHotkeys;

internal enum ChordStep
{
    Recording = 0,
    Refused = 1,
    Done = 2,
}
