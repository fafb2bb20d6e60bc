/*
 * Holds one shared serializer setup: web defaults (camelCase names, case-insensitive reads) plus
 * enums written as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvaNor.Infrastructure;

/// <summary>Options de (dé)sérialisation partagées — un seul format sur le fil et en local.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
