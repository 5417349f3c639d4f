/*
 * Tags a JSON value's kind and keeps Int apart from Double.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    public enum JsonValueType
    {
        Null,
        Bool,
        Int,
        Double,
        String,
        Array,
        Object
    }
}
