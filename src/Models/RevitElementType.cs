/*
 * Tells apart three Revit element kinds: family, type and material.
 */
using System;

namespace ObveRa.Common.Models
{
    public enum RevitElementType
    {
        Family, Type, Material
    }
}
