/*
 * Enumerates two software entries, explicitly numbered zero and one.
 */
namespace SolmeNex
{
    public enum Software
    {
        BrimeVia = 0,
        ProAvok = 1
    }
}
