/*
 * Collects what both services' GetAll calls return, serializes it as indented JSON through
 * ExportContractResolver, and returns the UTF-8 bytes in a new MemoryStream positioned at its
 * start. Both services are queried on each export, so the output reflects the stored state at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using synchronizer.Models.Export;

namespace synchronizer.Services
{
    /// <summary>
    /// Exports the profiles and the check-ins scanning configurations as JSON; each entity is written
    /// as the type its ExportAs attribute names, so what the export interfaces leave out (passwords) stays out.
    /// </summary>
    public class ConfigurationExportService : IConfigurationExportService
    {
        private readonly ISyncProfileService _syncProfileService;
        private readonly ICheckinsScanningService _checkinsScanningService;

        public ConfigurationExportService(ISyncProfileService syncProfileService, ICheckinsScanningService checkinsScanningService)
        {
            _syncProfileService = syncProfileService;
            _checkinsScanningService = checkinsScanningService;
        }

        public Stream ExportConfiguration()
        {
            var export = new ConfigurationExport
            {
                Profiles = _syncProfileService.GetAll(),
                CheckinsScanConfigs = _checkinsScanningService.GetAll()
            };
            var json = JsonConvert.SerializeObject(export, Formatting.Indented, new JsonSerializerSettings
            {
                ContractResolver = new ExportContractResolver()
            });
            return new MemoryStream(Encoding.UTF8.GetBytes(json));
        }

        private class ExportContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Json.NET asks this once per type, at every nesting level. A type with ExportAs is
            /// serialized with only the public properties of its ExportedType, read from the actual
            /// object, while any other type keeps the default members.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var exportAs = (ExportAsAttribute)Attribute.GetCustomAttribute(objectType, typeof(ExportAsAttribute));
                return exportAs == null
                    ? base.GetSerializableMembers(objectType)
                    : exportAs.ExportedType.GetProperties().Cast<MemberInfo>().ToList();
            }
        }
    }
}
