/*
 * Base class adding an optional internal key-value bag, More, to derived types.
 */
using System.Collections.Generic;

namespace TorvoLia;

public class MbMore {
    internal Dictionary<string, object?>? More;
}
