/*
 * Delegate types for UI callbacks, covering prompts, credential entry, messages, product changes
 * and application update notices.
 */
using SyncRestClient;
using inReach.Sync.Resources;
using log4net;

namespace inReach.Sync.UI
{
    public delegate void UITrigger();
    /// <summary>
    /// The handler receives a reply callback and calls it with the user's yes or no decision.
    /// </summary>
    public delegate void PromptForFirmwareFlash(FirmwareFlashResponse response);
    public delegate void GotCredentials(string user, string password, bool save);
    public delegate void UIMessage(string format, params object[] args);
    public delegate void ProductTypeChange(ProductType product);
    public delegate void FirmwareFlashResponse(bool OK);
    public delegate void ShowAppUpdate(ApplicationInfo app);
}
