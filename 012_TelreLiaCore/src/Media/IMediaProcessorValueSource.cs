using System.Collections.Generic;

namespace TelreLia.Core.Media;

/// <summary>
/// Messages-module-facing view of the single ordered list of MediaSource.Processor scripts.
/// The actual `$script` storage,
/// distribution, policy gating, and run logic stays in the Web module's ScriptModule
/// registry, unchanged - this is only the read/by-value-snapshot surface
/// messages.templates.valueByName needs
/// to resolve values published by media processors, so Core stays free of any
/// Web-module/script-library-model references, following the IScriptDataStore pattern
/// (Web's ScriptModule registers its implementation).
/// </summary>
public interface IMediaProcessorValueSource
{
    /// <summary>Every media-processor script in the library, in their existing
    /// RegisterRunContext/ObservableRunWriter ordering.</summary>
    IReadOnlyList<MediaProcessorLuaView> List();

    /// <summary>A script by its stable id, or null if none matches. Case-insensitive.</summary>
    MediaProcessorLuaView? GetById(string id);

    /// <summary>A script by its stable slug, or null if none matches. Case-insensitive.</summary>
    MediaProcessorLuaView? GetBySlug(string slug);
}
