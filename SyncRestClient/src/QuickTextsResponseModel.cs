/*
 * Wraps the quick text list returned by GetQuickTexts.
 */
using System.Collections.Generic;

namespace SyncRestClient
{
    public class QuickTextsResponseModel
    {
        public IEnumerable<QuickTextModel> QuickTexts { get; set; }
    }
}
