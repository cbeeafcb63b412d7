/*
 * Bit flags for a state; Key and Final combine, so Key | Final equals 3.
 */
using System;

namespace Flower.StateService
{
    [Flags]
    public enum StateFlags
    {
        None = 0,
        Key = 1,
        Final = 2
    }
}
