/*
 * Sealed exception type that carries only a caller-supplied message and nothing else.
 */
using System;

namespace Dalmerix.Studio
{
    public sealed class ViewOnlyException : Exception { public ViewOnlyException(string m) : base(m) { } }
}
