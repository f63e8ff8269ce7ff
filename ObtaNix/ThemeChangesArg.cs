/*
 * Event arguments that pass a single IsDark flag to handlers.
 */
using System;

namespace ObtaNix
{
    public class ThemeChangesArg : EventArgs
    {
        public bool IsDark { get; set; }
    }
}
