/*
 * Names two modes, install and update, numbered zero and one.
 */
namespace SolmeNex
{
    public enum Mode
    {
        Install = 0,
        Update = 1
    }
}
