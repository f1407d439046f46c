#nullable enable

namespace DaltaNex.Presentation.Discover
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::DaltaNex.Presentation.Catalog.DramaCard>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DaltaNex.Presentation.Catalog.DramaCard[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::DaltaNex.Presentation.Catalog.FilterGroup>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DaltaNex.Presentation.Catalog.FilterGroup[]))]
    internal sealed partial class SavedListsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
