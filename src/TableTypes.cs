/*
 * Read-only choice lists for row types and resource types; each resource name normalizes to a
 * calculator bucket.
 */
using System;
using System.Collections.Generic;

namespace BrariTor;

public static class TableTypes
{
    public static IReadOnlyList<string> RowTypes { get; } = Array.AsReadOnly(new[] { "P", "T" });
    public static IReadOnlyList<string> ResourceTypes { get; } = Array.AsReadOnly(new[] { "Labor", "Materials", "Equipments", "Rent" });
}
