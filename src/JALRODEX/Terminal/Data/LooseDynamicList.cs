using System.Collections.Generic;

namespace JALRODEX.Terminal.Data
{
    /// <summary>A loose list row (e.g. a Dapper dynamic row) seen as its column/value pairs, read by CloudRepository.LooseCell.</summary>
    public struct LooseDynamicList
    {
        public IDictionary<string, object?> dict;
    }

    /// <summary>The same row shape under its other name, read by the second CloudRepository.LooseCell.</summary>
    public struct LooseDynList
    {
        public IDictionary<string, object?> dict;
    }
}
