/*
 * Extends ASP.NET Core's extension-to-MIME-type table with nine extra pairs read from resource
 * strings, so files with those extensions are served with a content type.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.StaticFiles;

namespace NexusAPIService
{
    public class MyFileExtensionContentTypeProvider : FileExtensionContentTypeProvider
    {
        /// <summary>
        /// The base constructor fills the default table first, which is why the additions below can
        /// meet existing keys.
        /// </summary>
        public MyFileExtensionContentTypeProvider() : base()
        {
            // TryAdd skips any extension already mapped, so built-in entries are kept and a
            // repeated key is ignored without error.
            Mappings.TryAdd(ResourceStrings.GetString(724708443), ResourceStrings.GetString(724708423));
            Mappings.TryAdd(ResourceStrings.GetString(724708790), ResourceStrings.GetString(724708771));
            Mappings.TryAdd(ResourceStrings.GetString(724708755), ResourceStrings.GetString(724708764));
            Mappings.TryAdd(ResourceStrings.GetString(724708748), ResourceStrings.GetString(724708857));
            Mappings.TryAdd(ResourceStrings.GetString(724708841), ResourceStrings.GetString(724708818));
            Mappings.TryAdd(ResourceStrings.GetString(724708802), ResourceStrings.GetString(724708815));
            Mappings.TryAdd(ResourceStrings.GetString(724708671), ResourceStrings.GetString(724708648));
            Mappings.TryAdd(ResourceStrings.GetString(724708632), ResourceStrings.GetString(724708613));
            Mappings.TryAdd(ResourceStrings.GetString(724708725), ResourceStrings.GetString(724708734));
        }
    }
}
