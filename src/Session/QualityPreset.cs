/*
 * Quality preset choice: three named values, numbered explicitly from 0 to 2.
 */
namespace RemoteDesktop.Core.Session;

public enum QualityPreset : int
{
    Best = 0, Balanced = 1, Fast = 2
}
