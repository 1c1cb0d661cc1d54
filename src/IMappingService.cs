/*
 * Declares one asynchronous contract that turns source layer names and the standard layer list
 * into layer mappings; every other input is optional and defaults to null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralsalio.Plugin
{
    public interface IMappingService
    {
        Task<List<LayerMapping>> GetMappingsAsync(
            List<string> sourceLayers,
            List<LayerStandard> standardLayers,
            Dictionary<string, string> entityHints = null,
            Dictionary<string, string> orgContext = null,
            System.Action<int, int> onChunkProgress = null,
            Dictionary<string, (string MappedLayer, string Discipline, float Confidence)> orgVocab = null);
    }
}
