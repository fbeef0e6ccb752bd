using System;
using System.Text.Json;

namespace Kebab.DalnoLor
{
    /// <summary>
    /// Strongly-typed accessor for plugin config snapshots.
    ///
    /// Wraps the untyped <c>PluginRegistry.GetPluginConfig</c> /
    /// <c>SetPluginConfig</c> pair, which returns and takes a
    /// <c>JsonElement</c>, so plugins do not have to hand-roll the same
    /// deserialize-or-default / parse-to-element boilerplate.
    ///
    /// Loading is forgiving on purpose: a missing entry, a JSON null, a
    /// non-object snapshot or a deserialize failure all resolve to a fresh
    /// <c>new T()</c>, so config properties still carry their defaults and the
    /// plugin never has to null-check.
    ///
    /// Saving here writes the whole snapshot.
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>Load a plugin's whole typed config, falling back to
        /// <c>new T()</c> when no snapshot exists or it cannot deserialize.</summary>
        public static T Load<T>(string pluginId) where T : new()
        {
            var element = PluginRegistry.GetPluginConfig(pluginId);
            // Only an object snapshot is deserialized. A missing entry, null, array or scalar all
            // give defaults.
            if (element.ValueKind != JsonValueKind.Object) return new T();
            try { return JsonSerializer.Deserialize<T>(element) ?? new T(); }
            catch { return new T(); }
        }

        /// <summary>Load one named top-level section of a plugin's snapshot as
        /// <typeparamref name="T"/>, falling back to <c>new T()</c> on any
        /// absence or mismatch.</summary>
        public static T LoadSection<T>(string pluginId, string property) where T : new()
        {
            var element = PluginRegistry.GetPluginConfig(pluginId);
            if (element.ValueKind != JsonValueKind.Object) return new T();
            // A JSON null section counts as absent, so the caller gets defaults instead of null.
            if (!element.TryGetProperty(property, out var section) || section.ValueKind == JsonValueKind.Null) return new T();
            try { return JsonSerializer.Deserialize<T>(section) ?? new T(); }
            catch { return new T(); }
        }

        /// <summary>Serialize a typed config and store it as the plugin's whole
        /// snapshot. Serializes first so a failure never touches the live
        /// element, then writes through PluginRegistry.</summary>
        public static void Save<T>(string pluginId, T value, bool omitNulls = false)
        {
            // With omitNulls, null properties are left out. On the next Load they take the
            // defaults set by new T().
            var json = JsonSerializer.Serialize(value, omitNulls ? JsonFile.IndentedNoNull : JsonFile.Indented);
            using var doc = JsonDocument.Parse(json);
            // Clone is required because the parsed document is disposed at the end of this method,
            // which invalidates its RootElement.
            PluginRegistry.SetPluginConfig(pluginId, doc.RootElement.Clone());
        }
    }
}
